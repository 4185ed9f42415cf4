/*
 * Tests the local API's read routes against the example world: items, recipes, quests, NPCs, quest
 * candidates, dialogue state, the dialogue catalog and screenshots. It also tests its error
 * answers and that a reload or unload gives the port back. A new ApiGame is made and disposed for
 * each test. The last test checks DialogueQuery's parsing, defaults, caps and error messages
 * directly.
 */
using System.Text.Json;
using System.Web;
using StandIn;
using UnityEngine.InputSystem;

namespace NivalisModdingToolkit.Tests;

public class LocalApiTests : IDisposable
{
    private readonly ApiGame api = new();

    public void Dispose() => api.Dispose();

    private (int Status, byte[] Body) Send(string method, string path) => api.Send(method, path);

    /// <summary>
    /// Get is named for the default method, but it also carries POST and a custom frame pump for
    /// the error test.
    /// </summary>
    private (int Status, JsonElement Json) Get(string path, string method = "GET", Action? pump = null) => api.Json(method, path, pump);

    private JsonElement Ok(string path)
    {
        var (status, json) = Get(path);
        Assert.Equal(200, status);
        return json;
    }

    /// <summary>
    /// ToString is used so that numbers and strings compare the same way as text.
    /// </summary>
    private static string[] Strings(JsonElement array, string property) =>
        array.EnumerateArray().Select(e => e.GetProperty(property).ToString()).ToArray();

    private static JsonElement Find(JsonElement array, string property, string value) =>
        array.EnumerateArray().Single(e => e.GetProperty(property).GetString() == value);

    [Fact]
    public void Items_merge_stacks_per_item_type_and_recipes_list_their_inputs()
    {
        var items = Ok("/items");
        // Items are listed sorted by asset name.
        Assert.Equal(["item_bench", "item_bread", "item_fillet", "item_fish_pie", "item_flour", "item_trout"], Strings(items.GetProperty("Items"), "AssetName"));
        Assert.Equal("Flour", Find(items.GetProperty("Items"), "AssetName", "item_flour").GetProperty("DisplayName").GetString());
        var inventory = Assert.Single(items.GetProperty("PlayerInventories").EnumerateArray());
        Assert.Equal(1250, inventory.GetProperty("MoneyRaw").GetInt32());
        var trout = Find(inventory.GetProperty("Items"), "AssetName", "item_trout");
        // Two trout stacks merge into one entry: 8 in total over 2 stacks. Three item types then
        // sum to a total quantity of 11.
        Assert.Equal((8, 2), (trout.GetProperty("Quantity").GetInt32(), trout.GetProperty("StackCount").GetInt32()));
        Assert.Equal((3, 11), (inventory.GetProperty("DistinctItemCount").GetInt32(), inventory.GetProperty("TotalQuantity").GetInt32()));

        var recipes = Ok("/recipes").GetProperty("Recipes");
        Assert.Equal(["ingredient_bread_dough", "ingredient_trout_fillet", "meal_fish_pie", "meal_fresh_bread"], Strings(recipes, "AssetName"));
        var pie = Find(recipes, "AssetName", "meal_fish_pie");
        // Known is false for a recipe the player has not learned, and null for the dough, where no
        // known state is given.
        Assert.False(pie.GetProperty("Known").GetBoolean());
        Assert.Equal("meal_fresh_bread", Assert.Single(pie.GetProperty("UnlockPrerequisites").EnumerateArray()).GetProperty("AssetName").GetString());
        var inputs = pie.GetProperty("Inputs").EnumerateArray().ToArray();
        // The first input of the fish pie needs 2 trout in the Main slot, Chopped, and allows the
        // tags Fish and tag_protein.
        Assert.Equal(("item_trout", 2, "Main", "Chopped"), (inputs[0].GetProperty("Item").GetProperty("AssetName").GetString(),
            inputs[0].GetProperty("Amount").GetInt32(), inputs[0].GetProperty("Slot").GetString(), inputs[0].GetProperty("ProcessingType").GetString()));
        Assert.Equal(["Fish", "tag_protein"], inputs[0].GetProperty("AllowedTags").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("item_flour", inputs[1].GetProperty("Item").GetProperty("AssetName").GetString());
        var dough = Find(recipes, "AssetName", "ingredient_bread_dough");
        Assert.Equal(JsonValueKind.Null, dough.GetProperty("Known").ValueKind);
        Assert.Equal(2, Assert.Single(dough.GetProperty("Inputs").EnumerateArray()).GetProperty("Amount").GetInt32());
    }

    [Fact]
    public void Quests_show_objective_progress_and_npcs_and_candidates_list_the_characters()
    {
        var quests = Ok("/quests").GetProperty("Quests");
        Assert.Equal(["q_welcome", "q_baker_errand", "q_catch_of_the_day", "q_meet_harbor_master"], Strings(quests, "ObjectName"));
        // Quests keep their listed order, not an alphabetical one, and each is reported with the
        // collection it sits in.
        Assert.Equal(["completed", "active", "active", "completed"], Strings(quests, "Collection"));
        string Progress(string quest, int objective) => string.Join(" ", Find(quests, "ObjectName", quest).GetProperty("Objectives")[objective]
            .GetProperty("Progress").EnumerateArray().Select(p => $"{p.GetProperty("Label")}={p.GetProperty("Value")}"));
        // Progress entries are joined as label=value with spaces; an entry without a target shows
        // only its value, as with Eggs=1.
        Assert.Equal("Flour=2/3 Eggs=1", Progress("q_baker_errand", 0));
        Assert.Equal("Catch trout=3/5", Progress("q_catch_of_the_day", 0)); // no multi-line progress: the single line
        Assert.Equal("", Progress("q_catch_of_the_day", 1)); // tracker not initialized
        var talk = Find(quests, "ObjectName", "q_baker_errand").GetProperty("Objectives")[1];
        Assert.Equal(("DialogueQuest", "0x0100000000000101"), (talk.GetProperty("Type").GetString(), talk.GetProperty("DialogueId").GetString()));

        // By default only the 5 active NPCs are counted; includeInactive brings the list to 7,
        // including the disabled Night Guard.
        Assert.Equal(5, Ok("/npcs").GetProperty("Count").GetInt32());
        var all = Ok("/npcs?includeInactive=true").GetProperty("Npcs");
        Assert.Equal(7, all.GetArrayLength());
        Assert.False(Find(all, "ObjectName", "Night Guard").GetProperty("ComponentEnabled").GetBoolean());

        var candidates = Ok("/quest-candidates");
        // Of the 5 candidates 3 are eligible, and each rejected one states a reason, such as
        // vendor for the Fishmonger.
        Assert.Equal((5, 3), (candidates.GetProperty("Count").GetInt32(), candidates.GetProperty("EligibleCount").GetInt32()));
        Assert.Equal("vendor", Find(candidates.GetProperty("Npcs"), "ObjectName", "Fishmonger").GetProperty("Rejection").GetString());
    }

    [Fact]
    public void Dialogue_shows_the_overhead_labels_and_the_open_line_with_its_choices()
    {
        var closed = Ok("/dialogue");
        Assert.False(closed.GetProperty("PlayerDialogue").GetProperty("IsOpen").GetBoolean());
        // With no dialogue open, the overhead labels still show each character's name.
        Assert.Equal(["Harbor Master", "Baker", "Fishmonger", "Dock Worker", "Villager"], Strings(closed.GetProperty("OverheadBubbles"), "Text"));

        Assert.True(Nivalis.Character.instances.First(c => c.name == "Baker").DialogueInteraction.StartDialogue());
        // The dialogue is started outside the API, and 30 frames are run before it is read.
        Game.Frames(30);
        var open = Ok("/dialogue");
        var current = open.GetProperty("PlayerDialogue").GetProperty("Current");
        Assert.True(open.GetProperty("PlayerDialogue").GetProperty("IsVisible").GetBoolean());
        Assert.Equal(("0x0100000000000102", "0x0100000000000101", "Chr_Baker"), (current.GetProperty("ArticyLineId").GetString(),
            current.GetProperty("ArticyTreeId").GetString(), current.GetProperty("SpeakerTechnicalName").GetString()));
        Assert.StartsWith("Morning!", current.GetProperty("Text").GetString());
        Assert.Equal(["A loaf, please.", "How is the flour coming?", "Nothing today, thanks."], Strings(current.GetProperty("Choices"), "DisplayedText"));
        Assert.All(current.GetProperty("Choices").EnumerateArray(), c => Assert.True(c.GetProperty("Interactable").GetBoolean()));
        Assert.True(Find(open.GetProperty("OverheadBubbles"), "Text", "Baker").GetProperty("IsPlayerDialogue").GetBoolean());
    }

    [Fact]
    public void Dialogue_catalog_lists_graphs_and_quest_references_filters_and_pages()
    {
        string[] Ids(string query) => Strings(Ok("/dialogues" + query).GetProperty("Conversations"), "Id");
        var all = Ok("/dialogues").GetProperty("Conversations");
        // Conversation ids are sorted, and the ambient ones, whose ids carry the "ambient:"
        // prefix, come after the others.
        Assert.Equal(["0x0100000000000101", "0x0100000000000401", "0x0100000000000701", "0x0100000000000702",
            "ambient:Amb_Bakery_Queue", "ambient:Amb_Harbor_Gossip"], Strings(all, "Id"));
        var arrival = Find(all, "Id", "0x0100000000000701");
        Assert.Equal(("story", "New in Town", "0x0100000000000702"), (arrival.GetProperty("Kind").GetString(),
            arrival.GetProperty("StoryArcName").GetString(), arrival.GetProperty("NextConversations")[0].GetProperty("TargetId").GetString()));
        Assert.Equal(["conversation"], Strings(arrival.GetProperty("QuestReferences"), "TargetKind"));

        var graph = Ok("/dialogues?includeNodes=true&id=0x0100000000000101").GetProperty("Conversations")[0].GetProperty("Graph");
        // The graph lists the root nodes first, followed by the nodes reached from them.
        Assert.Equal(["0x0100000000000102", "0x0100000000000105"], graph.GetProperty("RootIds").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(["0x0100000000000102", "0x0100000000000105", "0x0100000000000103", "0x0100000000000104"], Strings(graph.GetProperty("Nodes"), "Id"));
        Assert.Equal("quest:q_baker_errand", graph.GetProperty("Nodes")[0].GetProperty("Choices")[1].GetProperty("ConditionScript").GetString());
        var ambient = Ok("/dialogues?includeNodes=true&kind=ambient&limit=1");
        // With limit=1, Total still reports both ambient conversations and HasMore is true.
        Assert.Equal((2, true), (ambient.GetProperty("Total").GetInt32(), ambient.GetProperty("HasMore").GetBoolean()));
        Assert.Equal(["Chr_HarborMaster", "Chr_Baker"], Strings(ambient.GetProperty("Conversations")[0].GetProperty("Graph").GetProperty("Nodes"), "Speaker"));

        var fish = Assert.Single(Ok("/dialogues?questId=c2b0a7f4-1e39-4d52-b6a8-5f70e3c9e002").GetProperty("Conversations").EnumerateArray());
        Assert.Equal("0x0100000000000401", fish.GetProperty("Id").GetString());
        Assert.Equal(["quest-end:0x0100000000000404", "quest-start:0x0100000000000408"], fish.GetProperty("QuestReferences").EnumerateArray()
            .Select(r => $"{r.GetProperty("RelationKind")}:{r.GetProperty("TargetId")}"));
        // A quest filter finds conversations by any quest reference. The speaker and search
        // filters ignore case, so "fishmonger" and "new in" match.
        Assert.Equal(["0x0100000000000101"], Ids("?questId=0x0100000000000201"));
        Assert.Equal(["0x0100000000000101", "0x0100000000000401"], Ids("?kind=standalone"));
        Assert.Equal(["ambient:Amb_Harbor_Gossip"], Ids("?speaker=fishmonger"));
        Assert.Equal(["0x0100000000000701", "0x0100000000000702"], Ids("?search=new%20in"));
        // Paging over the 6 conversations: offset 2 with limit 2 gives the third and fourth, and
        // offset 6 gives none.
        Assert.Equal(["0x0100000000000701", "0x0100000000000702"], Ids("?offset=2&limit=2"));
        Assert.Empty(Ids("?offset=6"));
    }

    [Fact]
    public void Screenshot_answers_a_complete_png_of_the_screen()
    {
        var (status, png) = Send("GET", "/screenshot");
        Assert.Equal(200, status);
        Assert.True(ScreenshotFile.IsCompletePng(png));
    }

    [Fact]
    public void Errors_answer_with_a_message_and_a_reload_or_unload_frees_the_port()
    {
        // Unknown routes, wrong methods and unknown query keys each answer with a JSON Error
        // message and their own status code.
        var (status, json) = Get("/nothing");
        Assert.Equal((404, "No endpoint /nothing."), (status, json.GetProperty("Error").GetString()));
        (status, json) = Get("/items", "POST");
        Assert.Equal((405, "POST is not allowed on /items."), (status, json.GetProperty("Error").GetString()));
        (status, json) = Get("/dialogues?foo=1");
        Assert.Equal((400, "Unknown dialogue filter: foo"), (status, json.GetProperty("Error").GetString()));

        // After the reload the next module serves /npcs on the same port.
        Game.Press(Key.F5); // a reload disposes the module, so its successor can take the port again
        Game.Frame();
        Assert.Equal(200, Get("/npcs").Status);
        // Once the plug-in is unloaded, a bare ApiServer can bind the port. Its own Pump replaces
        // Game.Frame, and it answers /npcs with 404 because it has no endpoints.
        api.Plugin.Unload(); // the port is free again: a bare server takes it
        using var server = new ApiServer(_ => { });
        Assert.Equal(404, Get("/npcs", pump: server.Pump).Status);
    }

    [Fact]
    public void DialogueQuery_applies_defaults_caps_and_rejects_bad_values()
    {
        static DialogueQuery Parse(string query) => DialogueQuery.Parse(HttpUtility.ParseQueryString(query));
        // The defaults are kind all, offset 0, a limit of 25 and no nodes.
        Assert.Equal(new DialogueQuery(null, null, null, null, "all", 0, 25, false), Parse(""));
        // includeNodes lowers the default limit to 5 and caps it at 10.
        Assert.Equal((5, 10), (Parse("includeNodes=true").Limit, Parse("includeNodes=true&limit=10").Limit));
        // Speaker is trimmed, and without nodes a limit of 100 is accepted.
        Assert.Equal(("Baker", 100), (Parse("speaker=%20Baker%20&limit=100").Speaker, Parse("limit=100").Limit));
        // Each case has its own message: out-of-range or signed numbers, a key given twice, an
        // unknown kind, a non-boolean includeNodes, a search that is blank, and an id longer than
        // 256 characters.
        foreach (var (query, error) in new[] {
            ("includeNodes=true&limit=11", "limit must be between 1 and 10."), ("offset=-1", "offset must be between 0 and 2147483647."),
            ("limit=+5", "limit must be between 1 and 100."), ("limit=5&limit=6", "Supply limit only once."),
            ("kind=quest", "kind must be all, story, standalone, or ambient."), ("includeNodes=yes", "includeNodes must be true or false."),
            ("search=%20%20", "search must contain 1–256 characters."), ("id=" + new string('x', 257), "id must contain 1–256 characters.") })
            Assert.Equal(error, Assert.Throws<ApiFailure>(() => Parse(query)).Message);
    }
}
