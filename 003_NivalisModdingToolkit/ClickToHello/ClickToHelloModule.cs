[assembly: NivalisModdingToolkit.ToolkitModule("click-to-hello", "Click-to-Hello",
    NivalisModdingToolkit.ToolkitModuleSettings.DefaultContractVersion)]

namespace NivalisModdingToolkit;

public sealed class ClickToHelloModule : IFeatureModule, IReloadableModule
{
    public void Configure(ModuleServices services) { }
    public void Initialize(Action<string> log, string? state) { }
    public string? CaptureState() => null;
    public void Update() { }
    public void OnGUI() { }
    public void Dispose() { }
}
