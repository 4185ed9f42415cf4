/*
 * Lets API callers drive the game's UI in two steps. Capture records every shown Selectable under
 * its instance id and issues a new snapshot id, and Run accepts a command only when it names that
 * latest snapshot. Run then resolves the control id against the captured map and acts through
 * Unity's Selectable and EventSystem or the game's UIManager and SettingsPanel. Failures throw
 * ApiFailure with status 404 or 409. Every result reports the current selection and whether
 * Settings is open, so a caller can check the effect without capturing again.
 */
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.UI.InGameMenu;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NivalisModdingToolkit;

internal sealed class UiAutomation
{
    /// <summary>
    /// Cleared on every capture, so an id from an older capture gives 404 instead of reaching a
    /// control that may have changed.
    /// </summary>
    private readonly Dictionary<int, Selectable> controls = new();
    private string? snapshot;

    // Each call issues a new SnapshotId and replaces the addressable controls with the ones shown now.
    public object Capture()
    {
        snapshot = Guid.NewGuid().ToString("N");
        controls.Clear();
        var shown = new List<object>();
        foreach (var control in Selectable.allSelectablesArray)
        {
            if (control == null || !Shown(control)) continue;
            controls[control.GetInstanceID()] = control;
            shown.Add(Describe(control));
        }
        return new { SnapshotId = snapshot, SettingsOpen = SettingsOpen(), Selected = Describe(Selected()), Controls = shown };
    }

    public object Run(UiCommand command)
    {
        // Case is ignored, so an uppercase copy of the hex id still matches.
        if (!string.Equals(command.Snapshot, snapshot, StringComparison.OrdinalIgnoreCase))
            throw new ApiFailure(409, "SnapshotId is not the latest capture; call GET /ui again.");
        Selectable? target = null;
        if (command.Id is int id)
        {
            if (!controls.TryGetValue(id, out target)) throw new ApiFailure(404, $"Control {id} is not in the capture; use an id from GET /ui.");
            // A captured control is checked again, because it may have been destroyed, hidden or
            // disabled since the capture.
            Usable(target, $"Control {id}", $"Control {id} no longer exists; call GET /ui again.");
        }
        // Any action not named here is treated as cancel.
        var done = command.Action switch
        {
            "open-settings" => Settings(true),
            "close-settings" => Settings(false),
            "click" => Press(Select(target!), true),
            "select" => $"Selected {Name(Select(target!))}.",
            "move" => Move(command.Direction!),
            "submit" => Press(Usable(Selected(), "The selected control", NothingSelected), false),
            _ => Cancel()
        };
        return new { command.Action, Done = done, SettingsOpen = SettingsOpen(), Selected = Describe(Selected()), Control = Describe(target) };
    }

    // FindObjectsOfTypeAll also returns assets; only an instance in a loaded scene is used.
    private static SettingsPanel? Panel()
    {
        foreach (var obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SettingsPanel>()))
            if (obj.Cast<SettingsPanel>() is var panel && panel.gameObject.scene.IsValid() && panel.gameObject.scene.isLoaded) return panel;
        return null;
    }

    private static string Settings(bool open)
    {
        var panel = Panel() ?? throw new ApiFailure(409, "The Settings window is not loaded.");
        var ui = Manager();
        // Asking for the state the panel is already in changes nothing and is not an error.
        if (panel.IsVisible == open) return open ? "The Settings window was already open." : "The Settings window was already closed.";
        if (open) ui.Open(panel); else ui.Close(panel);
        return open ? "Opened the Settings window." : "Closed the Settings window.";
    }

    private static string Cancel()
    {
        var ui = Manager();
        UIPanel? top = null;
        // The last visible panel in _openPanels is taken as the topmost.
        foreach (var panel in ui._openPanels) if (panel != null && panel.IsVisible) top = panel;
        if (top == null) return "No panel is open; nothing was closed.";
        if (!top.closeWithCancel) throw new ApiFailure(409, $"The topmost panel, {top.name}, does not close with cancel.");
        ui.Close(top);
        return $"Closed the topmost panel, {top.name}.";
    }

    private static string Move(string direction)
    {
        var from = Usable(Selected(), "The selected control", NothingSelected);
        var next = direction switch
        {
            "up" => from.FindSelectableOnUp(), "down" => from.FindSelectableOnDown(),
            "left" => from.FindSelectableOnLeft(), _ => from.FindSelectableOnRight()
        };
        if (next == null) return $"Nothing lies {direction} of {Name(from)}; the selection stays.";
        next.Select();
        return $"Moved the selection {direction} from {Name(from)} to {Name(next)}.";
    }

    // A click selects the control as the pointer does, then both click and submit go through the control's own handlers.
    private static string Press(Selectable control, bool pointer)
    {
        var events = EventSystem.current;
        if (control.TryCast<Toggle>() is { } toggle)
        {
            var was = toggle.isOn;
            if (pointer) toggle.OnPointerClick(new PointerEventData(events)); else toggle.OnSubmit(new BaseEventData(events));
            // The result comes from comparing isOn before and after, e.g. a toggle that was on and
            // is still on gives "stayed on".
            return toggle.isOn == was ? $"{Name(toggle)} stayed {(was ? "on" : "off")}." : $"Turned {Name(toggle)} {(toggle.isOn ? "on" : "off")}.";
        }
        // A control that is neither toggle nor button cannot be pressed, so the call fails with
        // 409.
        if (control.TryCast<Button>() is not { } button) throw new ApiFailure(409, $"{Name(control)} is neither a button nor a toggle.");
        if (pointer) button.OnPointerClick(new PointerEventData(events)); else button.OnSubmit(new BaseEventData(events));
        return $"Clicked {Name(button)}.";
    }

    private static Selectable Select(Selectable control)
    {
        // Selection goes through the EventSystem, so without one nothing could be selected.
        if (EventSystem.current == null) throw new ApiFailure(409, "The game has no EventSystem.");
        control.Select();
        return control;
    }

    private const string NothingSelected = "Nothing is selected; select a control first.";

    // Refuses a control that is gone, hidden or not interactable.
    private static Selectable Usable(Selectable? control, string what, string missing)
    {
        if (control == null) throw new ApiFailure(409, missing);
        // A control counts as gone when it is inactive, disabled or faded out by a CanvasGroup.
        if (!control.isActiveAndEnabled || !Shown(control)) throw new ApiFailure(409, $"{what} ({control.name}) is no longer shown; call GET /ui again.");
        if (!control.IsInteractable()) throw new ApiFailure(409, $"{what} ({control.name}) is not interactable.");
        return control;
    }

    private static UIManager Manager() =>
        UIManager.InstanceExist(out var ui) ? ui : throw new ApiFailure(409, "The UI manager is not loaded.");

    private static bool SettingsOpen() => Panel() is { IsVisible: true };

    private static Selectable? Selected()
    {
        var events = EventSystem.current;
        var selected = events == null ? null : events.currentSelectedGameObject;
        return selected == null ? null : selected.GetComponent<Selectable>();
    }

    // Hidden panels are faded out through their CanvasGroups, so a control shows only if no group above it has alpha 0.
    private static bool Shown(Component control)
    {
        // The walk goes from the control up through its parents; disabled groups are skipped,
        // alpha at or below zero hides, and a group that ignores parent groups ends the walk as
        // shown, e.g. a group with alpha 1 that ignores its parents, under a parent with alpha 0,
        // still shows.
        for (var t = control.transform; t != null; t = t.parent)
            foreach (var group in t.GetComponents<CanvasGroup>())
            {
                if (!group.enabled) continue;
                if (group.alpha <= 0) return false;
                if (group.ignoreParentGroups) return true;
            }
        return true;
    }

    private static object? Describe(Selectable? control) => control == null ? null : new
    {
        Id = control.GetInstanceID(),
        Type = control.TryCast<Toggle>() != null ? "Toggle" : control.TryCast<Button>() != null ? "Button" : control.GetIl2CppType().Name,
        Name = control.name,
        Label = Label(control),
        Interactable = control.IsInteractable(),
        IsOn = control.TryCast<Toggle>()?.isOn
    };

    private static string? Label(Selectable control)
    {
        // The label is the first TMP text found on the control or its children, or null when there
        // is none.
        var text = control.GetComponentInChildren<TMPro.TMP_Text>();
        return text == null ? null : text.text;
    }

    /// <summary>
    /// Gives names like "OK (#1234)", falling back to the object name when there is no label.
    /// </summary>
    private static string Name(Selectable control) => $"{Label(control) ?? control.name} (#{control.GetInstanceID()})";
}
