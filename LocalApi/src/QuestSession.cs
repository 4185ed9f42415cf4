using System.Text.Json;

namespace NivalisModdingToolkit;

/// <summary>
/// The escort state machine: per loaded quest, the step the player is on right now.
/// Only two things may move it, finishing a dialogue this class gave out, or save
/// data.
/// </summary>
public sealed class QuestSession
{
    public const string DefaultReply = "Continue";

    private readonly Dictionary<string, QuestProgress> progress =
        new(StringComparer.Ordinal);
    private Dictionary<string, QuestSpec> specs = new(StringComparer.Ordinal);
    private long revision;

    /// <summary>
    /// Which profile these are in, or null for before the game is up. Saving
    /// writes this down and restoring brings it back.
    /// </summary>
    public string? Epoch { get; private set; }

    /// <summary>The quests to run. Quests without an id are left out.</summary>
    public void SetSpecs(IEnumerable<QuestSpec> valid)
    {
        specs = valid
            .Where(spec => spec.Id is not null)
            .ToDictionary(spec => spec.Id!, StringComparer.Ordinal);
        // Copied with ToList because removing from the dictionary while enumerating its keys
        // throws.
        foreach (var id in progress.Keys.ToList())
        {
            if (!Fits(id, progress[id])) progress.Remove(id);
        }
        revision++;
    }

    /// <summary>A save only restores onto the quest it was written for.</summary>
    private bool Fits(string questId, QuestProgress state)
    {
        if (!specs.TryGetValue(questId, out var spec)) return false;
        if (state.StepId is null) return true;
        var step = Step(spec, state.StepId);
        // A save marked completed only fits when its step is one that completes the quest.
        return step is not null && (!state.Completed || step.Completes);
    }

    /// <summary>
    /// Gate everything to one gameplay profile. A new profile is an empty start,
    /// never someone else's progress, and leaving the game forgets the last one.
    /// True when a DIFFERENT profile had progress that was dropped, the caller's one
    /// chance to say so.
    /// </summary>
    public bool SetEpoch(string? epoch)
    {
        if (epoch == Epoch) return false;
        // Going from no profile into one also drops any progress and reports it.
        var hadProgress = progress.Count > 0;
        progress.Clear();
        Epoch = epoch;
        revision++;
        return hadProgress;
    }

    /// <summary>
    /// Wins the NPC whose quest already has progress, else the first by quest id; an NPC
    /// that owns the current step speaks it, else the one whose step came just before
    /// gives a reminder. Empty means nothing to say.
    /// </summary>
    public QuestConversation Begin(IReadOnlyCollection<QuestRoleMatch> roles)
    {
        // No quest speaks from the title screen.
        if (Epoch is null) return QuestConversation.None("no-gameplay");
        var offered = roles
            .Where(match => specs.ContainsKey(match.QuestId))
            .OrderBy(match => progress.ContainsKey(match.QuestId) ? 0 : 1)
            .ThenBy(match => match.QuestId, StringComparer.Ordinal)
            .ToList();
        foreach (var match in offered)
        {
            var step = CurrentStep(match.QuestId);
            if (step?.Npc == match.Role) return Conversation("step", match, step, step.Lines, step.Replies, true);
        }
        foreach (var match in offered)
        {
            var state = State(match.QuestId);
            if (state.Completed || state.StepId is null) continue;
            // The step just before is the one whose Next is the current step; it repeats only its
            // last line and does not advance.
            var back = specs[match.QuestId].Steps.FirstOrDefault(step => step.Next == state.StepId);
            if (back?.Npc == match.Role)
            {
                return Conversation(
                    "reminder", match, back, new[] { back.Lines[^1] }, null, false);
            }
        }
        return QuestConversation.None(roles.Count == 0 ? "not-a-quest-npc" : "nothing-to-say");
    }

    private QuestConversation Conversation(string kind, QuestRoleMatch match, QuestStep step,
        string[] lines, string[]? replies, bool advances) => new(kind, match.QuestId, step.Id,
        match.Role, lines, replies is { Length: > 0 } sent ? sent : new[] { DefaultReply }, advances, revision);

    /// <summary>
    /// The ONLY thing that moves a quest forward, so saves and dialogue cannot disagree.
    /// A conversation that is stale, or grants nothing, does nothing. What it returned is
    /// what tells the walkthrough the step was done rather than taken away.
    /// </summary>
    public string Finish(QuestConversation conversation)
    {
        // Reminders and empty conversations come back as their own kind, without checking the
        // revision.
        if (!conversation.Advances || conversation.QuestId is null)
        {
            // Nothing to move, so it goes back as what it was given.
            return conversation.Kind;
        }
        // Begin stamps the revision it saw, and every change (specs, profile, reset, another
        // finish) bumps it, so a conversation handed out before any of those is rejected here.
        if (conversation.Revision != revision || Epoch is null) return "stale";
        var step = CurrentStep(conversation.QuestId);
        // Still guards against a step that has moved on, so finishing the same conversation twice
        // advances only once.
        if (step is null || step.Id != conversation.StepId) return "stale";
        // A completing step keeps its own id with Completed set; any other step moves to its Next.
        progress[conversation.QuestId] = step.Completes
            ? new QuestProgress(step.Id, true)
            : new QuestProgress(step.Next, false);
        revision++;
        return step.Completes ? "completed" : "step-done";
    }

    /// <summary>Back to the start. The player can re-walk the same npcs in a session.</summary>
    public void Reset(string? questId)
    {
        if (questId is null) progress.Clear();
        else progress.Remove(questId);
        revision++;
    }

    public QuestProgress State(string questId) => progress.GetValueOrDefault(questId) ?? new(null, false);

    /// <summary>The step the player is on right now, or null once they have finished.</summary>
    public QuestStep? CurrentStep(string questId)
    {
        if (!specs.TryGetValue(questId, out var spec)) return null;
        var state = State(questId);
        if (state.Completed) return null;
        // No step id means not started yet, so the quest begins at its first step.
        return state.StepId is not null ? Step(spec, state.StepId) : spec.Steps[0];
    }

    public string? NextRole(string questId) => CurrentStep(questId)?.Npc;

    /// <summary>Json, so a later version adds fields without breaking old saves.</summary>
    public string Serialize() => JsonSerializer.Serialize(new SavedSession(
        Epoch,
        progress.ToDictionary(pair => pair.Key, pair => new SavedProgress(pair.Value.StepId, pair.Value.Completed))));

    public static QuestSession Restore(string? state)
    {
        var session = new QuestSession();
        if (string.IsNullOrEmpty(state)) return session;
        try
        {
            var saved = JsonSerializer.Deserialize<SavedSession>(state);
            // Restored progress is not checked against any quest here; it is pruned only when
            // SetSpecs runs.
            if (saved?.Quests is null) return session;
            session.Epoch = saved.Epoch;
            foreach (var (questId, value) in saved.Quests)
            {
                session.progress[questId] = new QuestProgress(value.StepId, value.Completed);
            }
        }
        catch (JsonException) { /* one bad save must not take the world with it */ }
        return session;
    }

    private static QuestStep? Step(QuestSpec spec, string? id) =>
        spec.Steps.FirstOrDefault(step => step.Id == id);

    private sealed record SavedSession(string? Epoch, Dictionary<string, SavedProgress>? Quests);

    private sealed record SavedProgress(string? StepId, bool Completed);
}
