/*
 * Provides helpers for the other tests and checks how the plug-in admits modules and reloads
 * changed builds. Start resets the game, writes module files into the toolkit folder and loads the
 * plug-in. SwitchedOn prepares a folder with a module turned on, Patched makes a rebuilt module,
 * and Status and Log read what the plug-in wrote. The assembly-wide attribute runs tests one at a
 * time, since they share game state, folders, an environment variable and ports.
 */
using System.Text;
using System.Text.Json;
using BepInEx;
using StandIn;
using UnityEngine.InputSystem;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NivalisModdingToolkit.Tests;

public class HostTests
{
    /// <summary>Another build of a module: one declaration string swapped for one of the same length.</summary>
    internal static byte[] Patched(string id, string from, string to)
    {
        var bytes = File.ReadAllBytes(Build.Module(id));
        // The pattern is one length byte followed by the UTF-8 bytes. For example, "inspector"
        // gives 9 followed by its 9 bytes.
        var pattern = new[] { (byte)from.Length }.Concat(Encoding.UTF8.GetBytes(from)).ToArray();
        var at = bytes.AsSpan().IndexOf(pattern);
        Assert.True(at >= 0);
        // Only the bytes after the length byte are overwritten, so the replacement must have the
        // same length to keep the prefix and the file valid.
        Encoding.UTF8.GetBytes(to).CopyTo(bytes, at + 1);
        return bytes;
    }

    internal static ToolkitPlugin Start(string game, params (string File, byte[] Bytes)[] files)
    {
        // The game is reset and the root set before the files are written, so the plug-in sees
        // only this test's folder and modules.
        Game.Reset();
        Paths.SetGameRoot(game);
        var folder = Path.Combine(Paths.PluginPath, "NivalisModdingToolkit");
        Directory.CreateDirectory(folder);
        foreach (var (file, bytes) in files) File.WriteAllBytes(Path.Combine(folder, file), bytes);
        var plugin = new ToolkitPlugin();
        plugin.Load();
        Game.Frame();
        return plugin;
    }

    /// <summary>A fresh game folder whose modules.json switches the module on.</summary>
    internal static string SwitchedOn(string id)
    {
        var game = Build.TempFolder();
        Paths.SetGameRoot(game);
        Directory.CreateDirectory(ToolkitPaths.Data);
        // The raw string writes a JSON object such as {"click-to-hello": true}.
        File.WriteAllText(Path.Combine(ToolkitPaths.Data, "modules.json"), $$"""{"{{id}}": true}""");
        return game;
    }

    internal static JsonElement Status() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(ToolkitPaths.Data, "status.json"))).RootElement;

    private static string Log() => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

    private static void Frames(int count)
    {
        for (var i = 0; i < count; i++) Game.Frame();
    }

    [Fact]
    public void The_plugin_admits_the_built_modules_skips_bad_ones_and_writes_its_status()
    {
        var inspector = File.ReadAllBytes(Build.Module("inspector"));
        var plugin = Start(Build.TempFolder(), ("inspector.module", inspector), ("scene-editor.module", File.ReadAllBytes(Build.Module("scene-editor"))),
            ("spare.module", inspector));

        var status = Status();
        // inspector is on and has a build value. scene-editor is present but off and has no build.
        // spare.module declares the same id as inspector, so it is skipped, and the skip is also
        // logged.
        Assert.True(status.GetProperty("Modules").GetProperty("inspector").GetBoolean());
        Assert.False(status.GetProperty("Modules").GetProperty("scene-editor").GetBoolean());
        Assert.Equal(JsonValueKind.String, status.GetProperty("ModuleBuilds").GetProperty("inspector").ValueKind);
        Assert.Equal(JsonValueKind.Null, status.GetProperty("ModuleBuilds").GetProperty("scene-editor").ValueKind);
        Assert.StartsWith("spare.module: duplicate id 'inspector'", status.GetProperty("SkippedModules")[0].GetString());
        Assert.Contains("Module skipped: spare.module", Log());
        plugin.Unload();
    }

    [Fact]
    public void A_changed_build_is_reloaded_with_its_state_and_a_foreign_one_is_refused()
    {
        var plugin = Start(Build.TempFolder(), ("inspector.module", File.ReadAllBytes(Build.Module("inspector"))));
        var file = Path.Combine(Paths.PluginPath, "NivalisModdingToolkit", "inspector.module");
        var first = Status().GetProperty("ModuleBuilds").GetProperty("inspector").GetString();
        Game.Press(Key.F8);
        Frames(2);
        // F8 opened the inspector; that state is checked again after the reload.
        Assert.True(Status().GetProperty("InspectorOpen").GetBoolean());

        // Only the label changes, so after 31 frames the module is reloaded with a new build value
        // and the inspector is still open.
        File.WriteAllBytes(file, Patched("inspector", "NPC Inspector", "NPC Inspectre"));
        Frames(31);
        var second = Status().GetProperty("ModuleBuilds").GetProperty("inspector").GetString();
        Assert.NotEqual(first, second);
        Assert.True(Status().GetProperty("InspectorOpen").GetBoolean());

        // Changing the declared id is refused: the build stays the second one and the problem is
        // reported under the original id.
        File.WriteAllBytes(file, Patched("inspector", "inspector", "inspectre"));
        Frames(31);
        Assert.Equal(second, Status().GetProperty("ModuleBuilds").GetProperty("inspector").GetString());
        Assert.Contains("declares id 'inspectre' instead of 'inspector'",
            Status().GetProperty("ModuleProblems").GetProperty("inspector").GetString());

        // Writing back the label-only build again gives the same bytes as the second build. F5
        // then forces one more load, adding exactly one "Loaded build" to the log, and the build
        // value stays equal to the second.
        File.WriteAllBytes(file, Patched("inspector", "NPC Inspector", "NPC Inspectre"));
        Frames(31);
        var loads = Log().Split("Loaded build").Length;
        Game.Press(Key.F5);
        Frames(1);
        Assert.Equal(loads + 1, Log().Split("Loaded build").Length);
        Assert.Equal(second, Status().GetProperty("ModuleBuilds").GetProperty("inspector").GetString());
        plugin.Unload();
    }
}
