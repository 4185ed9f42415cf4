using System;
using System.Collections.Generic;
using System.Linq;

namespace NivalisModdingToolkit;

// Resolves an authored NPC to a loaded character instance and checks it against
// the crowd eligibility gate. It re-pins the same instance while it stays
// eligible, and never guesses between several instances of one person.

// The per-quest pin table: a resolved role keeps its instance id while the same
// instance stays eligible, and re-resolves when the handle goes stale.
public sealed class QuestNpcResolver
{
    private readonly Dictionary<string, int> pins = new();

    public NpcResolution Resolve(string pinKey, NpcIdentitySpec identity,
        IReadOnlyList<NpcFacts> loaded)
    {
        var matches = loaded.Where(npc => Matches(identity, npc)).ToList();
        var eligible = matches.Where(npc => CrowdEligibility.QuestRoleRejection(npc) is null).ToList();
        // This count decides between "ineligible" and "absent" below: matches that fail the crowd
        // gate give "ineligible", and no matches at all give "absent".
        var rejected = matches.Count - eligible.Count;

        // The pin is reused only while its instance is still among the eligible matches, and this
        // is the only path that returns true for reuse.
        if (pins.TryGetValue(pinKey, out var pinned) && eligible.Any(npc => npc.InstanceId == pinned))
            return new("resolved", pinned, eligible.Count, rejected, true, null);
        // A stale or missing pin is dropped here, so an ambiguous, ineligible or absent result
        // leaves no pin behind.
        pins.Remove(pinKey);

        if (eligible.Count == 0)
            return new(rejected > 0 ? "ineligible" : "absent", null, 0, rejected, false,
                rejected > 0
                    ? "Matching characters are story NPCs, vendors, in conversation, or lack a head/name display."
                    : "No loaded character matches; travel to the scene or wait for the crowd to spawn.");

        // A Person GUID is the person, so more than one eligible instance is
        // ambiguous, never a guess; a selector takes the nearest eligible
        // instance, so the individual can differ between sessions.
        if (identity.Kind == "person" && eligible.Count > 1)
            return new("ambiguous", null, eligible.Count, rejected, false,
                "Several loaded characters share this Person GUID.");
        // Near is non-null here, because a selector only matches when Near is set and eligible is
        // non-empty. A person reaches this line with exactly one eligible instance.
        var chosen = identity.Kind == "person"
            ? eligible[0]
            : eligible.OrderBy(npc => Distance(identity.Near!, npc)).First();

        pins[pinKey] = chosen.InstanceId;
        return new("resolved", chosen.InstanceId, eligible.Count, rejected, false,
            identity.Kind == "selector"
                ? "Role selector: the individual can differ between sessions."
                : null);
    }

    public void Clear() => pins.Clear();

    /// <summary>
    /// Any other Kind matches nothing, so it resolves as "absent".
    /// </summary>
    private static bool Matches(NpcIdentitySpec identity, NpcFacts npc) =>
        identity.Kind switch
        {
            "person" => npc.PersonGuid is not null && identity.PersonGuid is not null
                        && Normalize(npc.PersonGuid) == Normalize(identity.PersonGuid),
            "selector" => identity.Near is not null
                        && string.Equals(npc.PrefabKey, identity.Prefab, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(npc.Scene, identity.Scene, StringComparison.Ordinal)
                        && Distance(identity.Near, npc) <= identity.Radius,
            _ => false,
        };

    /// <summary>
    /// Hyphens and case are ignored, so "12-AB" and "12ab" compare equal.
    /// </summary>
    private static string Normalize(string guid) => guid.Replace("-", "").ToLowerInvariant();

    private static float Distance(Point point, NpcFacts npc)
    {
        var dx = point.X - npc.X;
        var dy = point.Y - npc.Y;
        var dz = point.Z - npc.Z;
        // Euclidean distance, e.g. dx=3, dy=4, dz=0 gives 5. The radius test above includes the
        // boundary.
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
