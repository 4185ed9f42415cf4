/*
 * Tests the UI automation that reads and drives the settings panel. A capture lists the visible
 * controls with ids plus a SnapshotId, and each command names a snapshot and an action. The first
 * test goes through the /ui route of ApiGame; the others call UiAutomation and UiCommand.Parse
 * directly. Only the latest snapshot is accepted, ids from an earlier capture still work until
 * their control is hidden, and refusals come back as an ApiFailure with an HTTP status.
 */
using System.Text.Json;
using System.Web;
using StandIn;

namespace NivalisModdingToolkit.Tests;

public class UiAutomationTests
{
    /// <summary>
    /// Serializes with the runtime type so the properties of the concrete result object are kept.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, value.GetType());

    /// <summary>
    /// Single throws if the name is missing or appears twice, so the test fails at the lookup
    /// itself.
    /// </summary>
    private static int Id(JsonElement capture, string name) =>
        capture.GetProperty("Controls").EnumerateArray().Single(c => c.GetProperty("Name").GetString() == name).GetProperty("Id").GetInt32();

    private static (UiAutomation Ui, JsonElement Capture) Open()
    {
        Game.Reset();
        World.Load(Build.ExampleWorld);
        Game.Frame();
        var ui = new UiAutomation();
        ui.Run(Command(ui, "action=open-settings"));
        return (ui, Json(ui.Capture()));
    }

    /// <summary>
    /// When no snapshot is given, a fresh capture is taken, which also becomes the latest, so such
    /// commands are never stale.
    /// </summary>
    private static UiCommand Command(UiAutomation ui, string query, string? snapshot = null) =>
        UiCommand.Parse(HttpUtility.ParseQueryString($"{query}&snapshot={snapshot ?? Json(ui.Capture()).GetProperty("SnapshotId").GetString()}"));

    [Fact]
    public void The_ui_route_opens_settings_and_clicks_the_invert_toggle_and_a_button()
    {
        using var api = new ApiGame();
        JsonElement Send(string method, string query = "", int status = 200)
        {
            var (answered, json) = api.Json(method, "/ui" + query);
            Assert.Equal(status, answered);
            return json;
        }
        string Snapshot(JsonElement capture) => capture.GetProperty("SnapshotId").GetString()!;

        var closed = Send("GET");
        Assert.False(closed.GetProperty("SettingsOpen").GetBoolean());
        Assert.Equal(0, closed.GetProperty("Controls").GetArrayLength());
        // Opening the settings is accepted with the snapshot of the closed state, whose capture
        // has no controls.
        Assert.True(Send("POST", $"?action=open-settings&snapshot={Snapshot(closed)}").GetProperty("SettingsOpen").GetBoolean());

        var open = Send("GET");
        Assert.Superset(new HashSet<string?> { "GameplayToggle", "AudioToggle", "InvertYAxis", "RestoreDefaultsButton", "ResetButton", "ApplyButton" },
            open.GetProperty("Controls").EnumerateArray().Select(c => c.GetProperty("Name").GetString()).ToHashSet());
        Assert.Equal("Invert Y Axis", open.GetProperty("Selected").GetProperty("Label").GetString());
        // Clicking a toggle flips it and reports the control with its id.
        var flipped = Send("POST", $"?action=click&id={Id(open, "InvertYAxis")}&snapshot={Snapshot(open)}");
        Assert.True(flipped.GetProperty("Control").GetProperty("IsOn").GetBoolean());
        Assert.Equal($"Turned Invert Y Axis (#{Id(open, "InvertYAxis")}) on.", flipped.GetProperty("Done").GetString());

        var edited = Send("GET");
        // The edit enables ResetButton, and clicking it turns Invert Y Axis back off.
        Assert.True(edited.GetProperty("Controls").EnumerateArray().Single(c => c.GetProperty("Name").GetString() == "ResetButton").GetProperty("Interactable").GetBoolean());
        Send("POST", $"?action=click&id={Id(edited, "ResetButton")}&snapshot={Snapshot(edited)}");
        Assert.False(Send("GET").GetProperty("Controls").EnumerateArray().Single(c => c.GetProperty("Name").GetString() == "InvertYAxis").GetProperty("IsOn").GetBoolean());
        // The GET after the edited capture made that capture stale, so even cancel is refused with
        // 409.
        Assert.Equal("SnapshotId is not the latest capture; call GET /ui again.",
            Send("POST", $"?action=cancel&snapshot={Snapshot(edited)}", 409).GetProperty("Error").GetString());
    }

    [Fact]
    public void Select_move_submit_and_cancel_follow_the_event_system_and_the_open_panels()
    {
        var (ui, capture) = Open();
        var reset = Id(capture, "RestoreDefaultsButton");
        // Down from Invert Y Axis reaches RestoreDefaultsButton; a second down finds nothing and
        // reports this in Done instead of failing.
        ui.Run(Command(ui, $"action=select&id={Id(capture, "InvertYAxis")}", capture.GetProperty("SnapshotId").GetString()));
        var moved = Json(ui.Run(Command(ui, "action=move&direction=down")));
        Assert.Equal(reset, moved.GetProperty("Selected").GetProperty("Id").GetInt32());
        Assert.StartsWith("Nothing lies down of", Json(ui.Run(Command(ui, "action=move&direction=down"))).GetProperty("Done").GetString());

        ui.Run(Command(ui, $"action=select&id={Id(capture, "AudioToggle")}"));
        // Submitting on the Audio toggle shows that tab and moves the selection to MuteMusic,
        // which now appears in the capture.
        var submitted = Json(ui.Run(Command(ui, "action=submit")));
        Assert.Equal("MuteMusic", submitted.GetProperty("Selected").GetProperty("Name").GetString());
        Assert.Contains("MuteMusic", Json(ui.Capture()).GetProperty("Controls").EnumerateArray().Select(c => c.GetProperty("Name").GetString()));

        // Cancel closes the topmost open panel, here the whole Settings window; with no panel open
        // it reports that nothing was closed.
        var cancelled = Json(ui.Run(Command(ui, "action=cancel")));
        Assert.Equal("Closed the topmost panel, Settings Window.", cancelled.GetProperty("Done").GetString());
        Assert.False(cancelled.GetProperty("SettingsOpen").GetBoolean());
        Assert.Equal("No panel is open; nothing was closed.", Json(ui.Run(Command(ui, "action=cancel"))).GetProperty("Done").GetString());
    }

    [Fact]
    public void Stale_snapshots_unknown_hidden_and_disabled_controls_are_refused()
    {
        var (ui, capture) = Open();
        var stale = capture.GetProperty("SnapshotId").GetString();
        // Taking another capture makes the one from Open stale. Running commands does not, so
        // latest is reused for every refusal below.
        var latest = Json(ui.Capture()).GetProperty("SnapshotId").GetString();
        ApiFailure Refused(string query, string? snapshot = null) => Assert.Throws<ApiFailure>(() => ui.Run(Command(ui, query, snapshot ?? latest)));

        Assert.Equal(409, Refused($"action=click&id={Id(capture, "InvertYAxis")}", stale).StatusCode);
        var unknown = Refused("action=select&id=999999");
        Assert.Equal((404, "Control 999999 is not in the capture; use an id from GET /ui."), (unknown.StatusCode, unknown.Message));
        var apply = Id(capture, "ApplyButton");
        // Apply is disabled because nothing has been changed yet.
        Assert.Equal($"Control {apply} (ApplyButton) is not interactable.", Refused($"action=click&id={apply}").Message);
        // Clicking the Audio toggle switches tabs, so ResetButton from the first capture is hidden
        // and refused.
        ui.Run(Command(ui, $"action=click&id={Id(capture, "AudioToggle")}", latest));
        Assert.EndsWith("(ResetButton) is no longer shown; call GET /ui again.", Refused($"action=select&id={Id(capture, "ResetButton")}").Message);

        // Once the panel closes, submit fails because the selected control is no longer shown.
        ui.Run(Command(ui, "action=close-settings"));
        Assert.Equal("The selected control (MuteMusic) is no longer shown; call GET /ui again.",
            Assert.Throws<ApiFailure>(() => ui.Run(Command(ui, "action=submit"))).Message);
    }

    [Fact]
    public void UiCommand_rejects_bad_actions_snapshots_ids_and_directions()
    {
        // A snapshot is 32 hex characters, and snapshot[10..] drops the "&snapshot=" prefix to
        // give the expected value.
        const string snapshot = "&snapshot=0123456789abcdef0123456789abcdef";
        static UiCommand Parse(string query) => UiCommand.Parse(HttpUtility.ParseQueryString(query));
        Assert.Equal(new UiCommand("select", snapshot[10..], 5, null), Parse("action=select&id=5" + snapshot));
        // An id given with an action that takes none is dropped.
        Assert.Null(Parse("action=submit&id=5" + snapshot).Id);
        // Each query breaks one rule. A click with neither snapshot nor id reports the missing
        // snapshot, so the snapshot is checked before the id. The dashed snapshot is refused even
        // though it holds the same hex digits.
        foreach (var (query, error) in new[] {
            ("action=press" + snapshot, "action must be open-settings, close-settings, click, select, move, submit, or cancel."),
            ("action=cancel&snapshot=0123456789ab-cdef-0123-456789abcdef", "Supply SnapshotId from GET /ui."),
            ("action=click", "Supply SnapshotId from GET /ui."),
            ("action=click&id=1.5" + snapshot, "click/select requires a control id from GET /ui."),
            ("action=move&direction=north" + snapshot, "move requires direction=up, down, left, or right.") })
            Assert.Equal(error, Assert.Throws<ApiFailure>(() => Parse(query)).Message);
    }
}
