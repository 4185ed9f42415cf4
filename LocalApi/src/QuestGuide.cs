/*
 * Chooses which live NPCs to mark for current quest steps and hands them to a quest marker. Update
 * recomputes Targets with Select and shows them. Refresh re-shows the stored targets without
 * recomputing, and Clear empties both the list and the marker.
 */
using System;
using System.Collections.Generic;
namespace NivalisModdingToolkit;

/// <summary>A current quest step resolved to one live NPC instance.</summary>
public sealed record QuestTarget(string QuestId, string StepId, string Role, int InstanceId);

public sealed class QuestGuide
{
    private readonly IQuestMarker marker;
    public IReadOnlyList<QuestTarget> Targets { get; private set; } = Array.Empty<QuestTarget>();

    public QuestGuide(IQuestMarker marker)
    {
        this.marker = marker;
    }

    public void Update(bool inGameplay, QuestSession session,
        IEnumerable<(QuestRoleMatch Binding, NpcResolution Resolution)> bindings)
    {
        Targets = Select(inGameplay, session, bindings);
        marker.Show(Targets);
    }

    public void Refresh() => marker.Show(Targets);

    public void Clear()
    {
        Targets = Array.Empty<QuestTarget>();
        marker.Clear();
    }

    public object? Describe() => marker.Describe();

    public static IReadOnlyList<QuestTarget> Select(bool inGameplay, QuestSession session,
        IEnumerable<(QuestRoleMatch Binding, NpcResolution Resolution)> bindings)
    {
        // Outside gameplay, or with no session epoch, there are no targets at all.
        if (!inGameplay || session.Epoch == null) return Array.Empty<QuestTarget>();
        List<QuestTarget> values = [];
        foreach ((QuestRoleMatch binding, NpcResolution resolution) in bindings)
        {
            QuestStep? step = session.CurrentStep(binding.QuestId);
            // A binding counts only when its quest's current step has an id, that step's NPC is
            // the binding's role, and the resolution status is resolved. A resolved entry without
            // an instance id is dropped as well.
            if (step?.Id == null || step.Npc != binding.Role || resolution.Status != "resolved") continue;
            if (resolution.InstanceId is { } instanceId)
                values.Add(new QuestTarget(binding.QuestId, step.Id, binding.Role, instanceId));
        }
        return values;
    }
}
