using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.UI;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;

namespace NivalisModdingToolkit;

internal sealed partial class ModulesMenu : IDisposable
{
    private readonly ModuleInfo[] features;
    private readonly Func<ModuleSwitches> read;
    private readonly Action<ModuleSwitches> apply;
    private readonly Action<string> log;
    private readonly Func<string, IModuleSettings> settingsFor;

    private WindowToggleController controller;
    private Il2CppReferenceArray<Toggle> originalToggles;
    private Il2CppReferenceArray<Nivalis.UISubPanel> originalPanels;
    private int originalEventCount;
    private ModuleSwitches draft = new();
    private GameObject staging;
    private GameObject tabObject;
    private GameObject panelObject;
    private Nivalis.UISubPanel panel;
    private TMPro.TMP_Text settingsText;
    private readonly List<Toggle> toggles = [];
    private readonly List<Button> buttons = [];
    private readonly Dictionary<string, Toggle> featureToggles = [];
    private Button applyButton;
    private Button resetButton;
    /// <summary>
    /// Throttles the search for the settings panel to once per second of unscaled time, so it keeps
    /// running while game time is paused.
    /// </summary>
    private float nextAttempt;
    /// <summary>
    /// Set after a failed install, after which Update never tries again.
    /// </summary>
    private bool failed;

    public ModulesMenu(ModuleInfo[] features, Func<ModuleSwitches> read, Action<ModuleSwitches> apply,
        Action<string> log, Func<string, IModuleSettings> settingsFor)
    {
        this.features = features;
        this.read = read;
        this.apply = apply;
        this.log = log;
        this.settingsFor = settingsFor;
    }

    public void Update()
    {
        UpdateSettingsPopup();
        // Popup upkeep runs every frame, but the search stops once the tab is installed.
        if (failed || controller != null || Time.unscaledTime < nextAttempt) return;
        nextAttempt = Time.unscaledTime + 1f;
        foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SettingsPanel>()))
        {
            var settings = obj.Cast<SettingsPanel>();
            // FindObjectsOfTypeAll also returns prefabs and other assets. Only an instance in a
            // loaded scene is used, and only the first one found.
            if (!settings.gameObject.scene.IsValid()) continue;
            try
            {
                Install(settings);
                return;
            }
            catch (Exception ex)
            {
                log($"Modules tab installation failed: {ex}");
                // Dispose puts the controller's original arrays back and removes anything already
                // built. Setting failed stops the cleared controller from triggering another
                // attempt.
                Dispose();
                failed = true;
                return;
            }
        }
    }

    private void Install(SettingsPanel settings)
    {
        controller = settings.togglesGroup;
        originalToggles = controller.toggles;
        originalPanels = controller.panels;
        // Recorded before anything is added, so RestoreController can trim the events list back to
        // this length.
        originalEventCount = controller.events.Count;
        // Panel 0 must be the gameplay settings panel. If it is not, Cast throws and the catch in
        // Update disposes everything.
        var gameplay = originalPanels[0].Cast<GameplaySettingsUI>();
        settingsText = gameplay.invertYAxis.GetComponentInChildren<TMPro.TMP_Text>(true);
        draft = read();

        staging = new GameObject("Modules staging");
        // Clones are made under this inactive object, so they stay inactive while their components
        // are stripped and rebound. Everything is moved out before it is destroyed.
        staging.SetActive(false);
        staging.transform.SetParent(settings.transform, false);

        tabObject = UnityEngine.Object.Instantiate(originalToggles[0].gameObject, staging.transform);
        tabObject.name = "ModulesToggle";
        SetLabels(tabObject, "Modules");
        var toggle = tabObject.GetComponent<Toggle>();
        // A fresh event drops the listeners copied from the original tab.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        toggle.SetIsOnWithoutNotify(false);
        toggles.Add(toggle);
        CreatePanel(gameplay);
        var featureRoot = CreateFeatureRows(gameplay);
        CreateButtons(gameplay);

        // The new tab is appended, so its index equals the original toggle count.
        var index = originalToggles.Length;
        controller.toggles = new Il2CppReferenceArray<Toggle>(
            originalToggles.Concat([toggle]).ToArray());
        controller.panels = new Il2CppReferenceArray<Nivalis.UISubPanel>(
            originalPanels.Concat([panel]).ToArray());
        while (controller.events.Count <= index) controller.events.Add(new UnityEngine.Events.UnityEvent());
        toggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(
            (Action<bool>)(on =>
            {
                // Opening the tab reloads the current state, discarding edits left unapplied on an
                // earlier visit.
                if (on)
                {
                    draft = read();
                    RefreshValues();
                }

                controller.ToggleValueChanged(on, index);
            })));
        tabObject.transform.SetParent(originalToggles[0].transform.parent, false);
        // Placed directly after the last original tab.
        tabObject.transform.SetSiblingIndex(originalToggles[^1].transform.GetSiblingIndex() + 1);
        tabObject.SetActive(true);
        panelObject.SetActive(true);
        // The panel object must be active for layout, but the sub-panel starts hidden until its
        // tab is selected.
        panel.SetInvisibleImmediate();
        RefreshValues();
        LayoutRebuilder.ForceRebuildLayoutImmediate(featureRoot);
        UnityEngine.Object.Destroy(staging);
        staging = null;
        log("Modules settings tab installed: " + string.Join(", ", features.Select(feature => feature.Label)) +
            ".");
    }

    private void CreatePanel(GameplaySettingsUI gameplay)
    {
        panelObject = new GameObject("ModulesSettings", new[] { Il2CppType.Of<RectTransform>() });
        // Kept inactive until Install finishes, so the UISubPanel fields below are set before the
        // object becomes active.
        panelObject.SetActive(false);
        panelObject.transform.SetParent(gameplay.transform.parent, false);
        CopyRect(((Il2CppObjectBase)gameplay.transform).Cast<RectTransform>(),
            panelObject.transform.Cast<RectTransform>());
        var canvasGroup = panelObject.AddComponent<CanvasGroup>();
        panel = panelObject.AddComponent<Nivalis.UISubPanel>();
        panel.parentWindow = gameplay.parentWindow;
        panel.fadeInTimeOverride = gameplay.fadeInTimeOverride;
        panel.fadeOutTimeOverride = gameplay.fadeOutTimeOverride;
        panel.ease = gameplay.ease;
        panel._canvasGroup = canvasGroup;
        panel.startVisible = false;
    }

    private RectTransform CreateFeatureRows(GameplaySettingsUI gameplay)
    {
        var root = new GameObject("Module toggles", new[] { Il2CppType.Of<RectTransform>() });
        root.transform.SetParent(panelObject.transform, false);
        var rt = root.transform.Cast<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(.5f, 1);
        rt.pivot = new Vector2(.5f, 1);
        rt.anchoredPosition = new Vector2(0, -45);
        rt.sizeDelta = new Vector2(1000, 400);
        var stack = root.AddComponent<VerticalLayoutGroup>();
        stack.spacing = 30;
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
        var toggleTemplate = gameplay.invertYAxis.gameObject;
        foreach (var feature in features)
            featureToggles[feature.Id] = FeatureRow(toggleTemplate, gameplay.applyButton, root.transform,
                feature.Id, feature.Label, value => draft = feature.With(draft, value));
        // Sets the initial selection for when the panel opens. It is left unset when there are no
        // features.
        if (featureToggles.Count > 0) panel.firstSelected = featureToggles[features[0].Id].gameObject;
        return rt;
    }

    private void CreateButtons(GameplaySettingsUI gameplay)
    {
        var source = gameplay.applyButton.transform.parent.gameObject;
        var copy = UnityEngine.Object.Instantiate(source, staging.transform);
        copy.name = "Module buttons";
        copy.transform.SetParent(panelObject.transform, false);
        var rt = copy.transform.Cast<RectTransform>();
        rt.anchorMin = new Vector2(0, 0);
        rt.anchorMax = new Vector2(1, 0);
        rt.pivot = new Vector2(.5f, 0);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(0, 40);
        // Buttons are matched to the gameplay panel's buttons by name, and any other button aborts
        // the install. Apply and Reset are required; Restore Default is optional.
        foreach (var button in copy.GetComponentsInChildren<Button>(true))
            if (button.name == gameplay.applyButton.name)
                applyButton = CreateButton(button, "Apply", ApplyDraft);
            else if (button.name == gameplay.resetButton.name)
                resetButton = CreateButton(button, "Reset", () =>
                {
                    draft = read();
                    RefreshValues();
                });
            else if (button.name == gameplay.restoreDefaultsButton.name)
                CreateButton(button, "Restore Default", RestoreDefaults);
            else throw new InvalidOperationException("Unexpected settings button: " + button.name);
        if (applyButton == null || resetButton == null)
            throw new InvalidOperationException("Settings button template changed.");
    }

    private Button CreateButton(Button template, string label, Action action)
    {
        // Rebuilds the given object in place, so callers always pass a clone. The game's Button
        // and its focus, hover, navigation and sound behaviours are removed immediately, before
        // the replacement Button is added.
        var obj = template.gameObject;
        foreach (var component in obj.GetComponents<MonoBehaviour>()) {
            var type = ((Il2CppObjectBase)component).TryCast<Button>() != null ||
                ((Il2CppSystem.Object)component).GetIl2CppType().Name is "UI_ButtonFocus"
                    or "UI_ButtonHoverResize"
                    or "ManualUINavigation" or "UIInteractionSounds";
            if (type) UnityEngine.Object.DestroyImmediate(component);
        }
        foreach (var image in obj.GetComponentsInChildren<Image>(true))
            if (image.gameObject != obj) image.gameObject.SetActive(false);
        var button = obj.AddComponent<Button>();
        var visual = obj.GetComponent<Image>();
        visual.color = new Color(.25f, .23f, .2f, 1);
        button.targetGraphic = visual;
        var colors = button.colors;
        colors.normalColor = Color.white;
        // Tint colours multiply the image colour: white leaves it unchanged, and values above 1
        // brighten it on highlight.
        colors.highlightedColor = new Color(1.5f, 1.3f, 1, 1);
        colors.disabledColor = new Color(.6f, .6f, .6f, 1);
        button.colors = colors;
        // Localized labels are removed so they cannot rewrite the text. The template's texts are
        // then hidden and replaced by one label stretched over the button.
        SetLabels(obj, label);
        foreach (var text in obj.GetComponentsInChildren<TMPro.TMP_Text>(true))
            text.gameObject.SetActive(false);
        var labelRt = Label(obj.transform, settingsText, label, Vector2.zero, Vector2.zero).rectTransform;
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        labelRt.offsetMin = labelRt.offsetMax = Vector2.zero;
        // Registered so Dispose can remove its listeners.
        buttons.Add(button);
        Bind(button, action);
        return button;
    }

    private void RestoreDefaults()
    {
        draft = draft.WithDefaults(features.Select(feature => feature.Id));
        RefreshValues();
    }

    private void ApplyDraft()
    {
        try
        {
            // On failure the draft is kept, so the pending changes and the Apply button stay as
            // they were.
            apply(draft);
            RefreshValues();
        }
        catch (Exception ex)
        {
            log($"Module settings were not applied: {ex}");
        }
    }

    private Toggle Row(GameObject template, Transform parent, string label, Action<bool> changed)
    {
        // Needs staging, so rows can only be built during Install.
        var row = UnityEngine.Object.Instantiate(template, staging.transform);
        row.name = label;
        foreach (var component in row.GetComponents<MonoBehaviour>()) {
            var type = ((Il2CppSystem.Object)component).GetIl2CppType().Name;
            // Removes the game's setting logic and navigation from the clone, so the toggle only
            // drives the draft.
            if (type is "ToggleSettingUI" or "ManualUINavigation" or "GamepadAutoScroll"
                or "BetterContentSizeFitter")
                UnityEngine.Object.DestroyImmediate(component);
        }
        SetLabels(row, label);
        var toggle = row.GetComponent<Toggle>();
        // Canvas groups copied from the template are forced fully visible and interactive.
        foreach (var group in row.GetComponentsInChildren<CanvasGroup>(true))
        {
            group.interactable = true;
            group.blocksRaycasts = true;
            group.alpha = 1;
        }

        toggle.interactable = true;
        toggle.enabled = true;
        // Detached from any toggle group, so each feature switches independently.
        toggle.group = null;
        toggle.onValueChanged = new Toggle.ToggleEvent();
        var navigation = toggle.navigation;
        navigation.mode = Navigation.Mode.Automatic;
        toggle.navigation = navigation;
        toggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(
            (Action<bool>)(value => { changed(value); RefreshButtons(); })));
        toggles.Add(toggle);
        row.transform.SetParent(parent, false);
        row.transform.localScale = Vector3.one;
        row.SetActive(true);
        return toggle;
    }

    private static void SetLabels(GameObject root, string label)
    {
        foreach (var obj in root.GetComponentsInChildren<Nivalis.Localization.LocalizedStaticUILabel>(true))
            UnityEngine.Object.DestroyImmediate(obj);
        foreach (var text in root.GetComponentsInChildren<TMPro.TMP_Text>(true)) text.text = label;
    }

    private static void Bind(Button button, Action action)
    {
        button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(
            (Action)(() => action())));
    }

    private void RefreshValues()
    {
        // Sets values without notification, so refreshing the display never edits the draft.
        foreach (var feature in features) featureToggles[feature.Id].SetIsOnWithoutNotify(feature.IsOn(draft));
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        var changed = ModuleInfo.AnyChanged(features, draft, read());
        if (applyButton != null) applyButton.interactable = changed;
        if (resetButton != null) resetButton.interactable = changed;
    }

    private static void CopyRect(RectTransform from, RectTransform to)
    {
        to.anchorMin = from.anchorMin;
        to.anchorMax = from.anchorMax;
        to.pivot = from.pivot;
        to.sizeDelta = from.sizeDelta;
        to.anchoredPosition = from.anchoredPosition;
    }

    public void Dispose()
    {
        // Order matters here. The popup closes first so blocked controls are restored, and the
        // controller is restored before the tab and panel it points to are destroyed. This also
        // works when nothing was installed.
        CloseSettingsPopup();
        settingsButtons.Clear();
        RestoreController();
        foreach (var toggle in toggles)
            if (toggle != null) toggle.onValueChanged.RemoveAllListeners();
        foreach (var button in buttons)
            if (button != null) button.onClick.RemoveAllListeners();
        toggles.Clear();
        buttons.Clear();
        featureToggles.Clear();
        if (tabObject != null) { tabObject.SetActive(false); UnityEngine.Object.Destroy(tabObject); }
        if (panelObject != null) { panelObject.SetActive(false); UnityEngine.Object.Destroy(panelObject); }
        if (staging != null) UnityEngine.Object.Destroy(staging);
        tabObject = panelObject = staging = null;
        controller = null;
    }

    private void RestoreController()
    {
        if (controller == null || originalToggles == null || originalPanels == null) return;
        // If the Modules tab is showing, switch to the first panel before the arrays shrink, so
        // the current index stays in range.
        if (controller.CurrentIndex >= originalToggles.Length)
            controller.SwitchToPanel(0);
        controller.toggles = originalToggles;
        controller.panels = originalPanels;
        // Removes only the events that Install added.
        while (controller.events.Count > originalEventCount)
            controller.events.RemoveAt(controller.events.Count - 1);
    }

    private GameObject popup;
    private GameObject previousSelection;
    private readonly List<(Button Button, string Module)> settingsButtons = [];
    private readonly List<Button> popupButtons = [];
    private readonly List<(Selectable Control, bool Interactable)> blockedControls = [];
    private IModuleSettings popupProvider;
    private string popupModule;

    private Toggle FeatureRow(GameObject template, Button buttonTemplate, Transform parent, string id,
        string label, Action<bool> changed)
    {
        var row = new GameObject($"{label} row", new[] { Il2CppType.Of<RectTransform>() });
        row.transform.SetParent(parent, false);
        var rowLayout = row.AddComponent<LayoutElement>();
        rowLayout.preferredHeight = 70;
        var toggle = Row(template, row.transform, label, changed);
        var toggleRt = toggle.transform.Cast<RectTransform>();
        toggleRt.anchorMax = toggleRt.anchorMin = new Vector2(0, .5f);
        toggleRt.pivot = new Vector2(0, .5f);
        toggleRt.anchoredPosition = Vector2.zero;
        toggleRt.sizeDelta = new Vector2(700, 70);
        var button = UnityEngine.Object.Instantiate(buttonTemplate.gameObject, staging.transform);
        button.name = label + " Settings";
        var settingsButton = CreateButton(button.GetComponent<Button>(), "Settings", () =>
            OpenSettingsPopup(id, label, buttonTemplate));
        button.transform.SetParent(row.transform, false);
        Place(button, new Vector2(395, 0), new Vector2(180, 48));
        button.SetActive(true);
        settingsButton.interactable = settingsFor(id) != null;
        settingsButtons.Add((settingsButton, id));
        return toggle;
    }

    private void UpdateSettingsPopup()
    {
        // While a valid popup is open, the Settings buttons are left as they are. Otherwise each
        // is enabled only if its module currently has a settings provider.
        if (popupModule != null && !PopupIsStale()) return;
        if (popupModule != null) CloseSettingsPopup();
        foreach (var button in settingsButtons)
            if (button.Button != null) button.Button.interactable = settingsFor(button.Module) != null;
    }

    private bool PopupIsStale()
    {
        // The popup is dropped when its objects are gone, when either panel is hidden, or when
        // settingsFor now returns a different provider instance for the module.
        return popup == null || controller == null || !controller.parentPanel.IsVisible ||
            panel == null || !panel.IsVisible || !ReferenceEquals(popupProvider, settingsFor(popupModule));
    }

    private void OpenSettingsPopup(string id, string title, Button template)
    {
        // Closing first restores controls blocked by an earlier popup. Otherwise their disabled
        // state would be recorded as the original one.
        CloseSettingsPopup();
        var provider = settingsFor(id);
        if (provider == null) return;
        try {
            var definitions = provider.ReadSettings();
            // Edits go to this copy and reach the provider only on Apply. Duplicate setting ids
            // make ToDictionary throw, and the catch turns that into a closed popup and a log
            // entry.
            var values = definitions.ToDictionary(setting => setting.Id, setting => setting.Value);
            popupProvider = provider;
            popupModule = id;
            BlockBackgroundControls();
            var (frame, height) = CreatePopupFrame(title, definitions.Count);
            for (var i = 0; i < definitions.Count; i++)
                AddSettingRow(frame, template, definitions[i], values, height / 2 - 120 - i * 75);
            AddPopupActions(frame, template, provider, id, title, values, height);
        } catch (Exception ex) {
            CloseSettingsPopup();
            log($"Could not open {title} settings: {ex}");
        }
    }

    private void BlockBackgroundControls()
    {
        previousSelection = EventSystem.current?.currentSelectedGameObject;
        // Runs before the popup is built, so only the panel's own controls are disabled. Inactive
        // controls are included, and each one's current interactable state is recorded for
        // CloseSettingsPopup to put back.
        foreach (var control in controller.parentPanel.GetComponentsInChildren<Selectable>(true)) {
            blockedControls.Add((control, control.interactable));
            control.interactable = false;
        }
    }

    private (GameObject Frame, float Height) CreatePopupFrame(string title, int rows)
    {
        // A full-screen dimmed overlay on the parent panel. Its Image also takes the clicks that
        // would otherwise reach the controls behind it.
        popup = new GameObject("Module settings popup", new[] { Il2CppType.Of<RectTransform>() });
        popup.transform.SetParent(controller.parentPanel.transform, false);
        var popupRt = popup.transform.Cast<RectTransform>();
        popupRt.anchorMin = Vector2.zero;
        popupRt.anchorMax = Vector2.one;
        popupRt.offsetMin = popupRt.offsetMax = Vector2.zero;
        popup.AddComponent<Image>().color = new Color(0, 0, 0, .85f);

        var frame = new GameObject(title + " settings", new[] { Il2CppType.Of<RectTransform>() });
        frame.transform.SetParent(popup.transform, false);
        // The fixed 240 leaves room for the title above the rows and for the status line and
        // action buttons below them. For example, 3 rows give a height of 465.
        float height = 240 + rows * 75;
        Place(frame, Vector2.zero, new Vector2(820, height));
        frame.AddComponent<Image>().color = new Color(.12f, .11f, .1f, 1);
        Label(frame.transform, settingsText, title + " Settings", new Vector2(0, height / 2 - 45),
            new Vector2(740, 50));
        return (frame, height);
    }

    private void AddSettingRow(GameObject frame, Button template, NumberSetting setting,
        Dictionary<string, float> values, float y)
    {
        Label(frame.transform, settingsText, setting.Label, new Vector2(-190, y), new Vector2(340, 50));
        var valueText = Label(frame.transform, settingsText, "", new Vector2(160, y), new Vector2(160, 50));

        // These are declared before Refresh so it can capture them. Refresh first runs only after
        // both are assigned.
        Button decrease = null;
        Button increase = null;
        void Refresh()
        {
            // Shows at most one decimal, so 2 displays as "2" and 1.5 as "1.5".
            valueText.text = $"{values[setting.Id]:0.#} {setting.Unit}";
            decrease.interactable = values[setting.Id] > setting.Minimum;
            increase.interactable = values[setting.Id] < setting.Maximum;
        }

        decrease = PopupButton(template, frame.transform, setting.Label + " decrease", "−", new Vector2(40, y),
            new Vector2(60, 48), () => {
                // The value is clamped to the bounds: stepping down by 0.5 from 0.3 with a minimum
                // of 0 gives 0. Refresh then disables the button at that bound.
                values[setting.Id] = Math.Max(setting.Minimum, values[setting.Id] - setting.Step);
                Refresh();
            });
        increase = PopupButton(template, frame.transform, setting.Label + " increase", "+", new Vector2(280, y),
            new Vector2(60, 48), () => {
                values[setting.Id] = Math.Min(setting.Maximum, values[setting.Id] + setting.Step);
                Refresh();
            });
        Refresh();
    }

    private void AddPopupActions(GameObject frame, Button template, IModuleSettings provider, string id, string title,
        Dictionary<string, float> values, float height)
    {
        var status = Label(frame.transform, settingsText, "", new Vector2(0, -height / 2 + 100),
            new Vector2(740, 48));
        status.fontSize = 18;
        PopupButton(template, frame.transform, "Module settings Apply", "Apply", new Vector2(130, -height / 2 + 45),
            new Vector2(210, 48), () => {
                // A provider replaced while the popup was open receives nothing, and the edits are
                // discarded.
                if (!ReferenceEquals(provider, settingsFor(id)))
                    CloseSettingsPopup();
                else {
                    // The popup closes only on success. On failure it stays open with the message,
                    // so the user can retry or cancel.
                    try { provider.ApplySettings(values); CloseSettingsPopup(); }
                    catch (Exception ex) { status.text = "Could not save settings. See log."; log($"{title} settings were not applied: {ex}"); }
                }
            });
        var cancel = PopupButton(template, frame.transform, "Module settings Cancel", "Cancel",
            new Vector2(-130, -height / 2 + 45), new Vector2(210, 48), CloseSettingsPopup);
        // Focus starts on Cancel, so confirming without moving focus discards the edits.
        EventSystem.current?.SetSelectedGameObject(cancel.gameObject);
    }

    private Button PopupButton(Button template, Transform parent, string name, string text, Vector2 position,
        Vector2 size, Action action)
    {
        var obj = UnityEngine.Object.Instantiate(template.gameObject, parent);
        obj.name = name;
        var button = CreateButton(obj.GetComponent<Button>(), text, action);
        button.interactable = true;
        Place(obj, position, size);
        obj.SetActive(true);
        // Tracked so that closing the popup can also remove these from the shared buttons list
        // that CreateButton fills.
        popupButtons.Add(button);
        return button;
    }

    private static TMPro.TMP_Text Label(Transform parent, TMPro.TMP_Text template, string text,
        Vector2 position, Vector2 size)
    {
        var obj = new GameObject(text.Length == 0 ? "Setting value" : text, new[] { Il2CppType.Of<RectTransform>() });
        obj.transform.SetParent(parent, false);
        Place(obj, position, size);
        var label = obj.AddComponent<TMPro.TextMeshProUGUI>();
        label.font = template.font;
        label.fontSize = 26;
        label.color = template.color;
        label.alignment = TMPro.TextAlignmentOptions.Center;
        // Labels never catch raycasts, because a button's label covers the whole button.
        label.raycastTarget = false;
        label.text = text;
        return label;
    }

    private static void Place(GameObject obj, Vector2 position, Vector2 size)
    {
        var rt = obj.transform.Cast<RectTransform>();
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        rt.localScale = Vector3.one;
    }

    private void CloseSettingsPopup()
    {
        // Listeners are removed and the buttons are dropped from the shared list before the popup
        // is destroyed, so Dispose does not touch them again.
        foreach (var button in popupButtons) {
            if (button == null) continue;
            button.onClick.RemoveAllListeners();
            buttons.Remove(button);
        }
        popupButtons.Clear();
        // Destroy takes effect only at the end of the frame, so deactivating hides the popup at
        // once.
        if (popup != null) { popup.SetActive(false); UnityEngine.Object.Destroy(popup); }
        popup = null;
        popupProvider = null;
        popupModule = null;
        foreach (var (control, interactable) in blockedControls)
            if (control != null) control.interactable = interactable;
        blockedControls.Clear();
        // Returns focus to the object that was selected when the popup opened.
        if (previousSelection != null && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(previousSelection);
        previousSelection = null;
    }
}
