/*
 * Validates schema-v1 quest spec JSON and collects every problem as a readable message instead of
 * stopping at the first. The string overload parses the JSON, walks the raw document for
 * session-local ID fields and for fields outside the whitelists, then hands the bound spec to the
 * spec overload. That overload runs the header, capability, NPC and step checks in turn. Every
 * check appends to one shared error list, and the only other state is static read-only tables and
 * regexes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NivalisModdingToolkit;

/// <summary>
/// Schema-v1 spec validation. Static and dependency-free so it is
/// unit-testable without the game. Reports every problem rather than the first.
///
/// The spec holds only authored quest content. Spec files must never contain session-local IDs, so
/// any field named <c>instanceId</c>/<c>characterId</c>/<c>snapshotId</c> is rejected anywhere.
/// </summary>
public static class QuestSpecValidator
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// These upper bounds are enforced by the Check methods below. The title check reuses
    /// MaxReplyLength, so titles are also capped at 60 characters.
    /// </summary>
    public const int MaxNpcs = 6;
    public const int MaxSteps = 12;
    public const int MaxLines = 4;
    public const int MaxLineLength = 140;
    public const int MaxReplies = 3;
    public const int MaxReplyLength = 60;
    public const float MaxSelectorRadius = 25f;
    public const string DialogueMenu = "dialogue-menu";

    /// <summary>Whitelisted presentation capability identifiers.</summary>
    public static readonly IReadOnlySet<string> Allowed =
        new HashSet<string> { DialogueMenu, "session-progress", "mod-progress" };

    /// <summary>Retired capabilities, mapped to their replacement.</summary>
    private static readonly IReadOnlyDictionary<string, string> Retired = new Dictionary<string, string>
    {
        ["overhead-line"] = DialogueMenu,
    };

    /// <summary>Native-write capabilities that are not allowed in Phase 1.</summary>
    public static readonly IReadOnlySet<string> Native = new HashSet<string>
    {
        "native-quest-log", "native-quest-start", "native-save-write",
        "native-dialogue-injection", "native-dialogue-start",
        "item-grant", "money-grant",
    };

    /// <summary>Session-local identifier field names that specs must not carry.</summary>
    private static readonly string[] SessionIdNames = { "instanceid", "characterid", "snapshotid" };

    /// <summary>
    /// Whole-id slug: lowercase letters and digits in segments joined by single hyphens, so
    /// "lost-cat-2" passes while "-cat", "cat-" and "lost--cat" fail.
    /// </summary>
    private static readonly Regex Slug = new("^[a-z0-9]+(-[a-z0-9]+)*$");
    /// <summary>
    /// Looser form used for NPC role keys and step ids: it must start with a lowercase letter, then
    /// any mix of lowercase letters, digits and hyphens, so "a--b" passes but "2nd" fails.
    /// </summary>
    private static readonly Regex Key = new("^[a-z][a-z0-9-]*$");
    /// <summary>
    /// Accepts a GUID either as 32 bare hex digits or in the hyphenated 8-4-4-4-12 form, in either
    /// letter case.
    /// </summary>
    private static readonly Regex Guid32 = new("^[0-9a-fA-F]{32}$|^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$");

    /// <summary>
    /// Allowed property names per JSON level. CheckFields compares them case-insensitively, so
    /// "Title" is accepted for "title".
    /// </summary>
    private static readonly string[] RootFields = { "schema", "id", "title", "phase", "capabilities", "npcs", "steps" };
    private static readonly string[] NpcFields = { "role", "identity" };
    private static readonly string[] IdentityFields = { "kind", "personGuid", "prefab", "scene", "near", "radius" };
    private static readonly string[] StepFields = { "id", "npc", "lines", "replies", "next", "completes" };

    /// <summary>Validates raw JSON, including the structure-level checks (unknown and
    /// forbidden fields) that are invisible once values are bound. Empty result means valid.
    /// <paramref name="questDirectory"/> enables the folder-name ownership check.</summary>
    public static IReadOnlyList<string> Validate(string json, string? questDirectory = null)
    {
        // Parse supplies the bound spec, a parse error message and the JsonDocument. The document
        // must stay alive for the raw scans below, hence the using block around them.
        var spec = QuestSpec.Parse(json, out string parseError, out var document);
        using (document)
        {
            // A failed parse yields a single error and skips every other check, since nothing can
            // be inspected without a bound spec.
            if (spec == null)
                return new[] { parseError ?? "Spec is empty." };

            var errors = new List<string>();
            // The raw-JSON scans are needed because unknown or session-ID fields leave no trace on
            // the bound spec.
            ScanSessionIds(document.RootElement, "$", errors);
            ScanUnknownFields(document.RootElement, errors);
            Validate(spec, questDirectory, errors);
            return errors;
        }
    }

    /// <summary>Validates a bound spec (safe to reuse for hand-built fixtures in tests).</summary>
    public static void Validate(QuestSpec spec, string? questDirectory, List<string> errors)
    {
        CheckHeader(spec, questDirectory, errors);
        CheckCapabilities(spec.Capabilities, errors);
        CheckNpcs(spec.Npcs, errors);
        CheckSteps(spec, errors);
    }

    private static void CheckHeader(QuestSpec spec, string? questDirectory, List<string> errors)
    {
        if (spec.Schema != SchemaVersion)
            errors.Add($"schema must be {SchemaVersion}.");
        // The folder comparison only runs once the id is a valid slug.
        // TrimEndingDirectorySeparator lets "quests/lost-cat/" compare as "lost-cat".
        if (spec.Id == null || !Slug.IsMatch(spec.Id))
            errors.Add("id must be a lowercase kebab-case slug.");
        else if (questDirectory != null && spec.Id != Path.GetFileName(Path.TrimEndingDirectorySeparator(questDirectory)))
            errors.Add("id must equal the quest folder name.");
        if (string.IsNullOrWhiteSpace(spec.Title) || spec.Title.Length > MaxReplyLength)
            errors.Add("title is required (at most 60 characters).");
        if (spec.Phase != 1)
            errors.Add("phase must be 1; native quest integration (Phase 2) is gated (Quests/PHASE0.md, G5).");
    }

    private static void CheckCapabilities(string[]? capabilities, List<string> errors)
    {
        // A missing or empty list returns early, because the duplicate and dialogue-menu checks
        // below would otherwise dereference null or add noise.
        if (capabilities == null || capabilities.Length == 0)
        {
            errors.Add("capabilities must list at least one capability.");
            return;
        }
        foreach (string capability in capabilities)
        {
            // Each capability gets at most one message, checked in the order native, retired,
            // unknown. A retired name such as "overhead-line" reports its replacement rather than
            // "unknown".
            if (Native.Contains(capability))
                errors.Add($"capability '{capability}' writes native game state; Phase 1 quests are mod-owned.");
            else if (Retired.TryGetValue(capability ?? "", out string replacement))
                errors.Add($"capability '{capability}' is retired; use '{replacement}'.");
            else if (!Allowed.Contains(capability))
                errors.Add($"capability '{capability}' is unknown.");
        }
        // Duplicates use exact, case-sensitive comparison, so "Dialogue-Menu" next to
        // "dialogue-menu" is not a repeat here, but it is flagged as unknown above.
        if (capabilities.Distinct().Count() != capabilities.Length)
            errors.Add("capabilities must not repeat.");
        if (!capabilities.Contains(DialogueMenu))
            errors.Add("capabilities must include 'dialogue-menu' (how steps are presented).");
    }

    private static void CheckNpcs(Dictionary<string, QuestNpc> npcs, List<string> errors)
    {
        // A role count outside 1 to MaxNpcs stops the NPC checks entirely, so per-role errors only
        // appear once the count is valid.
        if (npcs == null || npcs.Count == 0 || npcs.Count > MaxNpcs)
        {
            errors.Add($"npcs must contain 1-{MaxNpcs} roles.");
            return;
        }

        // Holds normalized identity strings. Two roles resolving to the same person or the same
        // selector spot trip the duplicate error.
        var keys = new HashSet<string>();
        foreach ((string key, QuestNpc npc) in npcs)
        {
            string at = $"npcs.{key}";
            if (!Key.IsMatch(key))
                errors.Add($"{at}: key must be lowercase kebab-case.");
            // A null NPC still had its key checked above. The continue skips the role and identity
            // checks that would dereference it.
            if (npc == null)
            {
                errors.Add($"{at}: is null.");
                continue;
            }
            if (string.IsNullOrWhiteSpace(npc.Role))
                errors.Add($"{at}.role describes the person's role/place and is required.");
            // CheckIdentity returns null when the identity is unusable, and a null normalization
            // is never compared for duplicates.
            string normalized = CheckIdentity(npc.Identity, at, errors);
            if (normalized != null && !keys.Add(normalized))
                errors.Add($"{at}: identity duplicates another role; reuse one role key instead.");
        }
    }

    private static string? CheckIdentity(NpcIdentitySpec identity, string at, List<string> errors)
    {
        if (identity == null)
        {
            errors.Add($"{at}.identity is required.");
            return null;
        }
        // The kind comparison is exact and case-sensitive. Anything other than "person" or
        // "selector" falls through to the rejection below.
        if (identity.Kind == "person")
        {
            if (identity.PersonGuid == null || !Guid32.IsMatch(identity.PersonGuid))
            {
                errors.Add($"{at}.identity.personGuid must be a Person GUID from /quest-candidates.");
                return null;
            }
            if (identity.Prefab != null || identity.Near != null)
                errors.Add($"{at}.identity: person identities must not also carry selector fields.");
            // Normalizing strips hyphens and lowercases. So "ABCDEF01-2345-6789-ABCD-EF0123456789"
            // and "abcdef0123456789abcdef0123456789" count as the same person in the duplicate
            // check.
            return "person:" + identity.PersonGuid.Replace("-", "").ToLowerInvariant();
        }
        if (identity.Kind != "selector")
        {
            errors.Add($"{at}.identity.kind must be 'person' or 'selector' (unresolved identities cannot ship).");
            return null;
        }
        if (identity.PersonGuid != null)
            errors.Add($"{at}.identity: selector identities must not carry personGuid.");
        // No instance IDs - prefab must be a candidate key, no (Clone) suffix.
        if (string.IsNullOrWhiteSpace(identity.Prefab)
            || identity.Prefab.Contains("(Clone)")
            || int.TryParse(identity.Prefab, out _))
        {
            errors.Add($"{at}.identity.prefab must be a prefab key from /quest-candidates (no '(Clone)' or numeric IDs).");
        }
        if (string.IsNullOrWhiteSpace(identity.Scene))
            errors.Add($"{at}.identity.scene is required.");
        // float.IsFinite rejects NaN and infinities on each axis. A missing near is rejected as
        // well.
        if (identity.Near == null || !float.IsFinite(identity.Near.X) || !float.IsFinite(identity.Near.Y) || !float.IsFinite(identity.Near.Z))
            errors.Add($"{at}.identity.near must be a finite world position.");
        // Written as a negated greater-than so NaN also fails, because NaN > 0 is false. For
        // example, 25 passes and 25.1 fails.
        if (!(identity.Radius > 0f) || identity.Radius > MaxSelectorRadius)
            errors.Add($"{at}.identity.radius must be in (0, {MaxSelectorRadius}].");
        // The key is returned even when selector fields above failed. Coordinates use "0.#", so
        // 10.04 and 10.0 both render as "10", and selectors that close count as duplicates. A null
        // near leaves the coordinate parts empty.
        return $"selector:{identity.Prefab}|{identity.Scene}|{identity.Near?.X:0.#}|{identity.Near?.Y:0.#}|{identity.Near?.Z:0.#}";
    }

    private static void CheckSteps(QuestSpec spec, List<string> errors)
    {
        var steps = spec.Steps;
        // An invalid step count ends step validation, including the graph and unused-role checks.
        if (steps == null || steps.Length == 0 || steps.Length > MaxSteps)
        {
            errors.Add($"steps must contain 1-{MaxSteps} steps.");
            return;
        }

        var byId = new Dictionary<string, QuestStep>();
        foreach (var step in steps)
        {
            // Null steps and bad ids are skipped. That leaves byId smaller than steps, which later
            // suppresses the graph checks.
            if (step?.Id == null || !Key.IsMatch(step.Id))
            {
                errors.Add("steps[].id must be lowercase kebab-case.");
                continue;
            }
            // TryAdd keeps the first step with a given id, but later duplicates are still checked
            // individually below.
            if (!byId.TryAdd(step.Id, step))
                errors.Add($"steps.{step.Id}: duplicate id.");
            // The null-conditional compared to true treats a null npcs map as having no such role.
            if (step.Npc == null || spec.Npcs?.ContainsKey(step.Npc) != true)
                errors.Add($"steps.{step.Id}.npc must name a role in npcs.");
            if (step.Lines == null || step.Lines.Length == 0 || step.Lines.Length > MaxLines)
                errors.Add($"steps.{step.Id}.lines must contain 1-{MaxLines} lines.");
            else if (step.Lines.Any(line => string.IsNullOrWhiteSpace(line) || line.Length > MaxLineLength))
                errors.Add($"steps.{step.Id}.lines must be non-empty and at most {MaxLineLength} characters.");
            CheckReplies(step, errors);
            // A step with next "b" and completes true fails here. So does a step with no next and
            // completes false.
            if (step.Completes != (step.Next == null))   // exactly the final step completes
                errors.Add($"steps.{step.Id}: exactly the final step (no next) must complete the quest.");
        }
        if (byId.Count != steps.Length)
            return;                                       // already reported; graph checks need unique ids

        // Flow must be linear and acyclic: follow next-pointers from the first step exactly once.
        var visited = new HashSet<string>();
        // The walk starts at steps[0], so array order defines the first step. If next names no
        // step, GetValueOrDefault returns null and ends the walk. Example: a→b→a visits a, then b,
        // then meets a again and reports a loop at a.
        for (var step = steps[0]; step != null; step = step.Next == null ? null : byId.GetValueOrDefault(step.Next))
        {
            if (!visited.Add(step.Id))
            {
                errors.Add($"steps.{step.Id}: flow loops; Phase 1 flow is linear.");
                break;
            }
            // A dangling next is reported here because the walk itself stops quietly on a missing
            // target.
            if (step.Next != null && !byId.ContainsKey(step.Next))
                errors.Add($"steps.{step.Id}.next '{step.Next}' does not exist.");
        }
        // Any id never reached from the first step is reported, including steps only targeted from
        // other unreachable steps or left over after a loop stopped the walk.
        foreach (string id in byId.Keys.Where(id => !visited.Contains(id)))
            errors.Add($"steps.{id}: unreachable from the first step.");
        // Unused roles are dead spec.
        if (spec.Npcs != null)
            foreach (string key in spec.Npcs.Keys.Where(key => steps.All(step => step.Npc != key)))
                errors.Add($"npcs.{key}: role is not used by any step.");
    }

    private static void CheckReplies(QuestStep step, List<string> errors)
    {
        if (step.Replies == null)
            return;                                        // omitted → single Continue
        string at = $"steps.{step.Id}.replies";
        // An empty array is not the same as omission and is rejected. The early returns keep count
        // and text problems to one message per step.
        if (step.Replies.Length == 0 || step.Replies.Length > MaxReplies)
        {
            errors.Add($"{at} must contain 1-{MaxReplies} replies, or be omitted for a single Continue.");
            return;
        }
        if (step.Replies.Any(reply => string.IsNullOrWhiteSpace(reply) || reply.Length > MaxReplyLength))
        {
            errors.Add($"{at} must be non-empty and at most {MaxReplyLength} characters each.");
            return;
        }
        // Repeats are compared ignoring case, so "Yes" and "yes" are duplicates.
        if (step.Replies.Distinct(StringComparer.OrdinalIgnoreCase).Count() != step.Replies.Length)
            errors.Add($"{at} must not repeat.");
    }

    private static void ScanUnknownFields(JsonElement root, List<string> errors)
    {
        // A non-object root has no fields to check, so this scan adds nothing for it.
        if (root.ValueKind != JsonValueKind.Object)
            return;
        CheckFields(root, "$", RootFields, errors);
        // Descends only into the expected shapes: an object npcs map, object identities and near,
        // and object entries of the steps array. Other value kinds are skipped here.
        if (TryField(root, "npcs", out var npcs) && npcs.ValueKind == JsonValueKind.Object)
            foreach (var npc in npcs.EnumerateObject().Where(n => n.Value.ValueKind == JsonValueKind.Object))
            {
                CheckFields(npc.Value, $"npcs.{npc.Name}", NpcFields, errors);
                if (TryField(npc.Value, "identity", out var identity) && identity.ValueKind == JsonValueKind.Object)
                {
                    CheckFields(identity, $"npcs.{npc.Name}.identity", IdentityFields, errors);
                    if (TryField(identity, "near", out var near) && near.ValueKind == JsonValueKind.Object)
                        CheckFields(near, $"npcs.{npc.Name}.identity.near", new[] { "x", "y", "z" }, errors);
                }
            }
        // Step fields are reported under "steps[]" without an index, so these messages do not say
        // which step holds the field.
        if (TryField(root, "steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
            foreach (var step in steps.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.Object))
                CheckFields(step, "steps[]", StepFields, errors);
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case, consistent with how CheckFields
    /// accepts names.
    /// </summary>
    private static bool TryField(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        value = default;
        return false;
    }

    /// <summary>
    /// Session-ID names are skipped here so ScanSessionIds reports them only once. "evidence" gets
    /// its own message, and every other name gets the generic unknown-field message.
    /// </summary>
    private static void CheckFields(JsonElement element, string at, string[] allowed, List<string> errors)
    {
        foreach (var property in element.EnumerateObject())
            if (!allowed.Contains(property.Name, StringComparer.OrdinalIgnoreCase)
                && !SessionIdNames.Contains(property.Name.ToLowerInvariant()))   // session IDs reported by ScanSessionIds
                errors.Add(property.Name.Equals("evidence", StringComparison.OrdinalIgnoreCase)
                    ? $"{at}.evidence: not part of the spec; eligibility is observed live by GET /mod-quests."
                    : $"{at}.{property.Name}: unknown field; the spec holds only authored quest content.");
    }

    /// <summary>Rejects session-local ID fields anywhere in the document.</summary>
    private static void ScanSessionIds(JsonElement element, string path, List<string> errors)
    {
        // Array elements extend the path with their index, for example "$.steps[0]", so nested
        // hits report where they sit.
        if (element.ValueKind == JsonValueKind.Array)
        {
            int index = 0;
            foreach (var child in element.EnumerateArray())
                ScanSessionIds(child, $"{path}[{index++}]", errors);
            return;
        }
        if (element.ValueKind != JsonValueKind.Object)
            return;
        foreach (var property in element.EnumerateObject())
        {
            // Names are lowercased before comparison, so "InstanceId" and "INSTANCEID" are both
            // caught. The recursion still continues into the flagged value.
            if (SessionIdNames.Contains(property.Name.ToLowerInvariant()))
                errors.Add($"{path}.{property.Name}: session-local IDs must not be persisted; use a person or selector identity.");
            ScanSessionIds(property.Value, $"{path}.{property.Name}", errors);
        }
    }
}
