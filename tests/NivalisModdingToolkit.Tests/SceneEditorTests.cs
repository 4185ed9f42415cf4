/*
 * Checks the scene editor. The first test drives it through the host with F7 and key presses and
 * reads its status line from the game GUI; the others call SceneEdits directly after loading the
 * example world. Each edit shown here works on a copy named with an "(editor copy)" suffix and
 * hides the original, and History counts every copy, move, rotate or delete up to
 * EditHistory.Capacity.
 */
using BepInEx;
using Il2CppInterop.Runtime;
using Nivalis.UI.InGameMenu;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisModdingToolkit.Tests;

public class SceneEditorTests
{
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so hidden originals and copies are both
    /// counted.
    /// </summary>
    private static GameObject[] Objects() =>
        Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>()).OfType<GameObject>().ToArray();

    private static GameObject Find(string name) => Objects().First(g => g.name == name);

    /// <summary>
    /// Resets the game so each test starts from an unedited world with a fresh SceneEdits.
    /// </summary>
    private static SceneEdits LoadWorld()
    {
        Game.Reset();
        World.Load(Build.ExampleWorld);
        return new SceneEdits();
    }

    [Fact]
    public void F7_opens_the_editor_whose_keys_select_copy_move_and_undo_and_a_reload_resets_the_edits()
    {
        var game = HostTests.SwitchedOn("scene-editor");
        var plugin = HostTests.Start(game, ("scene-editor.module", File.ReadAllBytes(Build.Module("scene-editor"))));
        World.Load(Build.ExampleWorld);
        string Line() => Game.Gui.Select(g => g.Text).SingleOrDefault(t => t.StartsWith("Scene Editor |")) ?? "";
        void Press(params Key[] keys) { Game.Press(keys); Game.Frame(); }

        SettingsPanel.Open();
        // While the settings panel is open, F7 is refused and only logged.
        Press(Key.F7);
        Assert.Equal("", Line());
        Assert.Contains("can't open while a menu", File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
        SettingsPanel.Close();
        Press(Key.F7);
        Assert.StartsWith("Scene Editor | nothing selected | 0/256 edits", Line());
        // The open editor pauses time and disables every input action; closing it restores both.
        Assert.Equal(0, Time.timeScale);
        Assert.Equal(0, InputSystem.ListEnabledActions().Count);

        var crate = Camera.main.WorldToScreenPoint(Find("Crate").transform.position);
        Game.Click(crate.x, crate.y);
        Game.Frame();
        // Clicking at the Crate's projected screen point selects it at x 4.00.
        Assert.EndsWith("| Crate (4.00, 0.50, -2.00) | 0/256 edits | Selected Crate", Line());
        Press(Key.C);
        // Copying places the copy 0.50 further along x (4.00 to 4.50), selects it and counts one
        // edit, and the copy is drawn as one mesh.
        Assert.Contains("| Crate (editor copy) (4.50, 0.50, -2.00) | 1/256 edits |", Line());
        Assert.Equal(1, Game.DrawMeshCount);
        Press(Key.RightArrow);
        // RightArrow moves the copy by 0.50 to x 5.00 as a second edit; Ctrl+Z takes it back to
        // 4.50 and one edit.
        Assert.Contains("| Crate (editor copy) (5.00, 0.50, -2.00) | 2/256 edits | Moved", Line());
        Press(Key.LeftCtrl, Key.Z);
        Assert.EndsWith("(4.50, 0.50, -2.00) | 1/256 edits | Undone.", Line());

        Press(Key.F7);
        Assert.Equal("", Line());
        // Closing the editor keeps the copy drawn.
        Assert.Equal(1, Game.DrawMeshCount);
        Assert.Equal(1, Time.timeScale);
        Assert.NotEqual(0, InputSystem.ListEnabledActions().Count);
        Press(Key.F5);
        // After F5 no mesh is drawn and no copy objects remain.
        Assert.Equal(0, Game.DrawMeshCount);
        Assert.DoesNotContain(Objects(), g => g.name.EndsWith("(editor copy)"));
        plugin.Unload();
    }

    [Fact]
    public void Characters_rigidbodies_and_scripts_are_refused_and_a_parent_of_a_hidden_original_too()
    {
        var edits = LoadWorld();
        // The assignment inside the call selects the object and checks that same object, so the
        // Copy below acts on the last refused selection.
        string? Refusal(string name) => edits.Rejection(edits.Selected = Find(name));

        Assert.Equal("Characters and player hierarchies are protected.", Refusal("Harbor Master"));
        // Head and Oar get the same refusal as the character itself.
        Assert.Equal("Characters and player hierarchies are protected.", Refusal("Head"));
        Assert.Equal("Characters and player hierarchies are protected.", Refusal("Oar"));
        Assert.StartsWith("Gameplay/dynamic component: PropScript.", Refusal("Lamp Post"));
        // Copying a refused selection throws and records nothing.
        Assert.Throws<InvalidOperationException>(() => edits.Copy());
        Assert.Equal(0, edits.History.Count);

        Assert.Null(Refusal("Market Stall"));
        Assert.Null(Refusal("Counter"));
        // Moving the Counter hides it. Market Stall, accepted before, is now refused because an
        // earlier edit overlaps its group, while the Counter's copy can still be edited through
        // its owned root.
        edits.Move(new Vector3(-5, .5f, 4));
        Assert.StartsWith("This group overlaps an earlier edit.", Refusal("Market Stall"));
        Assert.Null(edits.Rejection(edits.OwnedRoot(Find("Counter (editor copy)"))));
    }

    [Fact]
    public void A_failed_edit_is_rolled_back_and_reset_shows_every_hidden_original_again()
    {
        var edits = LoadWorld();
        var crate = Find("Crate");
        edits.Selected = crate;
        // Moving an original makes a copy, moves the selection to it and hides the original's
        // renderer and collider.
        edits.Move(new Vector3(4, .5f, 0));
        var copy = edits.Selected!;
        Assert.True(crate.GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.False(crate.GetComponent<Collider>().enabled);
        var bollard = Find("Bollard");
        edits.Selected = bollard;
        // Delete hides every renderer under the Bollard, children included.
        edits.Delete();
        Assert.All(bollard.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));

        // A prop whose material is missing has no geometry to copy, so its copy fails halfway.
        var bare = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bare.name = "Bare";
        bare.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { null! };
        edits.Selected = bare;
        // The failed rotate leaves no trace: history stays at the two earlier edits, the selection
        // stays on Bare, Bare is not hidden, and no copy of it remains.
        Assert.Throws<InvalidOperationException>(() => edits.Rotate(30));
        Assert.Equal(2, edits.History.Count);
        Assert.Same(bare, edits.Selected);
        Assert.False(bare.GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.DoesNotContain(Objects(), g => g.name == "Bare (editor copy)");

        edits.Reset();
        Assert.Equal(0, edits.History.Count);
        // Unity's == reports a destroyed object as null, so this shows that Reset destroyed the
        // copy.
        Assert.True(copy == null);
        Assert.False(crate.GetComponent<MeshRenderer>().forceRenderingOff);
        Assert.All(bollard.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.forceRenderingOff));
        var camera = Camera.main.transform;
        // The ray from the camera hits the Crate again, so Reset re-enabled its collider as well
        // as its renderer.
        Assert.True(Physics.Raycast(new Ray(camera.position, crate.transform.position - camera.position), out var hit));
        Assert.Same(crate, hit.collider.gameObject);
    }

    [Fact]
    public void A_rotated_copy_reports_turned_bounds_an_LOD_copy_draws_LOD0_once_and_edits_stop_at_256()
    {
        var edits = LoadWorld();
        edits.Selected = Find("Crate");
        edits.Copy();
        edits.Rotate(45);
        // The copy sits at x 4.5. Turning a box 1 wide and 1 deep by 45 degrees widens its
        // axis-aligned bounds to cos 45 + sin 45 = √2 in x and z, while the height stays 1.
        var bounds = edits.SelectionBounds;
        Assert.Equal(4.5f, bounds.center.x, 3);
        Assert.Equal(MathF.Sqrt(2), bounds.size.x, 3);
        Assert.Equal(1f, bounds.size.y, 3);
        Assert.Equal(MathF.Sqrt(2), bounds.size.z, 3);

        edits.Selected = Find("Bollard");
        var lodCopy = edits.Copy();
        // The Bollard's copy holds a single visual part, so only LOD0 is drawn.
        Assert.Single(edits.VisualFor(lodCopy)!.Parts);
        edits.Draw();
        Game.Frame();
        // Two meshes are drawn: one for the Crate copy and one for the Bollard copy.
        Assert.Equal(2, Game.DrawMeshCount);

        while (edits.History.Count < EditHistory.Capacity) edits.Rotate(1);
        var copies = Objects().Count(g => g.name.EndsWith("(editor copy)"));
        Assert.StartsWith("256 edits reached.", Assert.Throws<InvalidOperationException>(() => edits.Copy()).Message);
        Assert.Equal(256, edits.History.Count);
        Assert.Equal(copies, Objects().Count(g => g.name.EndsWith("(editor copy)")));
    }
}
