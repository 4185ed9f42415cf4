/*
 * Builds and runs a modal settings popup for a single module inside the game's settings window.
 * FeatureRow puts a Settings button beside each module toggle. Clicking it calls
 * OpenSettingsPopup, which reads the module's number settings into a working dictionary, disables
 * the controls behind the popup, and builds a dimmed overlay with one stepper row per setting plus
 * Apply and Cancel. The steppers edit only that dictionary, and Apply hands it to the provider.
 * CloseSettingsPopup undoes everything the open set up, and UpdateSettingsPopup, polled from
 * Update, closes the popup once its window or provider goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Nivalis;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NivalisModdingToolkit;

internal sealed partial class ModulesMenu : IDisposable
{
    private GameObject popup;
    private GameObject previousSelection;
    private readonly List<(Button Button, string Module)> settingsButtons = [];
    private readonly List<Button> popupButtons = [];
    /// <summary>
    /// Each disabled control paired with its prior interactable value, so closing restores it
    /// exactly.
    /// </summary>
    private readonly List<(Selectable Control, bool Interactable)> blockedControls = [];
    /// <summary>
    /// The provider and module id the open popup was built from; a non-null popupModule is what
    /// marks a popup as open.
    /// </summary>
    private IModuleSettings popupProvider;
    private string popupModule;

    /// <summary>
    /// Builds one module row: a 70-high layout slot with the toggle pinned to its left edge and a
    /// Settings button 395 right of centre. That button starts disabled when settingsFor(id)
    /// returns null.
    /// </summary>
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
        // Cloned under the inactive staging object so the copy stays inactive while CreateButton
        // strips its behaviours; it is moved into the row afterwards.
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

    /// <summary>
    /// While a valid popup is open nothing happens. A stale popup is closed, and then every
    /// Settings button is enabled or disabled by whether its module currently has a provider.
    /// </summary>
    private void UpdateSettingsPopup()
    {
        if (popupModule != null && !PopupIsStale()) return;
        if (popupModule != null) CloseSettingsPopup();
        foreach (var button in settingsButtons)
            if (button.Button != null) button.Button.interactable = settingsFor(button.Module) != null;
    }

    /// <summary>
    /// Stale when the popup object is gone, either panel is missing or hidden, or settingsFor now
    /// returns a different provider instance than the popup was built from.
    /// </summary>
    private bool PopupIsStale()
    {
        return popup == null || controller == null || !controller.parentPanel.IsVisible ||
            panel == null || !panel.IsVisible || !ReferenceEquals(popupProvider, settingsFor(popupModule));
    }

    /// <summary>
    /// Only one popup exists at a time. Any exception while reading settings or building the UI,
    /// including duplicate setting ids rejected by ToDictionary, tears down the partial popup and
    /// is logged.
    /// </summary>
    private void OpenSettingsPopup(string id, string title, Button template)
    {
        CloseSettingsPopup();
        var provider = settingsFor(id);
        if (provider == null) return;
        try {
            var definitions = provider.ReadSettings();
            var values = definitions.ToDictionary(setting => setting.Id, setting => setting.Value);
            popupProvider = provider;
            popupModule = id;
            // Runs before the popup exists, because the popup is parented under the same panel and
            // its own buttons would otherwise be disabled too.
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
        foreach (var control in controller.parentPanel.GetComponentsInChildren<Selectable>(true)) {
            blockedControls.Add((control, control.interactable));
            control.interactable = false;
        }
    }

    /// <summary>
    /// A full-window black overlay at 85% alpha with a centred 820-wide frame. The frame's height
    /// is a fixed 240 for the title and actions plus 75 per row, and the title sits 45 below its
    /// top edge.
    /// </summary>
    private (GameObject Frame, float Height) CreatePopupFrame(string title, int rows)
    {
        popup = new GameObject("Module settings popup", new[] { Il2CppType.Of<RectTransform>() });
        popup.transform.SetParent(controller.parentPanel.transform, false);
        var popupRt = popup.transform.Cast<RectTransform>();
        popupRt.anchorMin = Vector2.zero;
        popupRt.anchorMax = Vector2.one;
        popupRt.offsetMin = popupRt.offsetMax = Vector2.zero;
        popup.AddComponent<Image>().color = new Color(0, 0, 0, .85f);

        var frame = new GameObject(title + " settings", new[] { Il2CppType.Of<RectTransform>() });
        frame.transform.SetParent(popup.transform, false);
        float height = 240 + rows * 75;
        Place(frame, Vector2.zero, new Vector2(820, height));
        frame.AddComponent<Image>().color = new Color(.12f, .11f, .1f, 1);
        Label(frame.transform, settingsText, title + " Settings", new Vector2(0, height / 2 - 45),
            new Vector2(740, 50));
        return (frame, height);
    }

    /// <summary>
    /// Steps write into the shared values dictionary that Apply later passes on, and are clamped to
    /// Minimum and Maximum. For example, with Minimum 0 and Step 0.5, decreasing from 0.3 gives
    /// Math.Max(0, −0.2) = 0, and Refresh then disables the − button.
    /// </summary>
    private void AddSettingRow(GameObject frame, Button template, NumberSetting setting,
        Dictionary<string, float> values, float y)
    {
        Label(frame.transform, settingsText, setting.Label, new Vector2(-190, y), new Vector2(340, 50));
        var valueText = Label(frame.transform, settingsText, "", new Vector2(160, y), new Vector2(160, 50));

        // Declared before Refresh so the local function can capture both buttons; Refresh only
        // runs after both are assigned.
        Button decrease = null;
        Button increase = null;
        void Refresh()
        {
            valueText.text = $"{values[setting.Id]:0.#} {setting.Unit}";
            decrease.interactable = values[setting.Id] > setting.Minimum;
            increase.interactable = values[setting.Id] < setting.Maximum;
        }

        decrease = PopupButton(template, frame.transform, setting.Label + " decrease", "−", new Vector2(40, y),
            new Vector2(60, 48), () => {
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

    /// <summary>
    /// Apply first checks that the module still has the same provider and only closes if it does
    /// not. When ApplySettings throws, the popup stays open with a status message so the edits are
    /// not lost.
    /// </summary>
    private void AddPopupActions(GameObject frame, Button template, IModuleSettings provider, string id, string title,
        Dictionary<string, float> values, float height)
    {
        var status = Label(frame.transform, settingsText, "", new Vector2(0, -height / 2 + 100),
            new Vector2(740, 48));
        status.fontSize = 18;
        PopupButton(template, frame.transform, "Module settings Apply", "Apply", new Vector2(130, -height / 2 + 45),
            new Vector2(210, 48), () => {
                if (!ReferenceEquals(provider, settingsFor(id)))
                    CloseSettingsPopup();
                else {
                    try { provider.ApplySettings(values); CloseSettingsPopup(); }
                    catch (Exception ex) { status.text = "Could not save settings. See log."; log($"{title} settings were not applied: {ex}"); }
                }
            });
        var cancel = PopupButton(template, frame.transform, "Module settings Cancel", "Cancel",
            new Vector2(-130, -height / 2 + 45), new Vector2(210, 48), CloseSettingsPopup);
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
        popupButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Copies the template's font and colour at size 26. raycastTarget is off so the label never
    /// takes clicks from a button beneath it.
    /// </summary>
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
        foreach (var button in popupButtons) {
            if (button == null) continue;
            button.onClick.RemoveAllListeners();
            buttons.Remove(button);
        }
        popupButtons.Clear();
        // Destroy is deferred to the end of the frame, so the popup is deactivated first to vanish
        // at once.
        if (popup != null) { popup.SetActive(false); UnityEngine.Object.Destroy(popup); }
        popup = null;
        popupProvider = null;
        popupModule = null;
        // Restores recorded states rather than forcing controls on, so controls that were already
        // disabled stay disabled.
        foreach (var (control, interactable) in blockedControls)
            if (control != null) control.interactable = interactable;
        blockedControls.Clear();
        if (previousSelection != null && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(previousSelection);
        previousSelection = null;
    }
}
