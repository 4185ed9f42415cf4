/*
 * Shows a keyboard-driven IMGUI overlay that captures NPC snapshots through NpcReader, lists them
 * a page at a time, and saves each capture to npcs.json. Update handles the keys and runs
 * refreshes. OnGUI draws the rows array that Refresh replaces, using the same PageSize that Update
 * pages with. A refresh requested at construction runs on the first Update.
 */
using System.Text.Json;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisModdingToolkit;

internal sealed class NpcOverlay(Action<string> log, bool visible, bool includeInactive) : IDisposable
{
    private readonly Action<string> log = log;
    private static readonly string OutputPath = Path.Combine(ToolkitPaths.Data, "npcs.json");
    /// <summary>
    /// An overlay that starts visible defers its first capture to the first Update instead of
    /// capturing in the constructor.
    /// </summary>
    private bool refreshPending = visible;
    private NpcRow[] rows = [];
    private string status = "No snapshot yet";
    private bool visible = visible;
    private bool includeInactive = includeInactive;
    private int page;
    /// <summary>
    /// Counts the rows that fit below a 150-pixel header at 24 pixels each, never fewer than 1. For
    /// example, a height of 1080 gives 930 / 24 = 38.
    /// </summary>
    private int PageSize => Math.Max(1, (Screen.height - 150) / 24);
    public bool Visible => visible;
    public bool IncludeInactive => includeInactive;
    private GUIStyle? textStyle;

    public void Close()
    {
        visible = false;
        refreshPending = false;
        rows = [];
        textStyle = null;
    }

    public void Dispose() => Close();

    public void Update()
    {
        if (refreshPending)
        {
            refreshPending = false;
            Refresh();
        }

        var keyboard = Keyboard.current;
        if (keyboard is null) return;
        if (keyboard.f8Key.wasPressedThisFrame)
        {
            visible = !visible;
            if (visible) Refresh();
        }
        if (keyboard.f9Key.wasPressedThisFrame) Refresh();
        if (!visible) return;
        if (keyboard.f10Key.wasPressedThisFrame)
        {
            includeInactive = !includeInactive;
            Refresh();
        }

        // This is the zero-based last page. With 50 rows at 38 per page it is 49 / 38 = 1, and an
        // empty list gives 0.
        var lastPage = Math.Max(0, (rows.Length - 1) / PageSize);
        if (keyboard.pageDownKey.wasPressedThisFrame) page = Math.Min(page + 1, lastPage);
        if (keyboard.pageUpKey.wasPressedThisFrame) page = Math.Max(page - 1, 0);
        // A change in screen height changes PageSize, so the current page is clamped again every
        // frame.
        page = Math.Min(page, lastPage);
    }

    private void Refresh()
    {
        try
        {
            var snapshot = NpcReader.Capture(includeInactive, log);
            rows = snapshot.Npcs;
            page = 0;
            Directory.CreateDirectory(Path.GetDirectoryName(OutputPath)!);
            // The JSON goes to a .tmp file that is then moved over the target with overwrite
            // enabled, so npcs.json is replaced only once the full text has been written.
            File.WriteAllText(OutputPath + ".tmp", JsonSerializer.Serialize(
                snapshot,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(OutputPath + ".tmp", OutputPath, true);
            status = $"{rows.Length} NPCs | {snapshot.CapturedAt:HH:mm:ss} | skipped {snapshot.Skipped} | JSON saved";
            log(status + ": " + OutputPath);
        }
        catch (Exception exception)
        {
            status = "Refresh/export failed; see BepInEx/LogOutput.log. Previous snapshot may be stale.";
            log(exception.ToString());
        }
    }

    public void OnGUI()
    {
        if (!visible) return;
        // The style is created lazily inside OnGUI, where GUI.skin can be read. Close resets it so
        // it is rebuilt.
        textStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = false };
        var width = Math.Min(Screen.width - 24, 1200);
        GUI.Box(new Rect(12, 12, width, Math.Min(Screen.height - 24, 125 + PageSize * 24)), "");
        GUI.Label(new Rect(24, 20, width - 24, 24),
            $"NPC Inspector (hotload) [{typeof(NpcOverlay).Module.ModuleVersionId.ToString()[..8]}] " +
            "| F8 close | F9 refresh | PgUp/PgDn | F10 inactive", textStyle);
        GUI.Label(new Rect(24, 46, width - 24, 24), status, textStyle);
        GUI.Label(new Rect(24, 72, width - 24, 24),
            $"Snapshot | all loaded scenes | inactive: {includeInactive} | page {page + 1}/{Math.Max(1, (rows.Length + PageSize - 1) / PageSize)}",
            textStyle);
        var first = page * PageSize;
        for (var i = first; i < Math.Min(rows.Length, first + PageSize); i++)
        {
            var row = rows[i];
            var distance = row.DistanceFromCamera is { } value ? $"{value:0.0}m" : "?m";
            var line = $"{distance} | #{row.InstanceId} | {row.ObjectName} | {row.CharacterType} | {row.Scene}";
            if (!row.Active) line += " [inactive]";
            GUI.Label(new Rect(24, 104 + (i - first) * 24, width - 24, 24), line, textStyle);
        }
    }
}
