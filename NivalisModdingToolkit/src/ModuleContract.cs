using BepInEx;

namespace NivalisModdingToolkit;

/// <summary>Declares an assembly as a toolkit module. The host reads it from metadata without loading the module.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class ToolkitModuleAttribute(string id, string label, int contractVersion) : Attribute
{
    public string Id { get; } = id;
    public string Label { get; } = label;
    public int ContractVersion { get; } = contractVersion;
    public bool EnabledByDefault { get; set; }
    public int Order { get; set; }
}

public static class ToolkitModuleSettings
{
    public const int DefaultContractVersion = 1;
}

/// <summary>Called after every build is created, before it initializes.</summary>
public interface IFeatureModule
{
    void Configure(ModuleServices services);
}

/// <summary>One module instance; a hot reload hands the old instance's state to the new one.</summary>
public interface IReloadableModule : IDisposable
{
    void Initialize(Action<string> log, string? state);
    string? CaptureState();
    void Update();
    void OnGUI();
}

public interface IModuleOverlay
{
    bool OverlayOpen { get; }
}

/// <summary>Numeric settings edited in the Modules tab's Settings popup.</summary>
public interface IModuleSettings
{
    IReadOnlyList<NumberSetting> ReadSettings();
    void ApplySettings(IReadOnlyDictionary<string, float> values);
}

public sealed record NumberSetting(string Id, string Label, float Value, float Minimum, float Maximum, float Step, string Unit);

/// <summary>What the host hands each module build.</summary>
public sealed class ModuleServices
{
}

public static class ToolkitPaths
{
    /// <summary>The toolkit's data folder: switches, status file and module output.</summary>
    public static string Data => Path.Combine(Paths.ConfigPath, "NivalisModdingToolkit");
}
