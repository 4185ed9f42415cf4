/*
 * Turns a query-string collection into a validated dialogue filter and rejects bad input with a
 * 400 ApiFailure. Parse first requires every key to be known and given once. It then reads
 * includeNodes before the other values, because that flag sets limit's default and ceiling. Text
 * and Number trim, bound and parse the remaining values.
 */
using System.Collections.Specialized;

namespace NivalisModdingToolkit;

internal sealed record DialogueQuery(string? Search, string? Id, string? Speaker,
    string? QuestId, string Kind, int Offset, int Limit, bool IncludeNodes)
{
    public static DialogueQuery Parse(NameValueCollection query)
    {
        foreach (string key in query.AllKeys)
        {
            bool known = key is "search" or "offset" or "id" or "speaker" or "questId" or "kind" or "limit" or "includeNodes";
            if (!known) throw new ApiFailure(400, $"Unknown dialogue filter: {key}");
            // A repeated key such as limit=5&limit=9 yields two values and fails here.
            if (query.GetValues(key)?.Length != 1) throw new ApiFailure(400, $"Supply {key} only once.");
        }

        bool includeNodes = false;
        string? raw = query["includeNodes"];
        // An absent includeNodes leaves the flag false.
        if (raw is not null && !bool.TryParse(raw, out includeNodes)) throw new ApiFailure(400, "includeNodes must be true or false.");

        string kind = query["kind"] ?? "all";
        if (kind is not ("all" or "story" or "standalone" or "ambient")) throw new ApiFailure(400, "kind must be all, story, standalone, or ambient.");

        // With nodes, limit defaults to 5 and caps at 10; without, 25 and 100.
        int maximum = includeNodes ? 10 : 100;
        return new DialogueQuery(
            Text("search", query), Text("id", query), Text("speaker", query), Text("questId", query),
            kind, Number("offset", 0, 0, int.MaxValue, query), Number("limit", includeNodes ? 5 : 25, 1, maximum, query), includeNodes);
    }

    private static string? Text(string key, NameValueCollection query)
    {
        string? value = query[key];
        if (value is null) return null;
        value = value.Trim();
        // The length is checked after trimming, so "   " fails as empty.
        if (value.Length is 0 or > 256) throw new ApiFailure(400, $"{key} must contain 1–256 characters.");
        return value;
    }

    private static int Number(string key, int fallback, int minimum, int maximum, NameValueCollection query)
    {
        string? value = query[key];
        if (value is null) return fallback;
        // NumberStyles.None accepts digits only, so "-1", " 5" and "+3" fail, and overflow fails
        // TryParse.
        if (!int.TryParse(value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int parsed) || parsed < minimum || parsed > maximum)
            throw new ApiFailure(400, $"{key} must be between {minimum} and {maximum}.");
        return parsed;
    }
}
