// Stand-in for UnityEngine's UI (RectTransform, Canvas, layout, Selectables, EventSystem) and TextMesh Pro: plain .NET code that lets the toolkit run without the engine.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;
        // Whether the groups on t and its parents allow interaction (or raycasts).
        internal static bool Allows(Transform? t, bool raycasts)
        {
            for (; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!(raycasts ? g.blocksRaycasts : g.interactable)) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    // A screen-space root canvas spans the screen, so UI world coordinates are screen pixels (origin bottom-left).
    public sealed class RectTransform : Transform
    {
        Vector2 minAnchor = new(.5f, .5f), maxAnchor = new(.5f, .5f), pivotPoint = new(.5f, .5f), delta = new(100, 100), anchored;
        float z;
        internal RectTransform() { }
        public Vector2 anchorMin { get => minAnchor; set => minAnchor = value; }
        public Vector2 anchorMax { get => maxAnchor; set => maxAnchor = value; }
        public Vector2 pivot { get => pivotPoint; set => pivotPoint = value; }
        public Vector2 sizeDelta { get => delta; set => delta = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(delta, pivotPoint);
            set { var max = offsetMax; delta = max - value; anchored = value + Vector2.Scale(delta, pivotPoint); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(delta, Vector2.one - pivotPoint);
            set { var min = offsetMin; delta = value - min; anchored = min + Vector2.Scale(delta, pivotPoint); }
        }
        bool ScreenRoot => parentT == null && gameObject.GetComponent<Canvas>() is { } c && c.renderMode != RenderMode.WorldSpace;
        Rect ParentRect => parentT is RectTransform p ? p.rect : default;
        Vector2 Size => ScreenRoot ? new(Screen.width, Screen.height) : delta + Vector2.Scale(ParentRect.size, maxAnchor - minAnchor);
        Vector2 AnchorReference
        {
            get { var p = ParentRect; return p.position + Vector2.Scale(p.size, minAnchor + Vector2.Scale(maxAnchor - minAnchor, pivotPoint)); }
        }
        public Rect rect { get { var s = Size; return new(-pivotPoint.x * s.x, -pivotPoint.y * s.y, s.x, s.y); } }
        public override Vector3 localPosition
        {
            get
            {
                if (ScreenRoot) return new(Screen.width * pivotPoint.x, Screen.height * pivotPoint.y, z);
                var p = AnchorReference + anchored;
                return new(p.x, p.y, z);
            }
            set { anchored = (Vector2)value - AnchorReference; z = value.z; }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            var m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint3x4(new(r.xMin, r.yMin, 0));
            corners[1] = m.MultiplyPoint3x4(new(r.xMin, r.yMax, 0));
            corners[2] = m.MultiplyPoint3x4(new(r.xMax, r.yMax, 0));
            corners[3] = m.MultiplyPoint3x4(new(r.xMax, r.yMin, 0));
        }
        internal Rect ScreenRect
        {
            get
            {
                var c = new Vector3[4];
                GetWorldCorners(c);
                var (min, max) = (Vector3.Min(c[0], c[2]), Vector3.Max(c[0], c[2]));
                return new(min.x, min.y, max.x - min.x, max.y - min.y);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped, and neither this class nor PointerEventData
        /// carries any data, while Unity's versions hold the event system, pointer position, button
        /// and hit details.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    // Processes the pointer and keyboard each frame: clicks raycast the UI, arrows move the selection, Enter submits.
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new();
        [NonSerialized] GameObject? selected;
        public GameObject firstSelectedGameObject;
        public static EventSystem current
        {
            // The most recently enabled or assigned system is current here, and assigning a system
            // that is not enabled still adds it. Unity keeps the first enabled system as current,
            // and its setter only moves an enabled system to the front.
            get => enabledSystems.Count == 0 ? null! : enabledSystems[^1];
            set { if (value == null) return; enabledSystems.Remove(value); enabledSystems.Add(value); }
        }
        public GameObject currentSelectedGameObject => selected!;
        /// <summary>
        /// Only stores the object, while Unity also sends deselect and select events to the old and
        /// new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        void OnEnable()
        {
            enabledSystems.Remove(this);
            enabledSystems.Add(this);
            if (selected == null && firstSelectedGameObject != null) selected = firstSelectedGameObject;
        }
        void OnDisable() => enabledSystems.Remove(this);

        /// <summary>
        /// Unity's EventSystem hands pointer and key handling to a separate input module component.
        /// Here the system reads the mouse and keyboard itself and needs no module.
        /// </summary>
        void Update()
        {
            if (current != this) return;
            if (Mouse.current.leftButton.wasPressedThisFrame) Click(Mouse.current.position.ReadValue());
            var keys = Keyboard.current;
            var focus = selected == null ? null : selected.GetComponent<Selectable>();
            if (focus == null || !focus.isActiveAndEnabled || !focus.IsInteractable()) return;
            if (keys.enterKey.wasPressedThisFrame) focus.Press();
            var next = keys.upArrowKey.wasPressedThisFrame ? focus.FindSelectableOnUp()
                : keys.downArrowKey.wasPressedThisFrame ? focus.FindSelectableOnDown()
                : keys.leftArrowKey.wasPressedThisFrame ? focus.FindSelectableOnLeft()
                : keys.rightArrowKey.wasPressedThisFrame ? focus.FindSelectableOnRight() : null;
            if (next != null) SetSelectedGameObject(next.gameObject);
        }

        public bool IsPointerOverGameObject() => RaycastUI(Mouse.current.position.ReadValue()) != null;

        // The topmost raycast target under the point (highest canvas order, then last drawn) takes the click.
        public GameObject RaycastUI(Vector2 point)
        {
            Graphic? hit = null;
            int order = int.MinValue;
            for (var i = 0; i < SceneManager.sceneCount + 1; i++)
            {
                var roots = i < SceneManager.sceneCount ? SceneManager.GetSceneAt(i).GetRootGameObjects()
                    : SceneData.DontDestroy.roots.Select(t => t.gameObject).ToArray();
                foreach (var root in roots)
                    foreach (var g in root.GetComponentsInChildren<Graphic>())
                    {
                        var canvas = g.GetComponentInParent<Canvas>();
                        if (!g.isActiveAndEnabled || !g.raycastTarget || canvas == null || !canvas.enabled || canvas.sortingOrder < order) continue;
                        if (g.rectTransform == null || !g.rectTransform.ScreenRect.Contains(point) || !CanvasGroup.Allows(g.transform, true)) continue;
                        hit = g;
                        order = canvas.sortingOrder;
                    }
            }
            return hit == null ? null! : hit.gameObject;
        }

        void Click(Vector2 point)
        {
            var target = RaycastUI(point);
            var selectable = target == null ? null : target.GetComponentInParent<Selectable>();
            // A click that hits no UI keeps the current selection, while Unity's input modules by
            // default clear the selection on such a background click.
            if (selectable == null) { if (target != null) selected = null; return; }
            if (!selectable.IsInteractable()) return;
            selected = selectable.gameObject;
            // Fires on the frame the mouse button goes down, while Unity's Button invokes onClick
            // when the button is released over the same object.
            selectable.Press();
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color disabledColor { get; set; }
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new(.96f, .96f, .96f),
            disabledColor = new(.78f, .78f, .78f, .5f)
        };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        bool isInteractable = true;
        Navigation nav = Navigation.defaultNavigation;
        ColorBlock colorBlock = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;
        public bool interactable { get => isInteractable; set => isInteractable = value; }
        public Navigation navigation { get => nav; set => nav = value; }
        public ColorBlock colors { get => colorBlock; set => colorBlock = value; }
        public virtual bool IsInteractable() => isInteractable && CanvasGroup.Allows(transform, false);
        public static Selectable[] allSelectablesArray =>
            Object.All().OfType<Selectable>().Where(s => s.isActiveAndEnabled && s.gameObject.Live).ToArray();
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
        internal virtual void Press() { }

        public Selectable FindSelectableOnUp() => Pick(nav.selectOnUp, Vector3.up, nav.mode != Navigation.Mode.Horizontal);
        public Selectable FindSelectableOnDown() => Pick(nav.selectOnDown, -Vector3.up, nav.mode != Navigation.Mode.Horizontal);
        public Selectable FindSelectableOnLeft() => Pick(nav.selectOnLeft, -Vector3.right, nav.mode != Navigation.Mode.Vertical);
        public Selectable FindSelectableOnRight() => Pick(nav.selectOnRight, Vector3.right, nav.mode != Navigation.Mode.Vertical);
        Selectable Pick(Selectable explicitTarget, Vector3 direction, bool axisAllowed) => nav.mode switch
        {
            Navigation.Mode.None => null!,
            Navigation.Mode.Explicit => explicitTarget,
            _ => axisAllowed ? FindSelectable(transform.rotation * direction) : null!
        };

        // The other active, interactable, navigable Selectable that lies most nearly along the direction and closest.
        public Selectable FindSelectable(Vector3 direction)
        {
            // Distances are measured from each Selectable's centre. Unity measures from the point
            // on this rect's edge in the given direction, which can pick a different neighbour for
            // large or uneven rects.
            Vector3 Center(Selectable s) => s.transform is RectTransform rt ? rt.TransformPoint(rt.rect.center) : s.transform.position;
            var from = Center(this);
            Selectable best = null!;
            var score = float.NegativeInfinity;
            foreach (var s in allSelectablesArray)
            {
                if (s == this || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None) continue;
                var v = Center(s) - from;
                var dot = Vector3.Dot(direction.normalized, v);
                if (dot <= 0) continue;
                var value = dot / v.sqrMagnitude;
                if (value > score) { score = value; best = s; }
            }
            return best;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        public void OnPointerClick(PointerEventData eventData) => Press();
        public void OnSubmit(BaseEventData eventData) => Press();
        internal override void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        ToggleGroup toggleGroup;
        public ToggleEvent onValueChanged { get; set; } = new();
        public ToggleGroup group { get => toggleGroup; set => toggleGroup = value; }
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        /// <summary>
        /// Any value goes through here, so setting isOn to false can leave a group without
        /// allowSwitchOff with no toggle on. Only Press guards that case, while Unity's Toggle
        /// refuses it in the setter as well.
        /// </summary>
        void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (value && toggleGroup != null) toggleGroup.TurnOthersOff(this, notify);
            if (notify) onValueChanged.Invoke(value);
        }
        public void OnPointerClick(PointerEventData eventData) => Press();
        public void OnSubmit(BaseEventData eventData) => Press();
        internal override void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (on && toggleGroup != null && !toggleGroup.allowSwitchOff) return;
            isOn = !on;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        public bool allowSwitchOff;
        internal void TurnOthersOff(Toggle keep, bool notify)
        {
            foreach (var t in Object.All().OfType<Toggle>().Where(t => t.group == this)) if (t != keep && t.isOn) { if (notify) t.isOn = false; else t.SetIsOnWithoutNotify(false); }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        Color tint = Color.white;
        bool raycast = true;
        public virtual Color color { get => tint; set => tint = value; }
        public virtual bool raycastTarget { get => raycast; set => raycast = value; }
        public RectTransform rectTransform => (transform as RectTransform)!;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float preferredWidth = -1, preferredHeight = -1;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        internal abstract void Arrange();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth, childControlHeight;
        internal abstract bool Vertical { get; }

        // Places the active children one after another from the top-left corner (preferred sizes plus spacing).
        internal override void Arrange()
        {
            // Unity's layout groups also apply padding, child alignment, minimum and flexible
            // sizes and force-expand along the main axis. Here force-expand only fills the cross
            // axis of controlled children, and no extra space is shared out.
            if (transform is not RectTransform area) return;
            var room = area.rect.size;
            var (vertical, at) = (Vertical, 0f);
            foreach (var child in area.kids.OfType<RectTransform>().Where(c => c.gameObject.activeSelf))
            {
                var element = child.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                var size = child.rect.size;
                float main = vertical ? size.y : size.x, cross = vertical ? size.x : size.y;
                float preferredMain = element == null ? -1 : vertical ? element.preferredHeight : element.preferredWidth;
                float preferredCross = element == null ? -1 : vertical ? element.preferredWidth : element.preferredHeight;
                if ((vertical ? childControlHeight : childControlWidth) && preferredMain >= 0) main = preferredMain;
                if (vertical ? childControlWidth : childControlHeight)
                    cross = (vertical ? childForceExpandWidth : childForceExpandHeight) ? (vertical ? room.x : room.y) : preferredCross >= 0 ? preferredCross : cross;
                var (w, h) = vertical ? (cross, main) : (main, cross);
                child.anchorMin = child.anchorMax = new(0, 1);
                child.sizeDelta = new(w, h);
                child.anchoredPosition = vertical ? new(child.pivot.x * w, -at - (1 - child.pivot.y) * h)
                    : new(at + child.pivot.x * w, -(1 - child.pivot.y) * h);
                at += main + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool Vertical => true; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool Vertical => false; }

    public static class LayoutRebuilder
    {
        // Arranges every enabled layout group in the hierarchy, parents before children.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            // Unity first gathers preferred sizes from the children upward, then sets sizes from
            // the root down. Here each group only places its children inside its current rect, so
            // a group never resizes to fit its contents.
            foreach (var group in layoutRoot.GetComponentsInChildren<LayoutGroup>()) if (group.enabled) group.Arrange();
        }
        // The engine lays out every live group once a frame, before OnGUI.
        internal static void RebuildAll()
        {
            foreach (var group in Object.All().OfType<LayoutGroup>()) if (group.enabled && group.gameObject.Live) group.Arrange();
        }
    }
}

namespace TMPro
{
    /// <summary>
    /// Plain sequential values. TextMesh Pro's enum builds each option from horizontal and vertical
    /// flag bits and has more options, so values stored as numbers do not match it.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string content = "";
        public virtual string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public int maxVisibleCharacters = 99999;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
