/*
 * Tests the inspector module through its keys and its reader. F8 shows the active characters
 * sorted by distance, F10 adds the inactive ones, and a second F8 closes the list. F9 then exports
 * every character to npcs.json. The reader also leaves out characters that sit on prefab assets.
 */
using System.Text.Json;
using Nivalis;
using StandIn;
using UnityEngine.InputSystem;

namespace NivalisModdingToolkit.Tests;

public class InspectorTests
{
    [Fact]
    public void F8_shows_the_characters_nearest_first_F10_adds_inactive_ones_and_F9_exports_them()
    {
        var plugin = HostTests.Start(Build.TempFolder(), ("inspector.module", File.ReadAllBytes(Build.Module("inspector"))));
        World.Load(Build.ExampleWorld);
        Game.Press(Key.F8);
        Game.Frames(2);

        var rows = Game.Gui.Select(g => g.Text).Where(t => t.Contains(" | #")).ToArray();
        Assert.Equal(5, rows.Length);
        // Each row starts with the distance followed by "m", so the text up to the first "m"
        // parses as that distance.
        var distances = rows.Select(r => float.Parse(r[..r.IndexOf('m')])).ToArray();
        Assert.Equal(distances.Order(), distances);

        Game.Press(Key.F10);
        Game.Frames(2);
        // The example world has 5 active and 2 inactive characters, which is why the export below
        // counts 7.
        Assert.Equal(2, Game.Gui.Count(g => g.Text.EndsWith(" [inactive]")));

        Game.Press(Key.F8);
        Game.Frames(1);
        Game.Press(Key.F9);
        Game.Frames(2);
        Assert.DoesNotContain(Game.Gui, g => g.Text.Contains(" | #"));
        var export = JsonDocument.Parse(File.ReadAllText(Path.Combine(ToolkitPaths.Data, "npcs.json"))).RootElement;
        Assert.Equal(7, export.GetProperty("Count").GetInt32());
        Assert.True(export.GetProperty("IncludeInactive").GetBoolean());
        plugin.Unload();
    }

    [Fact]
    public void The_reader_leaves_out_prefab_assets()
    {
        Game.Reset();
        World.Load(Build.ExampleWorld);
        Scenes.NewAsset("Villager prefab").AddComponent<Character>();

        Assert.DoesNotContain(NpcReader.Capture(true, _ => { }).Npcs, row => row.ObjectName == "Villager prefab");
    }
}
