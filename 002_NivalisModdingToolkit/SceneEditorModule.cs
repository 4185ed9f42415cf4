[assembly: NivalisModdingToolkit.ToolkitModule("scene-editor", "Scene Object Editor",
    NivalisModdingToolkit.ToolkitModuleSettings.DefaultContractVersion)]

namespace NivalisModdingToolkit;

public sealed class SceneEditorModule : IFeatureModule, IReloadableModule
{
    public void Configure(ModuleServices services) { }
    public void Initialize(Action<string> log, string? state) { }
    public string? CaptureState() => null;
    public void Update() { }
    public void OnGUI() { }
    public void Dispose() { }
}
