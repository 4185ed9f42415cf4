using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NivalisModdingToolkit;

/// <summary>The status file's wire format. External watchers read it, so its shape has a version and no Unity types.</summary>
internal static class HealthReport
{
    public const int ApiVersion = 1;

    /// <summary>
    /// Property names are serialized as written, so renaming one changes the key that watchers
    /// read. ToDictionary throws on a repeated Id, so module ids must be unique.
    /// </summary>
    public static string Json(
        string version,
        string? buildId,
        string activeScene,
        bool overlayOpen,
        IReadOnlyCollection<ModuleHealth> modules,
        IReadOnlyCollection<string> skipped) => JsonSerializer.Serialize(new
        {
            Status = "ok",
            ApiVersion = ApiVersion,
            Version = version,
            BuildId = buildId,
            ActiveScene = activeScene,
            InspectorOpen = overlayOpen,
            Modules = modules.ToDictionary(m => m.Id, m => m.On),
            ModuleBuilds = modules.ToDictionary(m => m.Id, m => m.BuildId),
            SkippedModules = skipped,
            ModuleProblems = modules.Where(m => m.Problem != null).ToDictionary(m => m.Id, m => m.Problem),
            ContractVersion = ToolkitModuleSettings.DefaultContractVersion,
        });
}

/// <summary>One module's externally visible state within the health report.</summary>
internal sealed record ModuleHealth(string Id, bool On, string? BuildId, string? Problem);
