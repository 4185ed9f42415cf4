/*
 * Binds one deployed quest spec from JSON, matching property names without regard to case, and
 * hands back the parsed JsonDocument so the caller can inspect the raw tree too. The records
 * describe each role's NPC identity and each step's lines, replies and successor.
 */
using System.Text.Json;

namespace NivalisModdingToolkit;

/// <summary>A deployed quest spec (schema v1) bound from JSON. Field names compare case-insensitively.</summary>
public sealed class QuestSpec
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Schema and Phase are only bound here and are not checked.
    /// </summary>
    public int Schema { get; set; }
    public string? Id { get; set; }
    public string? Title { get; set; }
    public int Phase { get; set; }
    public string[]? Capabilities { get; set; }
    public Dictionary<string, QuestNpc>? Npcs { get; set; }
    public QuestStep[]? Steps { get; set; }

    /// <summary>Binds <paramref name="json"/>; on success also hands out the parsed document, which the caller disposes.</summary>
    public static QuestSpec? Parse(string json, out string? error, out JsonDocument? document)
    {
        // The document stays null on failure, so the caller disposes it only when parsing
        // succeeded.
        document = null;
        try
        {
            document = JsonDocument.Parse(json);
            error = null;
            // If binding throws a JsonException, such as a string where a number is expected, the
            // catch below disposes the parsed document and replaces the null error; a JSON root of
            // null gives a null spec with no error.
            return document.RootElement.Deserialize<QuestSpec>(Options);
        }
        catch (JsonException exception)
        {
            document?.Dispose();
            document = null;
            error = "Spec is not valid JSON: " + exception.Message;
            return null;
        }
    }
}

public sealed record QuestNpc(string? Role, NpcIdentitySpec? Identity);

public sealed record NpcIdentitySpec(string? Kind, string? PersonGuid, string? Prefab, string? Scene, Point? Near, float Radius);

public sealed record QuestStep(string? Id, string? Npc, string[]? Lines, string[]? Replies, string? Next, bool Completes);
