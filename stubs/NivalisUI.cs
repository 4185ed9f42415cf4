// Stand-in for the game's UI panels, panel manager and Settings window: plain .NET code that lets the toolkit run without the game.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Nivalis
{
    public struct OptionalFloat
    {
        public OptionalFloat(float value, bool enabled) { }
    }

    public enum Ease { Linear, InOutQuad, OutCubic }

    static class Groups
    {
        public static void Show(CanvasGroup group, bool visible)
        {
            if (group == null) return;
            group.alpha = visible ? 1 : 0; group.interactable = visible; group.blocksRaycasts = visible;
        }
    }

    // A window: shown and hidden through its CanvasGroup, tracked by UIManager while visible.
    public class UIPanel : MonoBehaviour
    {
        public CanvasGroup _canvasGroup;
        public bool _startVisible, requiresMouse, pauseTimeWhenOpen, pauseTimeCompletely;
        public bool closeWithCancel = true, closeWithPause = true;
        public OptionalFloat fadeTime;
        public bool IsVisible { get; private set; }
        public bool PauseTime => pauseTimeWhenOpen;
        protected virtual void Awake()
        {
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            SetVisible(_startVisible);
        }
        public virtual void SetVisible(bool visible)
        {
            IsVisible = visible;
            Groups.Show(_canvasGroup, visible);
            if (UIManager.InstanceExist(out var ui)) ui.Track(this);
        }
        void OnDestroy() { IsVisible = false; if (UIManager.InstanceExist(out var ui)) ui.Track(this); }
    }

    public class UIManager : Singleton<UIManager>
    {
        public class PauseLock : Il2CppSystem.Object { }
        public Il2CppSystem.Collections.Generic.List<UIPanel> _openPanels = new();
        public Il2CppSystem.Collections.Generic.List<UIPanel> _pauseTimePanels = new();
        public PauseLock _pauseLock;
        float _resumeScale = 1;

        public bool IsPointerRequired
        {
            get { foreach (var p in _openPanels) if (p != null && p.requiresMouse) return true; return false; }
        }
        public void Open(UIPanel panel) => panel.SetVisible(true);
        public void Close(UIPanel panel) => panel.SetVisible(false);
        UIPanel Topmost()
        {
            for (var i = _openPanels.Count - 1; i >= 0; i--) if (_openPanels[i] != null) return _openPanels[i];
            return null;
        }
        void Update()
        {
            // Escape is the game's pause/back key: it closes the topmost panel that allows it.
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame && Topmost() is { closeWithPause: true } top)
                top.SetVisible(false);
        }

        // Registers a panel's visibility; the first pausing panel takes the pause lock and stops time, the last one gives it back.
        internal void Track(UIPanel panel)
        {
            _openPanels.Remove(panel); _pauseTimePanels.Remove(panel);
            if (panel.IsVisible)
            {
                _openPanels.Add(panel);
                if (panel.pauseTimeWhenOpen) _pauseTimePanels.Add(panel);
            }
            if (_pauseTimePanels.Count > 0 && _pauseLock == null)
            {
                _pauseLock = new PauseLock(); _resumeScale = Time.timeScale; Time.timeScale = 0;
            }
            else if (_pauseTimePanels.Count == 0 && _pauseLock != null)
            {
                _pauseLock = null; Time.timeScale = _resumeScale;
            }
        }
    }

    // One page of a window (e.g. a Settings tab), shown and hidden with its CanvasGroup.
    public class UISubPanel : MonoBehaviour
    {
        public UIPanel parentWindow;
        public OptionalFloat fadeInTimeOverride, fadeOutTimeOverride;
        public Ease ease;
        public CanvasGroup _canvasGroup;
        public bool startVisible;
        public GameObject firstSelected;
        public bool IsVisible { get; private set; }
        protected virtual void Awake()
        {
            if (_canvasGroup == null) _canvasGroup = GetComponent<CanvasGroup>();
            if (startVisible) Show(); else SetInvisibleImmediate();
        }
        public void Show()
        {
            IsVisible = true; Groups.Show(_canvasGroup, true);
            // A page shown while its window is hidden (at load) leaves the selection alone; opening the window selects.
            if (firstSelected != null && EventSystem.current != null && (parentWindow == null || parentWindow.IsVisible)) EventSystem.current.SetSelectedGameObject(firstSelected);
        }
        public void Hide() { IsVisible = false; Groups.Show(_canvasGroup, false); }
        public void SetInvisibleImmediate() => Hide();
    }
}

namespace Nivalis.Localization
{
    // Writes its term's text into the label next to it whenever it is enabled.
    public class LocalizedStaticUILabel : MonoBehaviour
    {
        public string term;
        void OnEnable() { var text = GetComponent<TMP_Text>(); if (text != null && term != null) text.text = term; }
    }
}

namespace Nivalis.UI
{
    // Tabs of a window: each toggle shows the panel at its index.
    public class WindowToggleController : MonoBehaviour
    {
        public Il2CppReferenceArray<Toggle> toggles;
        public Il2CppReferenceArray<Nivalis.UISubPanel> panels;
        public Il2CppSystem.Collections.Generic.List<UnityEvent> events = new();
        public UIPanel parentPanel;
        public int CurrentIndex { get; private set; }

        public void ToggleValueChanged(bool on, int index) { if (on) SwitchToPanel(index); }
        public void SwitchToPanel(int index)
        {
            for (var i = 0; i < panels.Length; i++) if (i != index && panels[i] != null && panels[i].IsVisible) panels[i].Hide();
            CurrentIndex = index;
            for (var i = 0; i < toggles.Length; i++) if (toggles[i] != null) toggles[i].SetIsOnWithoutNotify(i == index);
            if (index < panels.Length && panels[index] != null) panels[index].Show();
            if (index < events.Count) events[index]?.Invoke();
        }
    }

    // The game's own button and navigation behaviours (focus highlight, hover grow, sounds, pad navigation, layout).
    public class UI_ButtonFocus : MonoBehaviour { }
    public class UI_ButtonHoverResize : MonoBehaviour { }
    public class ManualUINavigation : MonoBehaviour { }
    public class UIInteractionSounds : MonoBehaviour { }
    public class GamepadAutoScroll : MonoBehaviour { }
    public class BetterContentSizeFitter : MonoBehaviour { }
    public class ToggleSettingUI : MonoBehaviour { }
}

namespace Nivalis.UI.Concrete
{
    // The Gameplay tab: an invert-Y toggle row with Apply / Reset / Restore Default buttons.
    public class GameplaySettingsUI : Nivalis.UISubPanel
    {
        public static bool InvertY { get; private set; }
        public Toggle invertYAxis;
        public Button applyButton, resetButton, restoreDefaultsButton;
        protected override void Awake()
        {
            base.Awake();
            invertYAxis.SetIsOnWithoutNotify(InvertY);
            invertYAxis.onValueChanged.AddListener((UnityAction<bool>)(_ => Refresh()));
            applyButton.onClick.AddListener((UnityAction)(() => { InvertY = invertYAxis.isOn; Refresh(); }));
            resetButton.onClick.AddListener((UnityAction)(() => invertYAxis.isOn = InvertY));
            restoreDefaultsButton.onClick.AddListener((UnityAction)(() => invertYAxis.isOn = false));
            Refresh();
        }
        void Refresh() => applyButton.interactable = resetButton.interactable = invertYAxis.isOn != InvertY;
    }
}

namespace Nivalis.UI.InGameMenu
{
    // The Settings window. Open()/Close() are the game's menu actions (through UIManager), for UI automation too.
    public class SettingsPanel : UIPanel
    {
        static SettingsPanel _current;
        public WindowToggleController togglesGroup;
        protected override void Awake() { _current = this; base.Awake(); }
        public static SettingsPanel Current => _current != null ? _current : null;
        public static bool Open() => Use(true);
        public static bool Close() => Use(false);
        static bool Use(bool open)
        {
            if (Current == null || !UIManager.InstanceExist(out var ui) || Current.IsVisible == open) return false;
            if (open) ui.Open(Current); else ui.Close(Current);
            return true;
        }
        public override void SetVisible(bool visible)
        {
            base.SetVisible(visible);
            if (visible && togglesGroup != null && togglesGroup.panels != null) togglesGroup.SwitchToPanel(togglesGroup.CurrentIndex);
        }
    }
}
