/*
 * Drives the in-game settings panel with simulated clicks and frames to check the Modules tab that
 * the toolkit adds: switching modules on and off, applying, resetting, and the settings popups for
 * each module. Controls are found by walking names down the panel hierarchy and clicked at their
 * centre, so each assertion sees what a player would see after that frame. The first two tests run
 * the real host with packaged modules and read its log, its status and the saved modules.json. The
 * third builds a ModulesMenu directly with stub callbacks to reach the bounds and failure paths.
 */
using BepInEx;
using Nivalis;
using Nivalis.UI.InGameMenu;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace NivalisModdingToolkit.Tests;

public class ModulesMenuTests
{
    /// <summary>
    /// Each name in the path is searched among all descendants of the previous match, inactive ones
    /// included. The match itself is excluded because GetComponentsInChildren also returns the
    /// root. The walk returns null as soon as one name is missing, so a found path also proves the
    /// nesting.
    /// </summary>
    private static GameObject? Find(params string[] path)
    {
        var at = SettingsPanel.Current.transform;
        foreach (var name in path)
        {
            at = at.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t != at && t.name == name);
            if (at == null) return null;
        }
        return at.gameObject;
    }

    // Clicks the middle of the object's screen rect, as a user would, and runs the frame that handles it.
    private static void Click(params string[] path)
    {
        // GetWorldCorners fills the corners clockwise from bottom-left, so corners 0 and 2 are
        // opposite and their midpoint is the centre.
        var corners = new Vector3[4];
        Find(path)!.transform.Cast<RectTransform>().GetWorldCorners(corners);
        Game.Click((corners[0].x + corners[2].x) / 2, (corners[0].y + corners[2].y) / 2);
        Game.Frame();
    }

    /// <summary>
    /// Rows and buttons are looked up only under ModulesSettings, so a control with the same name
    /// on another tab is not picked.
    /// </summary>
    private static Toggle Row(string label) => Find("ModulesSettings", label)!.GetComponent<Toggle>();
    private static Button ModuleButton(string name) => Find("ModulesSettings", name)!.GetComponent<Button>();
    /// <summary>
    /// Reads the whole BepInEx log, so a Contains check also passes on a line written earlier in
    /// the run.
    /// </summary>
    private static string Log() => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
    private static string Texts(string root) =>
        string.Join("|", Find(root)!.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));

    [Fact]
    public void The_modules_tab_switches_modules_applies_resets_and_keeps_the_choices()
    {
        var game = Build.TempFolder();
        // Both modules are built and passed as file name and bytes; the same array is reused for
        // the restart at the end, so the second host sees identical modules.
        var files = new[] { "inspector", "scene-editor" }.Select(id => (id + ".module", File.ReadAllBytes(Build.Module(id)))).ToArray();
        var plugin = HostTests.Start(game, files);
        World.Load(Build.ExampleWorld);
        Game.Frames(31);
        Assert.Contains("Modules settings tab installed: NPC Inspector, Scene Object Editor.", Log());

        SettingsPanel.Open();
        Game.Frame();
        Click("ModulesToggle");
        Assert.True(Find("ModulesSettings")!.GetComponent<UISubPanel>().IsVisible);
        Assert.False(Find("GameplaySettings")!.GetComponent<UISubPanel>().IsVisible);
        var inspector = Row("NPC Inspector");
        var editor = Row("Scene Object Editor");
        var apply = ModuleButton("ApplyButton");
        // By default the inspector is on and the scene editor is off, and Apply stays disabled
        // until a row differs from the applied state.
        Assert.True(inspector.isOn);
        Assert.False(editor.isOn);
        Assert.False(apply.interactable);

        Click("ModulesSettings", "Scene Object Editor");
        Assert.True(editor.isOn);
        Assert.True(apply.interactable);
        // Apply takes effect on the next frame: it saves the choice to modules.json, the host
        // reports the module on with a build loaded, and the button disables again.
        Click("ModulesSettings", "ApplyButton");
        Game.Frame();
        Assert.False(apply.interactable);
        Assert.Contains("\"scene-editor\":true", File.ReadAllText(Path.Combine(ToolkitPaths.Data, "modules.json")));
        Assert.True(HostTests.Status().GetProperty("Modules").GetProperty("scene-editor").GetBoolean());
        Assert.NotNull(HostTests.Status().GetProperty("ModuleBuilds").GetProperty("scene-editor").GetString());
        Assert.Contains("Module scene-editor switched on.", Log());

        // Switching a loaded module off clears its switch and also unloads it, so its build entry
        // turns null.
        Click("ModulesSettings", "NPC Inspector");
        Click("ModulesSettings", "ApplyButton");
        Game.Frame();
        Assert.False(HostTests.Status().GetProperty("Modules").GetProperty("inspector").GetBoolean());
        Assert.Null(HostTests.Status().GetProperty("ModuleBuilds").GetProperty("inspector").GetString());
        Assert.Contains("Module inspector switched off and unloaded.", Log());

        // Reset drops an unapplied edit; Restore Default puts back each module's default, still unapplied.
        Click("ModulesSettings", "NPC Inspector");
        Click("ModulesSettings", "ResetButton");
        Assert.False(inspector.isOn);
        Assert.False(apply.interactable);
        Click("ModulesSettings", "RestoreDefaultsButton");
        Assert.True(inspector.isOn);
        Assert.False(editor.isOn);
        Assert.True(apply.interactable);
        Assert.False(HostTests.Status().GetProperty("Modules").GetProperty("inspector").GetBoolean());

        // Leaving the tab and coming back discards the unapplied draft.
        Click("GameplayToggle");
        Click("ModulesToggle");
        // The rows now show the last applied state (inspector off, editor on), not the restored
        // defaults.
        Assert.False(inspector.isOn);
        Assert.True(editor.isOn);

        // Unloading the plugin removes the Modules tab and leaves the panel's two original toggles
        // and panels; restarting on the same game folder reads the saved switches back.
        plugin.Unload();
        Assert.Equal(2, SettingsPanel.Current.togglesGroup.toggles.Length);
        Assert.Equal(2, SettingsPanel.Current.togglesGroup.panels.Length);
        plugin = HostTests.Start(game, files);
        Assert.False(HostTests.Status().GetProperty("Modules").GetProperty("inspector").GetBoolean());
        Assert.True(HostTests.Status().GetProperty("Modules").GetProperty("scene-editor").GetBoolean());
        plugin.Unload();
    }

    [Fact]
    public void The_settings_popup_applies_a_step_that_the_scene_editor_then_moves_by()
    {
        // The game folder starts with the scene editor switched on, which the F7 presses later
        // need.
        var game = HostTests.SwitchedOn("scene-editor");
        var plugin = HostTests.Start(game, ("scene-editor.module", File.ReadAllBytes(Build.Module("scene-editor"))));
        World.Load(Build.ExampleWorld);
        Game.Frames(31);
        SettingsPanel.Open();
        Game.Frame();
        Click("ModulesToggle");
        Click("ModulesSettings", "Scene Object Editor Settings");
        Click("Move step increase");
        // A successful Apply closes the popup.
        Click("Module settings Apply");
        Assert.Null(Find("Module settings popup"));
        SettingsPanel.Close();

        Game.Press(Key.F7);
        Game.Frame();
        Game.Click(1410, 419); // the Crate
        Game.Frame();
        Game.Press(Key.RightArrow);
        Game.Frame();
        // The Crate sits at x 4.00, so the copy's x of 4.60 shows that the move used the step
        // applied through the popup.
        Assert.Contains(Game.Gui, g => g.Text.Contains("| Crate (editor copy) (4.60, 0.50, -2.00) |"));
        plugin.Unload();
    }

    /// <summary>
    /// Reports one number setting and throws on apply, so saving from the popup takes its failure
    /// path.
    /// </summary>
    private sealed class Failing : IModuleSettings
    {
        public IReadOnlyList<NumberSetting> ReadSettings() => [new("move", "Move step", 1, 0, 2, .75f, "m")];
        public void ApplySettings(IReadOnlyDictionary<string, float> values) => throw new IOException("disk full");
    }

    [Fact]
    public void The_settings_popup_keeps_steps_within_bounds_and_stays_open_when_saving_fails()
    {
        Game.Reset();
        Paths.SetGameRoot(Build.TempFolder());
        World.Load(Build.ExampleWorld);
        var logged = new List<string>();
        var failing = new Failing();
        ModuleInfo Module(string id, string label) => new("/mods/" + id + ".module", new(id, label, 1, false));
        // The settings lookup returns the failing stub for the scene editor and null for any other
        // id, which leaves the inspector's Settings button disabled.
        var menu = new ModulesMenu([Module("scene-editor", "Scene Object Editor"), Module("inspector", "NPC Inspector")],
            () => new ModuleSwitches(), _ => { }, logged.Add, id => id == "scene-editor" ? failing : null!);
        menu.Update();
        SettingsPanel.Open();
        Game.Frame();
        Click("ModulesToggle");
        Assert.False(ModuleButton("NPC Inspector Settings").interactable);

        Click("ModulesSettings", "Scene Object Editor Settings");
        // While the popup is open, the module's row cannot be toggled.
        Assert.False(Row("Scene Object Editor").IsInteractable());
        // Two increases from the starting value 1 stop at the upper bound 2 and disable the
        // increase button; three decreases then stop at the lower bound 0 and disable the decrease
        // button.
        Click("Move step increase");
        Click("Move step increase");
        Assert.Contains("Move step|2 m|", Texts("Scene Object Editor settings"));
        Assert.False(Find("Move step increase")!.GetComponent<Button>().interactable);
        Click("Move step decrease");
        Click("Move step decrease");
        Click("Move step decrease");
        Assert.Contains("Move step|0 m|", Texts("Scene Object Editor settings"));
        Assert.False(Find("Move step decrease")!.GetComponent<Button>().interactable);
        // The IOException from ApplySettings keeps the popup open with a message, and the logged
        // line carries the module label and the exception text.
        Click("Module settings Apply");
        Assert.Contains("Could not save settings. See log.", Texts("Module settings popup"));
        Assert.Contains(logged, line => line.StartsWith("Scene Object Editor settings were not applied") && line.Contains("disk full"));
        // Cancel closes the popup and makes the row toggleable again.
        Click("Module settings Cancel");
        Assert.Null(Find("Module settings popup"));
        Assert.True(Row("Scene Object Editor").IsInteractable());
        menu.Dispose();
    }
}
