/*
 * Tests the /debug route. GET captures a snapshot with an id, targets and state, and each POST
 * command names the snapshot it was based on. Commands teleport the player and start, choose or
 * advance a dialogue. Any of them is refused with 409 or 404 when that snapshot is no longer the
 * latest or the scene or dialogue step has moved on. It is also refused when it names a target or
 * choice the capture did not show. Each test gets its own ApiGame, which Dispose unloads.
 */
using System.Text.Json;
using StandIn;
using UnityEngine.SceneManagement;

namespace NivalisModdingToolkit.Tests;

public class DebugAutomationTests : IDisposable
{
    private readonly ApiGame api = new();

    public void Dispose() => api.Dispose();

    private (int Status, JsonElement Json) Send(string method, string path) => api.Json(method, path);

    private JsonElement Capture() => Send("GET", "/debug").Json;

    /// <summary>
    /// With no snapshot given, a fresh capture is taken just before the command. The answer is read
    /// from Done on 200 and from Error otherwise.
    /// </summary>
    private (int Status, string Answer) Post(string query, string? snapshot = null)
    {
        var (status, json) = Send("POST", $"/debug?snapshot={snapshot ?? Capture().GetProperty("SnapshotId").GetString()}&{query}");
        return (status, json.GetProperty(status == 200 ? "Done" : "Error").GetString()!);
    }

    /// <summary>
    /// Looks up the CharacterId of the single dialogue target with that name in a fresh capture.
    /// </summary>
    private int Target(string name) => Capture().GetProperty("DialogueTargets").EnumerateArray()
        .Single(t => t.GetProperty("Name").GetString() == name).GetProperty("CharacterId").GetInt32();

    private JsonElement Dialogue() => Send("GET", "/dialogue").Json.GetProperty("PlayerDialogue");

    [Fact]
    public void Debug_route_teleports_and_walks_a_dialogue_of_the_world_to_its_end()
    {
        var capture = Capture();
        Assert.Equal(["Harbor Master", "Baker", "Fishmonger"], capture.GetProperty("DialogueTargets").EnumerateArray().Select(t => t.GetProperty("Name").GetString()));
        Assert.Equal(200, Post("action=teleport&x=1.5&y=0&z=-2").Status);
        var position = Capture().GetProperty("PlayerPosition");
        Assert.Equal((1.5, -2.0), (position.GetProperty("X").GetDouble(), position.GetProperty("Z").GetDouble()));

        Assert.Equal((200, "Started the dialogue of Baker."), Post($"action=start-dialogue&characterId={Target("Baker")}"));
        var current = Dialogue().GetProperty("Current");
        Assert.Equal(("Baker", "Morning! The ovens are still warm. What can I get you?"), (current.GetProperty("SpeakerName").GetString(), current.GetProperty("Text").GetString()));
        Assert.Equal(["A loaf, please.", "How is the flour coming?", "Nothing today, thanks."],
            current.GetProperty("Choices").EnumerateArray().Select(c => c.GetProperty("DisplayedText").GetString()));
        // While the baker is talking, it is no longer offered as a dialogue target.
        Assert.DoesNotContain(Capture().GetProperty("DialogueTargets").EnumerateArray(), t => t.GetProperty("Name").GetString() == "Baker");

        Assert.Equal((200, "Chose 0 (A loaf, please.)."), Post("action=choose-dialogue&choice=0"));
        Assert.Equal("Here you go, fresh from the oven.", Dialogue().GetProperty("Current").GetProperty("Text").GetString());
        // The final line has no choices, so a plain advance closes the dialogue.
        Assert.Equal((200, "Advanced the dialogue; the dialogue ended."), Post("action=advance-dialogue"));
        Assert.False(Dialogue().GetProperty("IsOpen").GetBoolean());
        Assert.False(Capture().GetProperty("DialogueOpen").GetBoolean());
    }

    [Fact]
    public void Debug_commands_refuse_stale_snapshots_a_changed_scene_or_step_and_targets_or_choices_not_shown()
    {
        const string Moved = "The dialogue is no longer open at the captured step; call GET /debug again.";
        var stale = Capture().GetProperty("SnapshotId").GetString();
        // This Post takes a new capture first, so the one kept in stale is no longer the latest.
        Assert.Equal(200, Post("action=teleport&x=0&y=0&z=0").Status);
        Assert.Equal((409, "SnapshotId is not the latest capture; call GET /debug again."), Post("action=teleport&x=0&y=0&z=0", stale));
        // -1 is not among the captured targets' character ids, so the command is answered with
        // 404.
        Assert.Equal(404, Post("action=start-dialogue&characterId=-1").Status);

        var harbor = Target("Harbor Master");
        var beforeStart = Capture().GetProperty("SnapshotId").GetString();
        // The baker's dialogue starts outside the API after the capture. Commands based on that
        // capture are then refused, both start-dialogue and advance.
        Nivalis.Character.instances.Single(c => c.name == "Baker").DialogueInteraction.StartDialogue(); // the player talks meanwhile
        Assert.Equal(409, Post($"action=start-dialogue&characterId={harbor}", beforeStart).Status);
        Assert.Equal((409, Moved), Post("action=advance-dialogue", beforeStart));

        var atGreeting = Capture().GetProperty("SnapshotId").GetString();
        // The greeting step shows 3 choices, so advancing is refused and only indices 0 to 2 are
        // accepted; 3 gets a 404.
        Assert.Equal((409, "The step waits for a choice; use choose-dialogue."), Post("action=advance-dialogue", atGreeting));
        Assert.Equal((404, "Choice 3 is not one of the 3 shown choices."), Post("action=choose-dialogue&choice=3", atGreeting));
        Assert.Equal(200, Post("action=choose-dialogue&choice=0", atGreeting).Status);
        // After choice 0 the step has changed, so the same snapshot cannot be used for a second
        // choice.
        Assert.Equal((409, Moved), Post("action=choose-dialogue&choice=0", atGreeting));

        var inHarbor = Capture().GetProperty("SnapshotId").GetString();
        // A scene change alone is enough for a refusal, and the refused command leaves the
        // dialogue open.
        SceneManager.SetActiveScene(Scenes.Create("Cellar"));
        Assert.Equal((409, "The active scene changed since the capture; call GET /debug again."), Post("action=advance-dialogue", inHarbor));
        Assert.True(Dialogue().GetProperty("IsOpen").GetBoolean());
    }
}
