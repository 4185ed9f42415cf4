namespace NivalisModdingToolkit.Tests;

public class QuestSpecTests
{
    internal const string Valid = """
    {
      "schema": 1, "id": "harbor-hello", "title": "Harbor hello", "phase": 1,
      "capabilities": ["dialogue-menu", "session-progress"],
      "npcs": {
        "keeper": { "role": "Harbor keeper", "identity": { "kind": "person", "personGuid": "0a1b2c3d4e5f60718293a4b5c6d7e8f9" } },
        "fisher": { "role": "Fisher on the pier", "identity": { "kind": "selector", "prefab": "Villager", "scene": "Harbor", "near": { "x": 4, "y": 0, "z": 2 }, "radius": 5 } }
      },
      "steps": [
        { "id": "greet", "npc": "keeper", "lines": ["Welcome.", "Find the fisher."], "replies": ["On my way"], "next": "fish" },
        { "id": "fish", "npc": "fisher", "lines": ["Thanks for coming."], "completes": true }
      ]
    }
    """;

    [Fact]
    public void A_valid_spec_has_no_errors()
    {
        Assert.Empty(QuestSpecValidator.Validate(Valid));
    }

    [Fact]
    public void A_broken_spec_reports_every_problem()
    {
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
        Assert.StartsWith("Spec is not valid JSON", Assert.Single(QuestSpecValidator.Validate("{ nope")));
    }
}
