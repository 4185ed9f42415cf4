/*
 * Hosts an NPC overlay and keeps its visibility and inactive-NPC flags across reloads: Initialize
 * rebuilds the overlay from a JSON state string, and CaptureState serializes the same two flags
 * back. Initialize must run before OverlayOpen, CaptureState, Update or OnGUI, because they
 * dereference the overlay with the null-forgiving operator.
 */
using System.Text.Json;

[assembly: NivalisModdingToolkit.ToolkitModule("inspector", "NPC Inspector",
    NivalisModdingToolkit.ToolkitModuleSettings.DefaultContractVersion, EnabledByDefault = true)]

namespace NivalisModdingToolkit;

public sealed class InspectorModule : IFeatureModule, IReloadableModule, IModuleOverlay
{
    private NpcOverlay? overlay;

    public void Configure(ModuleServices services) { }

    public void Initialize(Action<string> log, string? state)
    {
        // With no saved state, the overlay starts hidden and excludes inactive NPCs.
        var view = state is null ? new ViewState(false, false)
            : JsonSerializer.Deserialize<ViewState>(state)!;
        overlay = new NpcOverlay(log, view.Visible, view.IncludeInactive);
    }

    public bool OverlayOpen => overlay!.Visible;

    public string CaptureState() => JsonSerializer.Serialize(new ViewState(
        overlay!.Visible, overlay.IncludeInactive));

    public void Update() => overlay!.Update();

    public void OnGUI() => overlay!.OnGUI();

    public void Dispose() => overlay?.Dispose();

    private sealed record ViewState(bool Visible, bool IncludeInactive);
}
