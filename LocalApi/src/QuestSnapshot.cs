/*
 * Builds a point-in-time summary of the quests the running game's QuestManager holds in its active
 * and completed dictionaries, with each quest's objectives and their displayed progress. Capture
 * hands both dictionaries to the local Collect, which for each entry gathers objectives from the
 * active, completed and paused sub-quest lists through CollectObjectives and appends one QuestRow
 * to a shared list. The local functions share that list and two skip counters with Capture, so a
 * failure on one quest or objective is logged through the supplied callback and counted while the
 * walk continues. The returned anonymous object lists quests ordered by quest number, then by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;

namespace NivalisModdingToolkit;

internal static class QuestSnapshot
{
    public static object Capture(Action<string> log)
    {
        var quests = new List<QuestRow>();
        var skipped = 0;
        var skippedObjectives = 0;
        // When no manager instance exists, both collections stay null, so Available is false,
        // Count is 0 and Quests is empty.
        var questManagerExisted = Singleton<QuestManager>.InstanceExist(out var questManager);
        var active = questManagerExisted ? questManager._activeQuests : null;
        var completed = questManagerExisted ? questManager._completedQuests : null;
        var questCollectionsAccessible = active is not null && completed is not null;
        // Both dictionaries must be present; if only one is, neither is read, so rows never come
        // from half the manager.
        if (active is not null && completed is not null)
        {
            Collect(active, "active");
            Collect(completed, "completed");
        }

        // Quest.ObjectName is the quest asset name, not the objective (SubQuest) asset name.

        return new
        {
            CapturedAt = DateTimeOffset.Now,
            Scope = "Runtime quests retained by QuestManager in its active and completed collections; excludes unstarted quest definitions. Objective progress is the native display text/value, not a completion percentage.",
            Available = questCollectionsAccessible,
            Skipped = skipped,
            SkippedObjectives = skippedObjectives,
            Count = quests.Count,
            Quests = quests.OrderBy(quest => quest.Number).ThenBy(quest => quest.Id).ToArray()
        };

        void Collect(
            Il2CppSystem.Collections.Generic.Dictionary<string, RuntimeQuest> source,
            string collection)
        {
            var entries = source.GetEnumerator();
            while (entries.MoveNext())
            {
                var entry = entries.Current!;
                // Any throw here, including the explicit missing-runtime check, drops only this
                // quest's row; rows already added stay, and objective failures are caught inside
                // CollectObjectives instead of reaching this catch.
                try
                {
                    var runtime = entry.Value;
                    if (runtime is null) throw new InvalidOperationException("Runtime quest is missing.");
                    var quest = runtime.Quest;
                    var objectives = new List<ObjectiveRow>();
                    // Objectives are appended active, then completed, then paused, each tagged
                    // with its list name; nothing re-sorts them, so that grouping is the order in
                    // the row.
                    CollectObjectives(runtime.ActiveSubQuests, "active", entry.Key, objectives);
                    CollectObjectives(runtime.CompletedSubQuests, "completed", entry.Key, objectives);
                    CollectObjectives(runtime.PausedSubQuests, "paused", entry.Key, objectives);

                    // A null quest definition still yields a row: state, number and pinned come
                    // from the runtime object, and the four definition fields are null.
                    quests.Add(new QuestRow(
                        entry.Key,
                        collection,
                        runtime.currentState.ToString(),
                        runtime.QuestNumber,
                        runtime.pinned,
                        quest == null ? null : quest.name,
                        quest == null ? null : quest.ArticyQuestGuid,
                        quest == null ? null : quest.Title,
                        quest == null ? null : quest.Description,
                        objectives.ToArray()));
                }
                catch (Exception ex)
                {
                    skipped++;
                    log($"Could not inspect {collection} quest {entry.Key}: {ex.Message}");
                }
            }
        }

        void CollectObjectives(
            Il2CppSystem.Collections.Generic.List<RuntimeQuest.SubQuestTrackerPair>? source,
            string collection,
            string questId,
            List<ObjectiveRow> result)
        {
            // A missing list adds nothing and is not counted as skipped.
            if (source is null) return;
            for (var index = 0; index < source.Count; index++)
            {
                try
                {
                    var pair = source[index];
                    var definition = pair.SubQuest;
                    if (definition is null) throw new InvalidOperationException("Objective definition is missing.");
                    var tracker = pair.Tracker;
                    var dialogue = definition.TryCast<DialogueQuest>();
                    var progress = new List<ProgressRow>();
                    // Progress is read only from initialized trackers; otherwise the objective
                    // gets an empty Progress array.
                    if (tracker is not null && tracker._IsInitialized_k__BackingField)
                    {
                        var lines = tracker.CurrentMultipleProgress;
                        // Multiple-progress lines take precedence: with two lines there, two
                        // ProgressRows are added and CurrentProgress is not read; with none or an
                        // empty array, the single CurrentProgress is used.
                        if (lines is not null && lines.Length > 0)
                        {
                            foreach (var line in lines) AddProgressLine(line);
                        }
                        else AddProgressLine(tracker.CurrentProgress);
                    }
                    // State and WasSkipped are null when there is no tracker, and the two dialogue
                    // fields are null unless the definition casts to DialogueQuest.
                    result.Add(new ObjectiveRow(
                        definition.articyId,
                        definition.GetIl2CppType().Name,
                        collection,
                        tracker?._State_k__BackingField.ToString(),
                        tracker is not null && tracker._IsInitialized_k__BackingField,
                        tracker?._WasSkipped_k__BackingField,
                        definition.ProgressText,
                        definition.ProgressDescription,
                        definition.TargetCount,
                        progress.ToArray(),
                        dialogue?.dialogueArticyGuid,
                        dialogue?.completeOnDialogueEnd));

                    // Null lines, and lines whose label and stringified value are both null, add
                    // no row.
                    void AddProgressLine(SubQuest.ProgressDisplayInfo line)
                    {
                        if (line is null) return;
                        var value = line.Value?.ToString();
                        if (line.Label is not null || value is not null) progress.Add(new ProgressRow(line.Label, value));
                    }
                }
                catch (Exception ex)
                {
                    // Only this objective is lost; the quest row is still added with its remaining
                    // objectives.
                    skippedObjectives++;
                    log($"Could not inspect {collection} objective {index} of quest {questId}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Positional records, so each constructor call above must pass arguments in exactly this
    /// parameter order.
    /// </summary>
    private sealed record QuestRow(string Id, string Collection, string State, int Number, bool Pinned, string? ObjectName, string? ArticyId, string? Title, string? Description, ObjectiveRow[] Objectives);
    private sealed record ObjectiveRow(string Id, string Type, string Collection, string? State, bool TrackerInitialized, bool? WasSkipped, string? Text, string? Description, int TargetCount, ProgressRow[] Progress, string? DialogueId, bool? CompleteOnDialogueEnd);
    private sealed record ProgressRow(string? Label, string? Value);
}
