/*
 * Builds the local API server when the module initializes, with a route table that maps a method
 * and path to a capture or command handler. Update pumps the server once per frame on the main
 * thread, and Dispose shuts it down. Screenshots are taken on the main thread and read back on a
 * worker.
 */
using UnityEngine;

[assembly: NivalisModdingToolkit.ToolkitModule("local-api", "Local API",
    NivalisModdingToolkit.ToolkitModuleSettings.DefaultContractVersion, EnabledByDefault = true)]

namespace NivalisModdingToolkit;

/// <summary>Starts the API server when it initializes and stops it when disposed, so a reload or switching off frees the port.</summary>
public sealed class LocalApiModule : IFeatureModule, IReloadableModule
{
    private readonly ModQuestCatalog modQuests = new();
    private ApiServer? server;
    private readonly UiAutomation ui = new();
    private readonly DebugAutomation debug = new();

    public void Configure(ModuleServices services) { }

    public void Initialize(Action<string> log, string? state)
    {
        // Each handler receives the parsed query; for includeInactive only the exact text "true"
        // turns it on.
        server = new ApiServer(log)
            .Map("GET", "/dialogue", _ => DialogueSnapshot.Capture(log))
            .Map("GET", "/dialogues", query => DialogueCatalog.Capture(DialogueQuery.Parse(query), log))
            .Map("GET", "/items", _ => ItemSnapshot.Capture(log))
            .Map("GET", "/recipes", _ => RecipeSnapshot.Capture(log))
            .Map("GET", "/quests", _ => QuestSnapshot.Capture(log))
            .Map("GET", "/npcs", query => NpcReader.Capture(query["includeInactive"] == "true", log))
            .Map("GET", "/quest-candidates", _ => QuestCandidates.Capture(log))
            .Map("GET", "/ui", _ => ui.Capture())
            .Map("POST", "/ui", query => ui.Run(UiCommand.Parse(query)))
            .Map("GET", "/debug", _ => debug.Capture())
            .Map("POST", "/debug", query => debug.Run(DebugCommand.Parse(query)))
            .Map("GET", "/screenshot", _ => Screenshot())
            .Map("GET", "/mod-quests", _ => modQuests.Capture(log))
            .Map("POST", "/quest-command", ModQuestCatalog.Send);
    }

    /// <summary>Captured on the main thread at the end of the frame, then read off it.</summary>
    private static Task<byte[]> Screenshot()
    {
        // A fresh GUID in the name keeps screenshots taken at the same time from sharing one file.
        var path = Path.Combine(Path.GetTempPath(), $"nivalis-{Guid.NewGuid():N}.png");
        // Unity writes the file at the end of the frame, not during this call, so the read below
        // has to wait for it.
        ScreenCapture.CaptureScreenshot(path);
        return Task.Run(async () =>
        {
            try { return await ScreenshotFile.ReadWhenReady(path, CancellationToken.None); }
            finally { File.Delete(path); }
        });
    }

    public string? CaptureState() => null;

    public void Update() => server?.Pump();

    public void OnGUI() { }

    public void Dispose()
    {
        server?.Dispose();
        // Clearing the field makes a second Dispose, or a later Update, do nothing.
        server = null;
    }
}
