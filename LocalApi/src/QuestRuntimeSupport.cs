/*
 * Validates quest commands taken from a query string, stamps each with a random nonce, and
 * round-trips it through a tab-separated line. The remaining records carry conversation,
 * step-progress and quest-role data.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

namespace NivalisModdingToolkit;

public sealed record QuestCommand(string Action, string? Quest, string? Role, string Nonce)
{
    /// <summary>
    /// Lowercase letters and digits in hyphen-joined segments: "old-mill" passes, "Old_Mill" and
    /// "a--b" fail.
    /// </summary>
    static readonly Regex Name = new("^[a-z0-9]+(-[a-z0-9]+)*$");

    public static QuestCommand? Parse(NameValueCollection query, out string? error)
    {
        var action = query["action"];
        var quest = query["quest"];
        var role = query["role"];
        // The first failing check sets the message; reset accepts an optional quest, but any role
        // rejects it.
        error = action is not ("talk" or "reset") ? "action must be talk or reset."
              : quest is not null && !Name.IsMatch(quest) ? "quest must be a quest id from GET /mod-quests."
              : action == "talk" && (quest is null || role is null || !Name.IsMatch(role))
                  ? "talk needs quest and role (a key of the spec's npcs)."
              : action == "reset" && role is not null ? "reset takes only an optional quest."
              : null;
        // The nonce is the first 12 hex digits of a fresh hyphen-free GUID.
        return error is null ? new(action!, quest, role, Guid.NewGuid().ToString("N")[..12]) : null;
    }

    // Tab-joined transport; empty fields are absent.
    public string ToLine() => string.Join('\t', Action, Quest ?? "", Role ?? "", Nonce);

    /// <summary>
    /// Anything but exactly four fields yields null; empty quest or role fields come back as null,
    /// undoing ToLine.
    /// </summary>
    public static QuestCommand? FromLine(string line)
    {
        var fields = line.Split('\t');
        return fields.Length == 4 ? new(fields[0], fields[1] == "" ? null : fields[1],
            fields[2] == "" ? null : fields[2], fields[3]) : null;
    }
}

public sealed record QuestConversation(string Kind, string? QuestId, string? StepId,
    string? Role, System.Collections.Generic.IReadOnlyList<string> Lines,
    System.Collections.Generic.IReadOnlyList<string> Replies, bool Advances, long Revision)
{
    public static QuestConversation None(string kind) =>
        new(kind, null, null, null, Array.Empty<string>(), Array.Empty<string>(), false, 0);
}

public sealed record QuestProgress(string StepId, bool Completed);

public sealed record QuestRoleMatch(string QuestId, string Role);
