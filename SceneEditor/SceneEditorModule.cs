using System.Text.Json;
using UnityEngine;
using UnityEngine.InputSystem;

[assembly: NivalisModdingToolkit.ToolkitModule("scene-editor", "Scene Object Editor",
    NivalisModdingToolkit.ToolkitModuleSettings.DefaultContractVersion)]

namespace NivalisModdingToolkit;

/// <summary>F7 opens the editor; click selects, P creates, C copies, arrows move, Q/E rotate, Delete, Ctrl+Z, Ctrl+Backspace.</summary>
public sealed class SceneEditorModule : IFeatureModule, IReloadableModule, IModuleSettings
{
    private const string MoveId = "move-step", RotateId = "rotate-step";
    private Action<string> log = _ => { };
    private readonly SceneEdits edits = new();
    private readonly EditorInput input = new();
    private Steps steps = new(0.5f, 15f);
    private string message = "Click an object to select it.";

    public void Configure(ModuleServices services) { }

    public void Initialize(Action<string> log, string? state)
    {
        this.log = log;
        // Only the two steps survive a reload; edits are reset when the old build is disposed.
        if (state != null) steps = JsonSerializer.Deserialize<Steps>(state)!;
    }

    public string? CaptureState() => JsonSerializer.Serialize(steps);

    public IReadOnlyList<NumberSetting> ReadSettings() =>
    [
        new(MoveId, "Move step", steps.Move, 0.1f, 5f, 0.1f, "m"),
        new(RotateId, "Rotate step", steps.Rotate, 1f, 90f, 1f, "°"),
    ];

    public void ApplySettings(IReadOnlyDictionary<string, float> values)
    {
        steps = new Steps(values.GetValueOrDefault(MoveId, steps.Move), values.GetValueOrDefault(RotateId, steps.Rotate));
    }

    public void Update()
    {
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.f7Key.wasPressedThisFrame) Toggle();
        // Another menu or a dialogue on top of the open editor keeps the edit keys for itself.
        if (keyboard != null && input.Active && !input.Obscured()) HandleKeys(keyboard);
        // Graphics.DrawMesh lasts one frame, so copies are drawn every frame, open or closed.
        edits.Draw();
    }

    private void Toggle()
    {
        if (input.Active) Edit(() => { input.Dispose(); return "Editor closed; edits kept."; });
        else if (input.Obscured()) Say("Scene editor can't open while a menu, dialogue or pause is on screen.");
        else Edit(() => { input.Open(); return "Click an object to select it."; });
    }

    private void HandleKeys(Keyboard keyboard)
    {
        var mouse = Mouse.current;
        if (mouse != null && mouse.leftButton.wasPressedThisFrame) Select(mouse.position.ReadValue());
        var camera = Camera.main;
        if (keyboard.pKey.wasPressedThisFrame && camera != null)
            Edit(() => "Created " + edits.Create(PrimitiveType.Cube, camera.transform.position + camera.transform.forward * 3).name);
        if (keyboard.cKey.wasPressedThisFrame) OnSelection(s => "Copied " + s.name + " to " + edits.Copy().name);
        var move = Vector3.zero;
        if (keyboard.rightArrowKey.wasPressedThisFrame) move += Vector3.right;
        if (keyboard.leftArrowKey.wasPressedThisFrame) move -= Vector3.right;
        if (keyboard.upArrowKey.wasPressedThisFrame) move += Vector3.forward;
        if (keyboard.downArrowKey.wasPressedThisFrame) move -= Vector3.forward;
        if (move != Vector3.zero) OnSelection(s => { edits.Move(s.transform.position + move * steps.Move); return "Moved " + s.name; });
        var turn = (keyboard.eKey.wasPressedThisFrame ? 1 : 0) - (keyboard.qKey.wasPressedThisFrame ? 1 : 0);
        if (turn != 0) OnSelection(s => { edits.Rotate(turn * steps.Rotate); return $"Rotated {s.name} by {turn * steps.Rotate:0.#}°"; });
        if (keyboard.deleteKey.wasPressedThisFrame) OnSelection(s => { edits.Delete(); return "Deleted " + s.name; });
        if (!keyboard.ctrlKey.isPressed) return;
        if (keyboard.zKey.wasPressedThisFrame)
            Edit(() => { var had = edits.History.Count; edits.History.Undo(); return had == 0 ? "Nothing to undo." : "Undone."; });
        if (keyboard.backspaceKey.wasPressedThisFrame) Edit(() => { edits.Reset(); return "All edits reset."; });
    }

    private void Select(Vector2 point)
    {
        var camera = Camera.main;
        if (camera == null || !Physics.Raycast(camera.ScreenPointToRay(point), out var hit))
        {
            edits.Selected = null;
            message = "Nothing under the pointer.";
            return;
        }
        // A hit on a part of a copy or created primitive selects the whole owned object.
        var target = edits.OwnedRoot(hit.collider.gameObject) ?? hit.collider.gameObject;
        edits.Selected = target;
        message = edits.Rejection(target) ?? "Selected " + target.name;
    }

    private void OnSelection(Func<GameObject, string> change)
    {
        var selected = edits.Selected;
        if (selected == null) message = "Nothing selected.";
        else Edit(() => change(selected));
    }

    private void Edit(Func<string> change)
    {
        // A rejected selection, the 256-edit cap, a failed restore or input cleanup reaches the user as the message.
        try { message = change(); }
        catch (Exception ex) { Say(ex.Message); }
    }

    private void Say(string text) { message = text; log(text); }

    public void OnGUI()
    {
        if (!input.Active) return;
        var selected = edits.Selected;
        var what = selected != null ? $"{selected.name} {selected.transform.position}" : "nothing selected";
        GUI.Label(new Rect(12, Screen.height - 36, Screen.width - 24, 24),
            $"Scene Editor | {what} | {edits.History.Count}/{EditHistory.Capacity} edits | {message}");
    }

    public void Dispose()
    {
        // Switched off or replaced by a new build: the scene is put back and the game gets its input again.
        try { edits.Reset(); }
        finally { input.Dispose(); }
    }

    private sealed record Steps(float Move, float Rotate);
}
