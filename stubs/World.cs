// Stand-in's world loader: plain .NET code that builds a game scene (camera, player, characters, UI, props) from a JSON file.
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using Nivalis.Localization;
using Nivalis.UI;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static StandIn.WorldJson;

namespace StandIn
{
    // Readers of the world file's JSON shared by the loaders; a missing or mistyped key gives the fallback.
    internal static class WorldJson
    {
        internal static JsonElement Get(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v : default;
        internal static IEnumerable<JsonElement> Items(JsonElement e, string key) => Get(e, key) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();
        internal static string? Str(JsonElement e, string key) => Get(e, key) is { ValueKind: JsonValueKind.String } s ? s.GetString() : null;
        internal static bool Flag(JsonElement e, string key, bool fallback = false) => Get(e, key) is { ValueKind: JsonValueKind.True or JsonValueKind.False } b ? b.GetBoolean() : fallback;
        internal static double Num(JsonElement e, string key, double fallback = 0) => Get(e, key) is { ValueKind: JsonValueKind.Number } n ? n.GetDouble() : fallback;
        internal static int Int(JsonElement e, string key, int fallback = 0) => (int)Num(e, key, fallback);
    }

    // A plain scripted prop behaviour (the world file's "script" flag).
    public class PropScript : MonoBehaviour { }

    public static class World
    {
        static readonly Dictionary<string, Person> persons = new();

        public static void Load(string path)
        {
            // The document stays alive: the dialogue and data hooks may keep elements of it.
            var root = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).RootElement;
            Scenes.Create(Str(root, "scene") ?? "World");
            if (root.TryGetProperty("screen", out var screen))
                Game.SetScreen(Int(screen, "width", 1920), Int(screen, "height", 1080));
            BuildUi();
            GameData.Load(root);
            Dialogues.Load(root);
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            if (root.TryGetProperty("camera", out var cam)) Place(camera.transform, cam);
            BuildPlayer(root);
            foreach (var c in Items(root, "characters")) BuildCharacter(c);
            foreach (var p in Items(root, "props")) BuildProp(p, null);
            Physics.SyncTransforms();
        }

        // ---- JSON helpers
        static Vector3 Vec(JsonElement e, string key, Vector3 fallback)
        {
            if (!e.TryGetProperty(key, out var v)) return fallback;
            if (v.ValueKind == JsonValueKind.Number) return Vector3.one * v.GetSingle();
            var a = v.EnumerateArray().Select(x => x.GetSingle()).ToArray();
            return new Vector3(a[0], a[1], a[2]);
        }
        static void Place(Transform t, JsonElement e)
        {
            t.localPosition = Vec(e, "position", Vector3.zero);
            t.localRotation = Quaternion.Euler(Vec(e, "rotation", Vector3.zero));
        }
        static GameObject Child(string name, Transform parent, Vector3 localPosition = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        // ---- player, characters, props
        static void BuildPlayer(JsonElement root)
        {
            var manager = new GameObject("PlayerManager").AddComponent<PlayerManager>();
            if (!root.TryGetProperty("player", out var p)) return;
            var player = new GameObject(Str(p, "name") ?? "Player");
            Place(player.transform, p);
            manager.LocalPlayer = new PlayerManager.Player { Character = player.AddComponent<PlayerCharacter>() };
            // The game's controls, enabled while the player plays.
            for (var i = 0; i < 5; i++) new InputAction().Enable();
            GameData.AttachPlayer(player, root);
        }

        static void BuildCharacter(JsonElement c)
        {
            var go = new GameObject(Str(c, "name") ?? "Character");
            Place(go.transform, c);
            var character = go.AddComponent<Character>();
            if (Str(c, "type") is { } type) character.Type = Enum.Parse<CharacterType>(type, true);
            character.enabled = Flag(c, "enabled", true);
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0, .9f, 0); box.size = new Vector3(.6f, 1.8f, .6f);
            var talk = go.AddComponent<CharacterCommunication>();
            talk.IsConversation = Flag(c, "inConversation");
            if (Flag(c, "head", true)) talk.Head = Child("Head", go.transform, new Vector3(0, 1.6f, 0)).transform;
            if (Flag(c, "vendor")) go.AddComponent<Vendor>();
            if (Flag(c, "working")) go.AddComponent<WorkTask>();
            NameDisplay(go, c);
            Dialogues.Attach(go, c);
            if (!Flag(c, "active", true)) go.SetActive(false);
        }

        static void NameDisplay(GameObject go, JsonElement c)
        {
            var display = go.AddComponent<CharacterNameDisplay>();
            display.hasStory = Flag(c, "hasStory");
            if (c.TryGetProperty("person", out var p))
            {
                // One Person asset per GUID (or asset name), shared by every character that names it.
                var key = Str(p, "guid") ?? Str(p, "asset") ?? go.name;
                if (!persons.TryGetValue(key, out var person) || person == null)
                {
                    person = persons[key] = ScriptableObject.CreateInstance<Person>();
                    person.name = Str(p, "asset") ?? go.name;
                    person.Guid = Str(p, "guid");
                    person.articyTechnicalName = Str(p, "technicalName");
                }
                display.person = person;
            }
            var canvas = Ui("Name Canvas", go.transform);
            canvas.transform.localPosition = new Vector3(0, 2.1f, 0);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var label = Ui("Name Label", canvas.transform);
            display._uiDialogueInstance = label.AddComponent<CharacterNameLabel>();
            display._uiDialogueInstance.nameText = Text(label, Str(c, "label") ?? "", false);
        }

        static GameObject BuildProp(JsonElement p, Transform parent)
        {
            var mesh = Str(p, "mesh");
            var go = mesh == null ? new GameObject() : GameObject.CreatePrimitive(Enum.Parse<PrimitiveType>(mesh, true));
            go.name = Str(p, "name") ?? "Prop";
            if (parent != null) go.transform.SetParent(parent, false);
            Place(go.transform, p);
            if (mesh != null)
            {
                if (p.TryGetProperty("size", out _)) Size(go, Vec(p, "size", Vector3.one));
                if (!Flag(p, "collider", true)) UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            }
            if (Flag(p, "script")) go.AddComponent<PropScript>();
            if (Flag(p, "rigidbody")) go.AddComponent<Rigidbody>();
            foreach (var child in Items(p, "children")) BuildProp(child, go.transform);
            if (Flag(p, "lod") && go.GetComponent<MeshRenderer>() is { } near)
            {
                // LOD1 is a coarser copy of the same shape, shown only from afar.
                var far = GameObject.CreatePrimitive(Enum.Parse<PrimitiveType>(mesh, true));
                far.name = go.name + " LOD1";
                UnityEngine.Object.DestroyImmediate(far.GetComponent<Collider>());
                far.transform.SetParent(go.transform, false);
                if (p.TryGetProperty("size", out _)) Size(far, Vec(p, "size", Vector3.one));
                go.AddComponent<LODGroup>().SetLODs(new[] {
                    new LOD(.5f, new Renderer[] { near }), new LOD(.1f, new Renderer[] { far.GetComponent<MeshRenderer>() }) });
            }
            return go;
        }

        // A primitive of the given size (metres): its mesh and collider are made that big, the transform keeps its scale.
        static void Size(GameObject go, Vector3 size)
        {
            var filter = go.GetComponent<MeshFilter>();
            var unit = filter.sharedMesh.bounds.size;
            var f = new Vector3(unit.x == 0 ? 1 : size.x / unit.x, unit.y == 0 ? 1 : size.y / unit.y, unit.z == 0 ? 1 : size.z / unit.z);
            if (f == Vector3.one) return;
            var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
            mesh.name = filter.sharedMesh.name;
            mesh.bounds = new Bounds(mesh.bounds.center, Vector3.Scale(unit, f));
            filter.sharedMesh = mesh;
            if (go.GetComponent<BoxCollider>() is { } box) box.size = Vector3.Scale(box.size, f);
            else if (go.GetComponent<SphereCollider>() is { } sphere) sphere.radius *= Math.Max(f.x, Math.Max(f.y, f.z));
            else if (go.GetComponent<CapsuleCollider>() is { } capsule) { capsule.radius *= Math.Max(f.x, f.z); capsule.height *= f.y; }
            else if (go.GetComponent<MeshCollider>() is { } meshCollider) meshCollider.sharedMesh = mesh;
        }

        // ---- UI: the panel manager, event system and the Settings window
        static GameObject Ui(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }
        static RectTransform Put(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            var rt = go.transform.Cast<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = new Vector2(.5f, .5f);
            rt.anchoredPosition = position; rt.sizeDelta = size;
            return rt;
        }
        static readonly Vector2 Centre = new(.5f, .5f);

        static TMP_Text Text(GameObject parent, string text, bool localized)
        {
            var go = Ui("Label", parent.transform);
            Put(go, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text; label.fontSize = 26; label.color = Color.white;
            label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
            if (localized) go.AddComponent<LocalizedStaticUILabel>().term = text;
            return label;
        }
        static Image Img(GameObject go, Color color) { var image = go.AddComponent<Image>(); image.color = color; return image; }

        static Toggle Tab(string name, Transform parent, string text, ToggleGroup group)
        {
            var go = Ui(name, parent);
            Put(go, Centre, Centre, Vector2.zero, new Vector2(220, 60));
            var toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = Img(go, new Color(.2f, .19f, .17f, 1));
            var on = Ui("Selected", go.transform);
            Put(on, Vector2.zero, new Vector2(1, 0), new Vector2(0, 3), new Vector2(0, 6));
            Img(on, new Color(.9f, .7f, .3f, 1));
            toggle.group = group;
            go.AddComponent<UIInteractionSounds>();
            Text(go, text, true);
            return toggle;
        }

        static Toggle ToggleRow(string name, Transform parent, string text)
        {
            var go = Ui(name, parent);
            Put(go, Centre, Centre, Vector2.zero, new Vector2(900, 70));
            go.AddComponent<LayoutElement>().preferredHeight = 70;
            Img(go, new Color(1, 1, 1, .04f)); // the row's hit area
            var toggle = go.AddComponent<Toggle>();
            go.AddComponent<ToggleSettingUI>(); go.AddComponent<ManualUINavigation>(); go.AddComponent<GamepadAutoScroll>(); go.AddComponent<BetterContentSizeFitter>();
            var box = Ui("Background", go.transform);
            Put(box, new Vector2(1, .5f), new Vector2(1, .5f), new Vector2(-30, 0), new Vector2(44, 44));
            toggle.targetGraphic = Img(box, new Color(.25f, .23f, .2f, 1));
            var check = Ui("Checkmark", box.transform);
            Put(check, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-10, -10));
            Img(check, new Color(.9f, .7f, .3f, 1));
            Text(go, text, true).alignment = TextAlignmentOptions.Left;
            return toggle;
        }

        static Button MakeButton(string name, Transform parent, string text)
        {
            var go = Ui(name, parent);
            Put(go, Centre, Centre, Vector2.zero, new Vector2(240, 50));
            var button = go.AddComponent<Button>();
            button.targetGraphic = Img(go, new Color(.25f, .23f, .2f, 1));
            go.AddComponent<UI_ButtonFocus>(); go.AddComponent<UI_ButtonHoverResize>();
            go.AddComponent<ManualUINavigation>(); go.AddComponent<UIInteractionSounds>();
            var glyph = Ui("Glyph", go.transform);
            Put(glyph, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(24, 0), new Vector2(30, 30));
            Img(glyph, Color.white);
            Text(go, text, true);
            return button;
        }

        static T Page<T>(string name, Transform parent, UIPanel window, bool visible) where T : UISubPanel
        {
            var go = Ui(name, parent);
            Put(go, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var page = go.AddComponent<T>();
            page._canvasGroup = go.AddComponent<CanvasGroup>();
            page.parentWindow = window; page.startVisible = visible;
            page.fadeInTimeOverride = page.fadeOutTimeOverride = new OptionalFloat(.15f, true);
            page.ease = Ease.OutCubic;
            return page;
        }

        static Transform List(GameObject page)
        {
            var go = Ui("Settings List", page.transform);
            Put(go, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -120), new Vector2(1000, 200));
            var stack = go.AddComponent<VerticalLayoutGroup>();
            stack.spacing = 20; stack.childControlWidth = stack.childForceExpandWidth = true;
            return go.transform;
        }

        static void BuildUi()
        {
            new GameObject("UIManager").AddComponent<UIManager>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = Ui("UI Canvas", null);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            // Built inactive so every field is set before the panels wake; the window starts hidden.
            var window = Ui("Settings Window", canvas.transform);
            window.SetActive(false);
            Put(window, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-200, -120));
            Img(window, new Color(.1f, .09f, .08f, .96f));
            var settings = window.AddComponent<SettingsPanel>();
            settings._canvasGroup = window.AddComponent<CanvasGroup>();
            settings.requiresMouse = settings.pauseTimeWhenOpen = settings.pauseTimeCompletely = true;
            settings.fadeTime = new OptionalFloat(.2f, true);

            var tabs = Ui("Tabs", window.transform);
            Put(tabs, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -50), new Vector2(900, 60));
            tabs.AddComponent<HorizontalLayoutGroup>().spacing = 10;
            var group = tabs.AddComponent<ToggleGroup>();
            var controller = settings.togglesGroup = tabs.AddComponent<WindowToggleController>();
            var toggles = new[] { Tab("GameplayToggle", tabs.transform, "Gameplay", group), Tab("AudioToggle", tabs.transform, "Audio", group) };
            toggles[0].SetIsOnWithoutNotify(true);

            var pages = Ui("Panels", window.transform);
            Put(pages, Vector2.zero, Vector2.one, new Vector2(0, -30), new Vector2(-120, -180));
            var gameplay = Page<GameplaySettingsUI>("GameplaySettings", pages.transform, settings, true);
            gameplay.invertYAxis = ToggleRow("InvertYAxis", List(gameplay.gameObject), "Invert Y Axis");
            gameplay.firstSelected = gameplay.invertYAxis.gameObject;
            var buttons = Ui("Buttons", gameplay.transform);
            Put(buttons, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 40), new Vector2(0, 60));
            buttons.AddComponent<HorizontalLayoutGroup>().spacing = 20;
            gameplay.restoreDefaultsButton = MakeButton("RestoreDefaultsButton", buttons.transform, "Restore Default");
            gameplay.resetButton = MakeButton("ResetButton", buttons.transform, "Reset");
            gameplay.applyButton = MakeButton("ApplyButton", buttons.transform, "Apply");
            var audio = Page<UISubPanel>("AudioSettings", pages.transform, settings, false);
            audio.firstSelected = ToggleRow("MuteMusic", List(audio.gameObject), "Mute Music").gameObject;

            controller.toggles = new Il2CppReferenceArray<Toggle>(toggles);
            controller.panels = new Il2CppReferenceArray<UISubPanel>(new UISubPanel[] { gameplay, audio });
            controller.parentPanel = settings;
            for (var i = 0; i < toggles.Length; i++)
            {
                var index = i;
                controller.events.Add(new UnityEvent());
                toggles[i].onValueChanged.AddListener((UnityAction<bool>)(on => controller.ToggleValueChanged(on, index)));
            }
            window.SetActive(true);
        }
    }
}
