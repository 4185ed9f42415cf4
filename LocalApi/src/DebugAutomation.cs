/*
 * Records the active scene, the local player, the open dialogue step and every character whose
 * dialogue can start, then carries out debug commands only while that record still matches the
 * game. Capture writes the record into fields that Run and its helpers compare with live state,
 * and a mismatch is answered with a 409 ApiFailure. Capture has to be called before Run can act on
 * anything. The commands teleport the player, start a captured character's dialogue, advance the
 * dialogue, or take a shown choice.
 */
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.Dialogue;
using UnityEngine.SceneManagement;

namespace NivalisModdingToolkit;

internal sealed class DebugAutomation
{
    private readonly Dictionary<int, StartDialogueInteraction> targets = new();
    private string? snapshot;
    private int scene;
    private PlayerCharacter? observedPlayer;
    /// <summary>
    /// Native pointer of the step seen at capture; Step compares pointers, so it needs the same
    /// step object, not one with equal content.
    /// </summary>
    private IntPtr observedStep;
    private bool observedOpen;

    /// <summary>
    /// Each call issues a new SnapshotId and replaces the stored scene, player, dialogue step and
    /// targets, so only characters from the latest capture can be addressed.
    /// </summary>
    public object Capture()
    {
        snapshot = Guid.NewGuid().ToString("N");
        // Run compares this handle with the active scene's handle, not its name.
        scene = SceneManager.GetActiveScene().handle;
        observedPlayer = Player()?.Character;
        var dialogue = DialogueUI._instance;
        observedOpen = dialogue != null && dialogue._isOpen;
        // The step pointer is recorded only while dialogue is open; otherwise it is IntPtr.Zero.
        observedStep = observedOpen ? dialogue!._currentStepData?.Pointer ?? IntPtr.Zero : IntPtr.Zero;
        targets.Clear();
        var triggers = new List<object>();
        if (Character.instances is not null)
            foreach (var character in Character.instances)
            {
                // Skips characters whose object is not active in a valid, loaded scene.
                if (character == null || !Loaded(character)) continue;
                var dialogueInteraction = character.DialogueInteraction;
                if (!CanStart(dialogueInteraction)) continue;
                var id = character.GetInstanceID();
                // Keyed by instance ID, so a repeated ID keeps the last interaction seen.
                targets[id] = dialogueInteraction;
                triggers.Add(new { CharacterId = id, Name = character.name, Position = Position(character.transform.position) });
            }
        return new
        {
            SnapshotId = snapshot,
            Scene = SceneManager.GetActiveScene().name,
            PlayerAvailable = observedPlayer != null && Loaded(observedPlayer),
            PlayerPosition = observedPlayer == null ? null : Position(observedPlayer.transform.position),
            DialogueOpen = observedOpen,
            DialogueTargets = triggers
        };
    }

    // Carries out a command with what the latest capture recorded; whatever moved on since then is refused (409).
    public object Run(DebugCommand command)
    {
        // Case is ignored, so an id sent in upper-case hex still matches the lower-case "N" format
        // of 32 hex digits.
        if (!string.Equals(command.Snapshot, snapshot, StringComparison.OrdinalIgnoreCase))
            throw new ApiFailure(409, "SnapshotId is not the latest capture; call GET /debug again.");
        if (SceneManager.GetActiveScene().handle != scene) throw new ApiFailure(409, "The active scene changed since the capture; call GET /debug again.");
        // Any action other than the three named ones is treated as taking a choice, with
        // command.Choice passed to Step.
        var done = command.Action switch
        {
            "teleport" => Teleport(new UnityEngine.Vector3(command.X, command.Y, command.Z)),
            "start-dialogue" => StartDialogue(command.CharacterId),
            "advance-dialogue" => Step(null),
            _ => Step(command.Choice)
        };
        var dialogue = DialogueUI._instance;
        // PlayerPosition reads the player stored at capture, not whoever is local now.
        return new
        {
            command.Action, Done = done, DialogueOpen = dialogue != null && dialogue._isOpen,
            PlayerPosition = observedPlayer == null ? null : Position(observedPlayer.transform.position)
        };
    }

    private string Teleport(UnityEngine.Vector3 point)
    {
        // The player must still be loaded and be the very object that is local now, so a replaced
        // character is refused.
        if (observedPlayer == null || !Loaded(observedPlayer) || Player()?.Character != observedPlayer)
            throw new ApiFailure(409, "The observed local player is no longer there; call GET /debug again.");
        observedPlayer.Teleport(point);
        return $"Teleported {observedPlayer.name}.";
    }

    private string StartDialogue(int id)
    {
        if (!targets.TryGetValue(id, out var target)) throw new ApiFailure(404, $"Character {id} is not a dialogue target of the capture; use an id from GET /debug.");
        // The stored interaction is checked again, since it may have changed after the capture.
        if (!CanStart(target)) throw new ApiFailure(409, $"Character {id} can no longer start a dialogue; call GET /debug again.");
        var name = target.name;
        return target.StartDialogue() ? $"Started the dialogue of {name}." : $"The dialogue of {name} ended before any line.";
    }

    // Advances (choice null) or takes a shown choice, only while the dialogue is open at the step the capture saw.
    private string Step(int? choice)
    {
        var dialogue = DialogueUI._instance;
        var step = dialogue != null && dialogue._isOpen ? dialogue._currentStepData : null;
        // If no dialogue was open at capture, every step command is refused, even when one has
        // opened since.
        if (!observedOpen || step == null || step.Pointer != observedStep)
            throw new ApiFailure(409, "The dialogue is no longer open at the captured step; call GET /debug again.");
        // Reads _isOpen after the action, so it reports whether Advance or Choose closed the
        // dialogue.
        string Outcome(string did) => dialogue!._isOpen ? did + "." : did + "; the dialogue ended.";
        if (choice is not int index)
        {
            // A step with choices can only be left through a choice.
            if (step.Choices.Count > 0) throw new ApiFailure(409, "The step waits for a choice; use choose-dialogue.");
            dialogue!.Advance();
            return Outcome("Advanced the dialogue");
        }
        DialogueChoiceUI? shown = null;
        // Only active choice elements count; if several share the index, the last one wins.
        foreach (var candidate in dialogue!._choiceInstances)
            if (candidate != null && candidate._choiceIndex == index && candidate.gameObject.activeInHierarchy) shown = candidate;
        // With 3 choices, index 3 gives 404 even if some active element carries index 3, which
        // also keeps Choices[index] in range below.
        if (index >= step.Choices.Count || shown == null)
            throw new ApiFailure(404, $"Choice {index} is not one of the {step.Choices.Count} shown choices.");
        // A disabled choice is refused before Choose runs; Choose returning false is refused as
        // well.
        if (!step.Choices[index].Enabled || !dialogue.Choose(index)) throw new ApiFailure(409, $"Choice {index} cannot be taken.");
        return Outcome($"Chose {index} ({step.Choices[index].Text})");
    }

    /// <summary>
    /// Gives null when no PlayerManager instance exists.
    /// </summary>
    private static PlayerManager.Player? Player() =>
        Singleton<PlayerManager>.InstanceExist(out var manager) ? manager.LocalPlayer : null;

    /// <summary>
    /// Conditions run left to right, so CanInteract is only called once the target is loaded,
    /// enabled, idle and has a dialogue tree.
    /// </summary>
    private static bool CanStart(StartDialogueInteraction? target) =>
        target != null && Loaded(target) && target.isActiveAndEnabled && !target.dialogueInProgress && target.currentDialogueTree?.Value is not null &&
        target.CanInteract();

    /// <summary>
    /// activeInHierarchy also requires every parent to be active.
    /// </summary>
    private static bool Loaded(UnityEngine.Component component) =>
        component.gameObject.scene.IsValid() && component.gameObject.scene.isLoaded && component.gameObject.activeInHierarchy;

    private static object Position(UnityEngine.Vector3 point) => new { X = point.x, Y = point.y, Z = point.z };
}
