/*
 * Checks that QuestSpecValidator gathers every problem in a quest spec's JSON text, rather than
 * stopping at the first one, and returns them as a list of messages.
 */
namespace NivalisModdingToolkit.Tests;

public class QuestSpecTests
{
    [Fact]
    public void A_broken_spec_reports_every_problem()
    {
        // Each part is wrong in its own way. Step a names an unknown role and has no lines, and
        // step b repeats a reply that differs only by case and carries an unknown field. Step c is
        // not named by any step's next, so it is unreachable.
        var errors = QuestSpecValidator.Validate("""
        {
          "schema": 2, "id": "Bad_Id", "title": "", "phase": 1, "instanceId": 7,
          "capabilities": ["native-save-write", "overhead-line"],
          "npcs": { "keeper": { "role": "Keeper", "identity": { "kind": "person", "personGuid": "nope" } } },
          "steps": [
            { "id": "a", "npc": "ghost", "lines": [], "next": "b" },
            { "id": "b", "npc": "keeper", "lines": ["Hi"], "replies": ["Yes", "yes"], "completes": true, "extra": 1 },
            { "id": "c", "npc": "keeper", "lines": ["Alone"], "completes": true }
          ]
        }
        """);

        // Assert.Equal compares the messages in order: the persisted-ID and unknown-field errors
        // come first, then top-level fields, capabilities, npcs, steps and reachability.
        Assert.Equal([
            "$.instanceId: session-local IDs must not be persisted; use a person or selector identity.",
            "steps[].extra: unknown field; the spec holds only authored quest content.",
            "schema must be 1.",
            "id must be a lowercase kebab-case slug.",
            "title is required (at most 60 characters).",
            "capability 'native-save-write' writes native game state; Phase 1 quests are mod-owned.",
            "capability 'overhead-line' is retired; use 'dialogue-menu'.",
            "capabilities must include 'dialogue-menu' (how steps are presented).",
            "npcs.keeper.identity.personGuid must be a Person GUID from /quest-candidates.",
            "steps.a.npc must name a role in npcs.",
            "steps.a.lines must contain 1-4 lines.",
            "steps.b.replies must not repeat.",
            "steps.c: unreachable from the first step.",
        ], errors);
    }

    [Fact]
    public void Text_that_is_not_json_is_one_error()
    {
        // Text that cannot be parsed yields a single error, and no field checks follow it.
        Assert.StartsWith("Spec is not valid JSON", Assert.Single(QuestSpecValidator.Validate("{ nope")));
    }
}
