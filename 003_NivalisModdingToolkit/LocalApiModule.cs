[assembly: NivalisModdingToolkit.ToolkitModule("local-api", "Local API",
    NivalisModdingToolkit.ToolkitModuleSettings.DefaultContractVersion, EnabledByDefault = true)]

namespace NivalisModdingToolkit;

public sealed class LocalApiModule : IFeatureModule, IReloadableModule
{
    public void Configure(ModuleServices services) { }
    public void Initialize(Action<string> log, string? state) { }
    public string? CaptureState() => null;
    public void Update() { }
    public void OnGUI() { }
    public void Dispose() { }
}
