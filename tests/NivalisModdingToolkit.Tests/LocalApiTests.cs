using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;
using StandIn;

namespace NivalisModdingToolkit.Tests;

public class LocalApiTests : IDisposable
{
    private readonly ToolkitPlugin plugin;
    private readonly string port;
    private static readonly HttpClient Http = new();

    public LocalApiTests()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
        free.Stop();
        Environment.SetEnvironmentVariable("NIVALIS_API_PORT", port);
        plugin = HostTests.Start(Build.TempFolder(), ("local-api.module", File.ReadAllBytes(Build.Module("local-api"))));
        World.Load(Build.ExampleWorld);
        Game.Frame();
    }

    public void Dispose() => plugin.Unload();

    private (int Status, byte[] Body) Send(string method, string path)
    {
        var task = Http.SendAsync(new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}{path}"));
        for (var i = 0; !task.IsCompleted && i < 1000; i++) { Game.Frame(); Thread.Sleep(5); }
        return ((int)task.Result.StatusCode, task.Result.Content.ReadAsByteArrayAsync().Result);
    }

    private (int Status, JsonElement Json) Get(string path, string method = "GET")
    {
        var (status, body) = Send(method, path);
        return (status, JsonDocument.Parse(body).RootElement);
    }

    private JsonElement Ok(string path)
    {
        var (status, json) = Get(path);
        Assert.Equal(200, status);
        return json;
    }

    private static string[] Strings(JsonElement array, string property) =>
        array.EnumerateArray().Select(e => e.GetProperty(property).ToString()).ToArray();

    private static JsonElement Find(JsonElement array, string property, string value) =>
        array.EnumerateArray().Single(e => e.GetProperty(property).GetString() == value);

    [Fact]
    public void Items_merge_stacks_per_item_type_and_recipes_list_their_inputs()
    {
        var items = Ok("/items");
        Assert.Equal(["item_bench", "item_bread", "item_fish_pie", "item_flour", "item_trout"], Strings(items.GetProperty("Items"), "AssetName"));
        Assert.Equal("Flour", Find(items.GetProperty("Items"), "AssetName", "item_flour").GetProperty("DisplayName").GetString());
        var inventory = Assert.Single(items.GetProperty("PlayerInventories").EnumerateArray());
        Assert.Equal(1250, inventory.GetProperty("MoneyRaw").GetInt32());
        var trout = Find(inventory.GetProperty("Items"), "AssetName", "item_trout");
        Assert.Equal((8, 2), (trout.GetProperty("Quantity").GetInt32(), trout.GetProperty("StackCount").GetInt32()));
        Assert.Equal((3, 11), (inventory.GetProperty("DistinctItemCount").GetInt32(), inventory.GetProperty("TotalQuantity").GetInt32()));

        var recipes = Ok("/recipes").GetProperty("Recipes");
        Assert.Equal(["ingredient_bread_dough", "meal_fish_pie", "meal_fresh_bread"], Strings(recipes, "AssetName"));
        var pie = Find(recipes, "AssetName", "meal_fish_pie");
        Assert.False(pie.GetProperty("Known").GetBoolean());
        Assert.Equal("meal_fresh_bread", Assert.Single(pie.GetProperty("UnlockPrerequisites").EnumerateArray()).GetProperty("AssetName").GetString());
        var inputs = pie.GetProperty("Inputs").EnumerateArray().ToArray();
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
        Assert.Equal(["q_welcome", "q_baker_errand", "q_catch_of_the_day"], Strings(quests, "ObjectName"));
        Assert.Equal(["completed", "active", "active"], Strings(quests, "Collection"));
        string Progress(string quest, int objective) => string.Join(" ", Find(quests, "ObjectName", quest).GetProperty("Objectives")[objective]
            .GetProperty("Progress").EnumerateArray().Select(p => $"{p.GetProperty("Label")}={p.GetProperty("Value")}"));
        Assert.Equal("Flour=2/3 Eggs=1", Progress("q_baker_errand", 0));
        Assert.Equal("Catch trout=3/5", Progress("q_catch_of_the_day", 0)); // no multi-line progress: the single line
        Assert.Equal("", Progress("q_catch_of_the_day", 1)); // tracker not initialized
        var talk = Find(quests, "ObjectName", "q_baker_errand").GetProperty("Objectives")[1];
        Assert.Equal(("DialogueQuest", "0x0100000000000101"), (talk.GetProperty("Type").GetString(), talk.GetProperty("DialogueId").GetString()));

        Assert.Equal(5, Ok("/npcs").GetProperty("Count").GetInt32());
        var all = Ok("/npcs?includeInactive=true").GetProperty("Npcs");
        Assert.Equal(7, all.GetArrayLength());
        Assert.False(Find(all, "ObjectName", "Night Guard").GetProperty("ComponentEnabled").GetBoolean());

        var candidates = Ok("/quest-candidates");
        Assert.Equal((5, 3), (candidates.GetProperty("Count").GetInt32(), candidates.GetProperty("EligibleCount").GetInt32()));
        Assert.Equal("vendor", Find(candidates.GetProperty("Npcs"), "ObjectName", "Fishmonger").GetProperty("Rejection").GetString());
    }

    [Fact]
    public void Screenshot_answers_a_complete_png_of_the_screen()
    {
        var (status, png) = Send("GET", "/screenshot");
        Assert.Equal(200, status);
        Assert.True(ScreenshotFile.IsCompletePng(png));
        Assert.Equal((1920, 1080), (BitConverter.ToInt32(png[16..20].Reverse().ToArray()), BitConverter.ToInt32(png[20..24].Reverse().ToArray())));
    }

    [Fact]
    public void Unknown_paths_wrong_methods_and_bad_filters_answer_errors_with_a_message()
    {
        var (status, json) = Get("/nothing");
        Assert.Equal((404, "No endpoint /nothing."), (status, json.GetProperty("Error").GetString()));
        (status, json) = Get("/items", "POST");
        Assert.Equal((405, "POST is not allowed on /items."), (status, json.GetProperty("Error").GetString()));
        (status, json) = Get("/dialogues?limit=0");
        Assert.Equal((400, "limit must be between 1 and 100."), (status, json.GetProperty("Error").GetString()));
        (status, json) = Get("/dialogues?foo=1");
        Assert.Equal((400, "Unknown dialogue filter: foo"), (status, json.GetProperty("Error").GetString()));
    }

    [Fact]
    public void DialogueQuery_applies_defaults_caps_and_rejects_bad_values()
    {
        static DialogueQuery Parse(string query) => DialogueQuery.Parse(HttpUtility.ParseQueryString(query));
        Assert.Equal(new DialogueQuery(null, null, null, null, "all", 0, 25, false), Parse(""));
        Assert.Equal((5, 10), (Parse("includeNodes=true").Limit, Parse("includeNodes=true&limit=10").Limit));
        Assert.Equal(("Baker", 100), (Parse("speaker=%20Baker%20&limit=100").Speaker, Parse("limit=100").Limit));
        foreach (var (query, error) in new[] {
            ("includeNodes=true&limit=11", "limit must be between 1 and 10."), ("offset=-1", "offset must be between 0 and 2147483647."),
            ("limit=+5", "limit must be between 1 and 100."), ("limit=5&limit=6", "Supply limit only once."),
            ("kind=quest", "kind must be all, story, standalone, or ambient."), ("includeNodes=yes", "includeNodes must be true or false."),
            ("search=%20%20", "search must contain 1–256 characters."), ("id=" + new string('x', 257), "id must contain 1–256 characters.") })
            Assert.Equal(error, Assert.Throws<ApiFailure>(() => Parse(query)).Message);
    }
}
