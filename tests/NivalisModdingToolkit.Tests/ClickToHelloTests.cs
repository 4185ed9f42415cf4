/*
 * Tests the click-to-hello quest module end to end and piece by piece. A full run deploys a
 * two-step quest, starts it through the local API's talk command, pages the dialogue, reloads a
 * changed build mid-quest and completes the quest by clicking the next NPC's marker. Separate
 * tests cover QuestSession's progress, epochs and stale conversations, and QuestConversationRunner
 * against a recording presenter. They also cover QuestNpcResolver's pinning and radius rules,
 * guide selection, the deployed file name check, and the shared runtime channel's age and
 * pending-command rules.
 */
extern alias ClickToHello;
using System.Collections.Specialized;
using System.Text.Json;
using BepInEx;
using Nivalis;
using Nivalis.Dialogue;
using StandIn;
using UnityEngine;
using C = ClickToHello::NivalisModdingToolkit;

namespace NivalisModdingToolkit.Tests;

public class ClickToHelloTests
{
    /// <summary>
    /// The baker is found by a person id and the villager by a selector: prefab, scene, and a point
    /// with a 5-unit radius. greet goes to hello, and hello completes the quest.
    /// </summary>
    private const string Spec = """
    { "schema": 1, "id": "harbor-hello", "title": "Harbor hello", "phase": 1, "capabilities": ["dialogue-menu"],
      "npcs": {
        "baker": { "role": "Baker", "identity": { "kind": "person", "personGuid": "8c41d0b2-7e9f-4a63-85b1-e2c7d9a04f56" } },
        "villager": { "role": "Villager on the quay", "identity": { "kind": "selector", "prefab": "Villager", "scene": "Harbor", "near": { "x": 1, "y": 0, "z": 20 }, "radius": 5 } } },
      "steps": [
        { "id": "greet", "npc": "baker", "lines": ["Morning!", "Go and say hello."], "replies": ["On my way"], "next": "hello" },
        { "id": "hello", "npc": "villager", "lines": ["Oh, hello!"], "completes": true } ] }
    """;

    /// <summary>
    /// Runs frames until the dialogue UI reports its text fully shown, at most 60, then one more.
    /// This way the following Advance or Choose acts on a finished page.
    /// </summary>
    private static void Rendered()
    {
        for (var i = 0; i < 60 && !DialogueUI._instance.TextFullyShown; i++) Game.Frame();
        Game.Frame();
    }

    [Fact]
    public void A_talk_command_plays_the_step_a_reply_advances_it_and_a_click_on_the_next_npc_completes_the_quest()
    {
        // Writes a fresh game folder whose modules.json turns click-to-hello on; the ApiGame below
        // then starts the plug-in in that folder.
        var game = HostTests.SwitchedOn("click-to-hello");
        Directory.CreateDirectory(Path.Combine(ToolkitPaths.Data, "quests"));
        // The file is named after the spec id; Guide_deployment_and_channel_rules shows that any
        // other name is rejected.
        File.WriteAllText(Path.Combine(ToolkitPaths.Data, "quests", "harbor-hello.json"), Spec);
        using var api = new ApiGame(game, "click-to-hello");
        JsonElement ModQuests() => api.Json("GET", "/mod-quests").Json;
        JsonElement Runtime() => ModQuests().GetProperty("Runtime");
        Assert.True(ModQuests().GetProperty("Quests")[0].GetProperty("Playable").GetBoolean());

        // The talk command answers with a Nonce. The runtime's LastCommand must echo that same
        // nonce with "started", which ties the result to this request.
        var (status, queued) = api.Json("POST", "/quest-command?action=talk&quest=harbor-hello&role=baker");
        Assert.Equal(200, status);
        var command = Runtime().GetProperty("LastCommand");
        Assert.Equal((queued.GetProperty("Nonce").GetString(), "started"),
            (command.GetProperty("Nonce").GetString(), command.GetProperty("Result").GetString()));
        Assert.Equal("Morning!", DialogueUI._instance.contentText.text);
        Rendered();
        DialogueUI._instance.Advance();
        Game.Frame();
        Assert.Equal("Go and say hello.", DialogueUI._instance.contentText.text);
        Rendered();
        // Choosing the only reply, "On my way", on the last line of greet finishes the step.
        DialogueUI._instance.Choose(0);
        Game.Frame();
        Assert.Equal("step-done", Runtime().GetProperty("LastEvent").GetString());
        // The marker for the next step's role, villager, is read only after one more frame.
        Game.Frame();
        var marker = Runtime().GetProperty("Marker")[0];
        Assert.Equal("villager", marker.GetProperty("Role").GetString());

        // A build with a same-length label swap replaces the module file while the game runs.
        // After 31 frames the quest is still at hello, so its progress survived the reload.
        File.WriteAllBytes(Path.Combine(Paths.PluginPath, "NivalisModdingToolkit", "click-to-hello.module"),
            HostTests.Patched("click-to-hello", "Click-to-Hello", "Click-to-Hallo"));
        Game.Frames(31);
        Assert.Equal("hello", ModQuests().GetProperty("Quests")[0].GetProperty("Runtime").GetProperty("Step").GetString());

        // Clicking at the marker's ScreenX and at its ScreenY minus 40 reaches the villager and
        // opens the hello step.
        Game.Click(marker.GetProperty("ScreenX").GetSingle(), marker.GetProperty("ScreenY").GetSingle() - 40);
        Game.Frame();
        Assert.Equal("Oh, hello!", DialogueUI._instance.contentText.text);
        Rendered();
        DialogueUI._instance.Choose(0);
        Game.Frame();
        Assert.Equal("completed", Runtime().GetProperty("LastEvent").GetString());
        Assert.False(DialogueUI._instance._isOpen);
    }

    /// <summary>
    /// Parse hands out the JSON document as a second out value. Also disposes that document and
    /// returns the spec, and the error output is dropped.
    /// </summary>
    private static C.QuestSpec Parsed(string json) => C.QuestSpec.Parse(json, out _, out var document)!.Also(document);

    [Fact]
    public void The_session_speaks_the_current_step_reminds_the_previous_npc_and_refuses_stale_conversations()
    {
        var session = new C.QuestSession();
        var spec = Parsed(Spec);
        session.SetSpecs([spec]);
        // Two role matches of the one quest, used below as the NPCs the player is talking to.
        C.QuestRoleMatch baker = new("harbor-hello", "baker"), villager = new("harbor-hello", "villager");

        // Before any epoch is set, Begin answers no-gameplay. Setting the first epoch returns
        // false. Then the villager alone has nothing to say, because the current step belongs to
        // the baker.
        Assert.Equal("no-gameplay", session.Begin([baker]).Kind);
        Assert.False(session.SetEpoch("player-1"));
        Assert.Equal("nothing-to-say", session.Begin([villager]).Kind);
        // Given both matches, Begin picks the role the current step needs, so greet starts with
        // the baker.
        var greet = session.Begin([villager, baker]);
        Assert.Equal(("step", "greet"), (greet.Kind, greet.StepId));
        Assert.Equal("step-done", session.Finish(greet));
        // Finishing the same conversation twice counts only once; the second call is stale.
        Assert.Equal("stale", session.Finish(greet));
        // Once greet is done, the baker repeats only its last line as a reminder, and finishing
        // that reminder does not advance the quest.
        var reminder = session.Begin([baker]);
        Assert.Equal(("reminder", "Go and say hello."), (reminder.Kind, reminder.Lines.Single()));
        Assert.Equal("reminder", session.Finish(reminder));

        var hello = session.Begin([villager]);
        // A reset of the quest makes a conversation that was begun earlier stale.
        session.Reset("harbor-hello");
        Assert.Equal("stale", session.Finish(hello));

        // After the reset the baker's greet plays again and moves the quest to hello. That is the
        // state Serialize and Restore carry over.
        session.Finish(session.Begin([baker]));
        var saved = C.QuestSession.Restore(session.Serialize());
        saved.SetSpecs([spec]);
        Assert.Equal("hello", saved.CurrentStep("harbor-hello")!.Id);
        // Dropping the spec and adding it again brings the restored session back to greet, so
        // progress does not outlive its spec.
        saved.SetSpecs([]);
        saved.SetSpecs([spec]);
        Assert.Equal("greet", saved.CurrentStep("harbor-hello")!.Id);
        // Switching to a different epoch returns true and restarts the quest at greet.
        Assert.True(session.SetEpoch("player-2"));
        Assert.Equal("greet", session.CurrentStep("harbor-hello")!.Id);
    }

    /// <summary>
    /// A presenter that records each page as its text, a bar and its comma-joined choices. Poll
    /// hands out the queued input once and then clears it, and Close only counts calls.
    /// </summary>
    private sealed class Menu : C.IDialoguePresenter
    {
        public C.DialogueInput Next;
        public bool Rendered { get; set; }
        public List<string> Shown = [];
        public int Closed;
        public string? Unavailable() => null;
        public bool Show(object speaker, C.DialoguePage page) { Shown.Add(page.Text + "|" + string.Join(",", page.Choices)); return true; }
        public C.DialogueInput Poll() { var input = Next; Next = default; return input; }
        public void Close() => Closed++;
    }

    [Fact]
    public void The_runner_pages_through_the_lines_and_stops_on_a_closed_or_unrendered_menu()
    {
        var menu = new Menu();
        // The callback supplies the runner's result when a conversation finishes; here it is
        // "finished s".
        var runner = new C.QuestConversationRunner(menu, conversation => "finished " + conversation.StepId);
        var talk = new C.QuestConversation("step", "q", "s", "r", ["One", "Two"], ["Yes"], true, 0);

        // Start returns null when the conversation opens, and "conversation-open" while one is
        // already running.
        Assert.Null(runner.Start(talk, "npc"));
        Assert.Equal("conversation-open", runner.Start(talk, "npc"));
        menu.Rendered = true;
        menu.Next = new(C.DialogueSignal.Reply);
        // With the menu rendered, a plain reply on line One moves to the next page and reports
        // "line".
        Assert.Equal("line", runner.Update());
        menu.Next = new(C.DialogueSignal.Reply, 0);
        Assert.Equal("finished s", runner.Update());
        // Replies appear only with the last line, so "One" shows no choices and "Two" shows "Yes".
        Assert.Equal(["One|", "Two|Yes"], menu.Shown);
        Assert.False(runner.Open);

        runner.Start(talk, "npc");
        menu.Next = new(C.DialogueSignal.Closed);
        // A closed menu interrupts the conversation. A reply while the menu reports itself
        // unrendered ends it as "unrendered".
        Assert.Equal("interrupted", runner.Update());
        runner.Start(talk, "npc");
        menu.Rendered = false;
        menu.Next = new(C.DialogueSignal.Reply);
        Assert.Equal("unrendered", runner.Update());
        Assert.Equal(2, menu.Closed);
        // A None conversation is not shown and returns its own kind, here "empty".
        Assert.Equal("empty", runner.Start(C.QuestConversation.None("empty"), "npc"));
    }

    /// <summary>
    /// Every fact is placed in scene Harbor at y = 0 and z = 0, so only x sets an NPC's distance
    /// from a selector centred at the origin.
    /// </summary>
    private static NpcFacts Npc(int id, string? person, float x = 0, string name = "Villager (Clone)", bool vendor = false) =>
        new(id, name, "Harbor", x, 0, 0, person, null, null, true, true, false, vendor, false, true);

    [Fact]
    public void The_resolver_keeps_its_pin_refuses_an_ambiguous_person_and_bounds_a_selector_by_radius()
    {
        var resolver = new QuestNpcResolver();
        var person = new NpcIdentitySpec("person", "AB-12", null, null, null, 0);
        var selector = new NpcIdentitySpec("selector", null, "villager", "Harbor", new Point(0, 0, 0), 5);

        // Person ids match without regard to case or the hyphen, since "AB-12" matches both "ab12"
        // and "AB12". With two such NPCs a new key is ambiguous. The key q/a, though, keeps
        // instance 1, which it resolved earlier, and reports Pinned.
        Assert.Equal("resolved", resolver.Resolve("q/a", person, [Npc(1, "ab12"), Npc(2, "cd34")]).Status);
        Assert.Equal("ambiguous", resolver.Resolve("q/b", person, [Npc(1, "ab12"), Npc(2, "AB12")]).Status);
        var pinned = resolver.Resolve("q/a", person, [Npc(1, "ab12"), Npc(2, "AB12")]);
        Assert.Equal((1, true), (pinned.InstanceId, pinned.Pinned));
        // A vendor is ineligible even when its person id matches.
        Assert.Equal("ineligible", resolver.Resolve("q/c", person, [Npc(3, "ab12", vendor: true)]).Status);

        // The selector prefab "villager" matches objects named "Villager (Clone)". The radius
        // includes 5 and excludes 5.1, so two NPCs match and the nearest, id 5 at x = 2, wins.
        var near = resolver.Resolve("q/s", selector, [Npc(4, null, 5), Npc(5, null, 2), Npc(6, null, 5.1f)]);
        Assert.Equal((5, 2), (near.InstanceId, near.Matches));
        Assert.Equal("absent", resolver.Resolve("q/t", selector, [Npc(6, null, 5.1f)]).Status);
    }

    [Fact]
    public void Guide_deployment_and_channel_rules()
    {
        var session = new C.QuestSession();
        session.SetSpecs([Parsed(Spec)]);
        (C.QuestRoleMatch, C.NpcResolution)[] bindings = [(new("harbor-hello", "baker"), new("resolved", 7, 1, 0, false, ""))];
        // Guide selection is empty with true before an epoch is set, and also with false once one
        // is set.
        Assert.Empty(C.QuestGuide.Select(true, session, bindings));
        session.SetEpoch("player");
        Assert.Empty(C.QuestGuide.Select(false, session, bindings));

        var folder = Build.TempFolder();
        File.WriteAllText(Path.Combine(folder, "other-name.json"), Spec);
        Assert.Equal(["Deployed file name must equal the spec id."], DeployedQuest.LoadAll(folder, _ => { }).Single().Errors);

        var talk = new NameValueCollection { ["action"] = "talk", ["quest"] = "harbor-hello", ["role"] = "baker" };
        // The channel is static and shared, so it is cleared first and restored at the end of the
        // test.
        QuestRuntimeChannel.Take();
        QuestRuntimeChannel.Publish(JsonSerializer.Serialize(new { PublishedAt = Time.realtimeSinceStartup - 6 }));
        // A runtime published 6 seconds ago is refused with 409. A fresh one accepts the talk
        // command, and a second command is refused while the first is still pending.
        Assert.Equal(409, Assert.Throws<ApiFailure>(() => ModQuestCatalog.Send(talk)).StatusCode);
        QuestRuntimeChannel.Publish(JsonSerializer.Serialize(new { PublishedAt = Time.realtimeSinceStartup }));
        ModQuestCatalog.Send(talk);
        Assert.Equal("Another quest action is still pending; retry.", Assert.Throws<ApiFailure>(() => ModQuestCatalog.Send(talk)).Message);
        QuestRuntimeChannel.Take();
        QuestRuntimeChannel.Publish(null!);
    }
}

internal static class SpecExtensions
{
    /// <summary>
    /// Disposes the document, if there is one, and returns the spec unchanged, so it can be chained
    /// after Parse.
    /// </summary>
    public static C.QuestSpec Also(this C.QuestSpec spec, IDisposable? document) { document?.Dispose(); return spec; }
}
