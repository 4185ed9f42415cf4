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
    private IntPtr observedStep;
    private bool observedOpen;

    /// <summary>
    /// Each call issues a new SnapshotId and replaces the stored scene, player, dialogue step and
    /// targets, so only characters from the latest capture can be addressed.
    /// </summary>
    public object Capture()
    {
        snapshot = Guid.NewGuid().ToString("N");
        scene = SceneManager.GetActiveScene().handle;
        var player = Player();
        observedPlayer = player?.Character;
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

    private static PlayerManager.Player? Player() =>
        Singleton<PlayerManager>.InstanceExist(out var manager) ? manager.LocalPlayer : null;

    private static bool CanStart(StartDialogueInteraction? target) =>
        target != null && Loaded(target) && target.isActiveAndEnabled && !target.dialogueInProgress && target.currentDialogueTree?.Value is not null &&
        target.CanInteract();

    private static bool Loaded(UnityEngine.Component component) =>
        component.gameObject.scene.IsValid() && component.gameObject.scene.isLoaded && component.gameObject.activeInHierarchy;

    private static object Position(UnityEngine.Vector3 point) => new { X = point.x, Y = point.y, Z = point.z };
}
