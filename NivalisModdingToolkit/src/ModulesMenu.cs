/*
 * Adds a Modules tab to the game's settings window, with one on/off toggle per module and Apply,
 * Reset and Restore Default buttons. Update polls once a second until a live SettingsPanel
 * appears. Install then clones the gameplay panel's toggle and button bar as templates, builds the
 * new panel and appends its tab to the window's toggle controller. Toggles edit a draft of the
 * module switches: Apply passes the draft to the apply callback, and Reset reloads it through
 * read. Dispose restores the controller's original arrays and destroys what was added. A failed
 * install is disposed and not retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.UI;
using Nivalis.UI.Concrete;
using Nivalis.UI.InGameMenu;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisModdingToolkit;

internal sealed partial class ModulesMenu : IDisposable
{
    private readonly ModuleInfo[] features;
    private readonly Func<ModuleSwitches> read;
    private readonly Action<ModuleSwitches> apply;
    private readonly Action<string> log;
    private readonly Func<string, IModuleSettings> settingsFor;

    private WindowToggleController controller;
    /// <summary>
    /// The controller's toggles, panels and event count as they were before install, kept so
    /// RestoreController can undo the append.
    /// </summary>
    private Il2CppReferenceArray<Toggle> originalToggles;
    private Il2CppReferenceArray<Nivalis.UISubPanel> originalPanels;
    private int originalEventCount;
    /// <summary>
    /// Pending switch values edited by the toggles; the game is unchanged until Apply.
    /// </summary>
    private ModuleSwitches draft = new();
    /// <summary>
    /// Inactive parent for clones, so they stay inactive while their components are stripped;
    /// destroyed at the end of Install.
    /// </summary>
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
    /// Unscaled time of the next search, so it runs at most once a second even while game time is
    /// paused.
    /// </summary>
    private float nextAttempt;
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

    /// <summary>
    /// A non-null controller means the tab is installed. The scene check skips SettingsPanel
    /// objects that FindObjectsOfTypeAll also returns from loaded assets not placed in a scene.
    /// Only the first live panel is tried.
    /// </summary>
    public void Update()
    {
        UpdateSettingsPopup();
        if (failed || controller != null || Time.unscaledTime < nextAttempt) return;
        nextAttempt = Time.unscaledTime + 1f;
        foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SettingsPanel>()))
        {
            var settings = obj.Cast<SettingsPanel>();
            if (!settings.gameObject.scene.IsValid()) continue;
            try
            {
                Install(settings);
                return;
            }
            catch (Exception ex)
            {
                log($"Modules tab installation failed: {ex}");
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
        originalEventCount = controller.events.Count;
        // The first original panel serves as the template for look and layout; if it is not a
        // GameplaySettingsUI the cast throws and Update abandons installation.
        var gameplay = originalPanels[0].Cast<GameplaySettingsUI>();
        settingsText = gameplay.invertYAxis.GetComponentInChildren<TMPro.TMP_Text>(true);
        draft = read();

        staging = new GameObject("Modules staging");
        staging.SetActive(false);
        staging.transform.SetParent(settings.transform, false);

        tabObject = UnityEngine.Object.Instantiate(originalToggles[0].gameObject, staging.transform);
        tabObject.name = "ModulesToggle";
        SetLabels(tabObject, "Modules");
        var toggle = tabObject.GetComponent<Toggle>();
        // A fresh event drops the listeners copied from the cloned tab, which would otherwise
        // drive the original tab's panel.
        toggle.onValueChanged = new Toggle.ToggleEvent();
        toggle.SetIsOnWithoutNotify(false);
        toggles.Add(toggle);
        CreatePanel(gameplay);
        var featureRoot = CreateFeatureRows(gameplay);
        CreateButtons(gameplay);

        // The new tab takes the index just past the original toggles, for example 5 after five
        // tabs. The events list is padded until it has an entry at that index.
        var index = originalToggles.Length;
        controller.toggles = new Il2CppReferenceArray<Toggle>(
            originalToggles.Concat([toggle]).ToArray());
        controller.panels = new Il2CppReferenceArray<Nivalis.UISubPanel>(
            originalPanels.Concat([panel]).ToArray());
        while (controller.events.Count <= index) controller.events.Add(new UnityEngine.Events.UnityEvent());
        toggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(
            (Action<bool>)(on =>
            {
                // Selecting the tab reloads the draft, so it shows the live switches rather than
                // edits left from an earlier visit.
                if (on)
                {
                    draft = read();
                    RefreshValues();
                }

                controller.ToggleValueChanged(on, index);
            })));
        tabObject.transform.SetParent(originalToggles[0].transform.parent, false);
        tabObject.transform.SetSiblingIndex(originalToggles[^1].transform.GetSiblingIndex() + 1);
        tabObject.SetActive(true);
        panelObject.SetActive(true);
        // Active but hidden at once, so the panel stays out of view until its tab is chosen.
        panel.SetInvisibleImmediate();
        RefreshValues();
        LayoutRebuilder.ForceRebuildLayoutImmediate(featureRoot);
        UnityEngine.Object.Destroy(staging);
        staging = null;
        log("Modules settings tab installed: " + string.Join(", ", features.Select(feature => feature.Label)) +
            ".");
    }

    /// <summary>
    /// Sits beside the gameplay panel with the same rect and copies its parent window and fade
    /// settings, so it shows and hides like the built-in panels.
    /// </summary>
    private void CreatePanel(GameplaySettingsUI gameplay)
    {
        panelObject = new GameObject("ModulesSettings", new[] { Il2CppType.Of<RectTransform>() });
        panelObject.SetActive(false);
        panelObject.transform.SetParent(gameplay.transform.parent, false);
        CopyRect(gameplay.transform.Cast<RectTransform>(),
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

    /// <summary>
    /// Stacks rows 30 apart from 45 below the panel's top. Each toggle's change replaces the draft
    /// with feature.With applied. Rows are keyed by feature id, so a repeated id keeps only the
    /// last toggle.
    /// </summary>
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
        if (featureToggles.Count > 0) panel.firstSelected = featureToggles[features[0].Id].gameObject;
        return rt;
    }

    /// <summary>
    /// Copies the gameplay button bar, stretches it 40 high along the panel's bottom edge, and
    /// rewires each button by matching its name to the gameplay apply, reset and restore-defaults
    /// buttons. An unknown button or a missing Apply or Reset throws, so installation is abandoned.
    /// </summary>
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

    /// <summary>
    /// Rebuilds the template in place. The old Button and the listed behaviours are removed with
    /// DestroyImmediate, so they are gone before the new Button is added. Child images are hidden,
    /// and the old text is hidden behind a new label that fills the button. Recording the button in
    /// buttons lets Dispose detach its listener.
    /// </summary>
    private Button CreateButton(Button template, string label, Action action)
    {
        var obj = template.gameObject;
        foreach (var component in obj.GetComponents<MonoBehaviour>()) {
            var remove = component.TryCast<Button>() != null ||
                component.GetIl2CppType().Name is "UI_ButtonFocus"
                    or "UI_ButtonHoverResize"
                    or "ManualUINavigation" or "UIInteractionSounds";
            if (remove) UnityEngine.Object.DestroyImmediate(component);
        }
        foreach (var image in obj.GetComponentsInChildren<Image>(true))
            if (image.gameObject != obj) image.gameObject.SetActive(false);
        var button = obj.AddComponent<Button>();
        var visual = obj.GetComponent<Image>();
        visual.color = new Color(.25f, .23f, .2f, 1);
        button.targetGraphic = visual;
        var colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1.5f, 1.3f, 1, 1);
        colors.disabledColor = new Color(.6f, .6f, .6f, 1);
        button.colors = colors;
        SetLabels(obj, label);
        foreach (var text in obj.GetComponentsInChildren<TMPro.TMP_Text>(true))
            text.gameObject.SetActive(false);
        var labelRt = Label(obj.transform, settingsText, label, Vector2.zero, Vector2.zero).rectTransform;
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        labelRt.offsetMin = labelRt.offsetMax = Vector2.zero;
        buttons.Add(button);
        Bind(button, action);
        return button;
    }

    private void RestoreDefaults()
    {
        draft = draft.WithDefaults(features.Select(feature => feature.Id));
        RefreshValues();
    }

    /// <summary>
    /// If apply throws, the failure is logged and the draft is kept, so Apply can be pressed again.
    /// </summary>
    private void ApplyDraft()
    {
        try
        {
            apply(draft);
            RefreshValues();
        }
        catch (Exception ex)
        {
            log($"Module settings were not applied: {ex}");
        }
    }

    /// <summary>
    /// Strips the game's setting, navigation, scroll and size-fitting behaviours by type name. The
    /// toggle is forced interactive and removed from any ToggleGroup so it switches on its own. It
    /// gets a fresh event in place of the copied listeners, and automatic navigation. Each change
    /// runs the row callback and then updates Apply and Reset.
    /// </summary>
    private Toggle Row(GameObject template, Transform parent, string label, Action<bool> changed)
    {
        var row = UnityEngine.Object.Instantiate(template, staging.transform);
        row.name = label;
        foreach (var component in row.GetComponents<MonoBehaviour>()) {
            var type = component.GetIl2CppType().Name;
            if (type is "ToggleSettingUI" or "ManualUINavigation" or "GamepadAutoScroll"
                or "BetterContentSizeFitter")
                UnityEngine.Object.DestroyImmediate(component);
        }
        SetLabels(row, label);
        var toggle = row.GetComponent<Toggle>();
        foreach (var group in row.GetComponentsInChildren<CanvasGroup>(true))
        {
            group.interactable = true;
            group.blocksRaycasts = true;
            group.alpha = 1;
        }

        toggle.interactable = true;
        toggle.enabled = true;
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

    /// <summary>
    /// Localized label components are destroyed first so they cannot replace the text being set.
    /// </summary>
    private static void SetLabels(GameObject root, string label)
    {
        foreach (var obj in root.GetComponentsInChildren<Nivalis.Localization.LocalizedStaticUILabel>(true))
            UnityEngine.Object.DestroyImmediate(obj);
        foreach (var text in root.GetComponentsInChildren<TMPro.TMP_Text>(true)) text.text = label;
    }

    private static void Bind(Button button, Action action)
    {
        button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(action));
    }

    private void RefreshValues()
    {
        // Without notify, so the displayed state does not feed back into the draft through the row
        // callbacks.
        foreach (var feature in features) featureToggles[feature.Id].SetIsOnWithoutNotify(feature.IsOn(draft));
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        // Apply and Reset are enabled only while the draft differs from the live switches for
        // these modules.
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
        // The popup closes first, so the controls it disabled get their states back before the
        // rest is torn down.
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

    /// <summary>
    /// If the Modules tab is current, the controller first switches to tab 0 so its index never
    /// points past the shrunken arrays. The events added at install are then trimmed back to the
    /// recorded count.
    /// </summary>
    private void RestoreController()
    {
        if (controller == null || originalToggles == null || originalPanels == null) return;
        if (controller.CurrentIndex >= originalToggles.Length)
            controller.SwitchToPanel(0);
        controller.toggles = originalToggles;
        controller.panels = originalPanels;
        while (controller.events.Count > originalEventCount)
            controller.events.RemoveAt(controller.events.Count - 1);
    }
}
