/*
 * Each frame this module reloads quest specs when the deployed folder changes and resolves every
 * quest role to an NPC in the scene. It starts a step's conversation when the player left-clicks a
 * resolved NPC or a talk command arrives on the runtime channel, then publishes a JSON status
 * through that channel. Progress comes from and goes back to the host's saved state, and is tied
 * to an epoch taken from the local character's instance id. Initialize must run before Update,
 * because guide and runner stay null until then. The runner gets session.Finish as its completion
 * callback.
 */
using System.Text.Json;
using Nivalis;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

[assembly: NivalisModdingToolkit.ToolkitModule("click-to-hello", "Click-to-Hello",
    NivalisModdingToolkit.ToolkitModuleSettings.DefaultContractVersion)]

namespace NivalisModdingToolkit;

/// <summary>
/// The quest playback runtime: loads deployed specs, resolves their roles, plays a step's lines in the
/// game's dialogue menu when a resolved NPC is clicked (or on a talk command) and publishes its status.
/// </summary>
public sealed class ClickToHelloModule : IFeatureModule, IReloadableModule
{
    private static string Folder => DeployedQuest.Folder(ToolkitPaths.Data);

    private readonly QuestNpcResolver resolver = new();
    private readonly QuestMarker marker = new();
    private QuestSession session = new();
    private QuestGuide guide = null!;
    private QuestConversationRunner runner = null!;
    private Action<string> log = _ => { };
    private IReadOnlyList<QuestSpec> specs = [];
    /// <summary>
    /// One entry per (quest, role) pair across all loaded specs, rebuilt every frame, so a role can
    /// move to another NPC between frames.
    /// </summary>
    private List<(QuestRoleMatch Binding, NpcResolution Resolution)> bindings = [];
    /// <summary>
    /// Folder signature at the last load; LoadSpecs rereads the specs only when it differs.
    /// </summary>
    private string? signature;
    private string? lastEvent;
    /// <summary>
    /// Echoes the command's nonce with its result, so a caller can match a published result to the
    /// command it sent.
    /// </summary>
    private object? lastCommand;

    public void Configure(ModuleServices services) { }

    public void Initialize(Action<string> log, string? state)
    {
        this.log = log;
        session = QuestSession.Restore(state);
        guide = new QuestGuide(marker);
        runner = new QuestConversationRunner(new NativeDialoguePresenter(), session.Finish);
    }

    public string? CaptureState() => session.Serialize();

    public void Update()
    {
        LoadSpecs();
        // Player is null when the PlayerManager singleton is absent or has no local character, and
        // that alone means not in gameplay.
        var player = Singleton<PlayerManager>.InstanceExist(out var players) ? players.LocalPlayer?.Character : null;
        var inGameplay = player != null;
        // The epoch is the character's instance id, or null outside gameplay, so leaving gameplay
        // or changing character can make SetEpoch report dropped progress.
        if (session.SetEpoch(inGameplay ? player!.GetInstanceID().ToString() : null)) lastEvent = "progress-dropped";
        var loaded = QuestCandidates.Read(log, out _);
        // Each role resolves under a key of quest id and role, e.g. spec "q1" with role "guard"
        // gives "q1/guard".
        bindings = specs.SelectMany(spec => spec.Npcs!.Select(pair => (new QuestRoleMatch(spec.Id!, pair.Key),
            resolver.Resolve(spec.Id + "/" + pair.Key, pair.Value.Identity!, loaded)))).ToList();
        guide.Update(inGameplay, session, bindings);
        // At most one queued command line is consumed per frame.
        if (QuestRuntimeChannel.Take() is { } line && QuestCommand.FromLine(line) is { } command) Run(command);
        // A click counts only over no UI element, with a ray of up to 500 units hitting a collider
        // that has a Character in its parents; Talk gives null for a non-quest NPC, so lastEvent
        // keeps its old value.
        if (inGameplay && Mouse.current.leftButton.wasPressedThisFrame && EventSystem.current?.IsPointerOverGameObject() != true &&
            Camera.main is { } camera &&
            Physics.Raycast(camera.ScreenPointToRay(Mouse.current.position.ReadValue()), out var hit, 500f) &&
            hit.collider.GetComponentInParent<Character>() is { } clicked)
            lastEvent = Talk(clicked.GetInstanceID()) ?? lastEvent;
        if (runner.Update() is { } result) lastEvent = result;
        Publish(inGameplay);
    }

    private void LoadSpecs()
    {
        var current = DeployedQuest.Signature(Folder);
        if (current == signature) return;
        signature = current;
        // Only specs marked valid are kept.
        specs = DeployedQuest.LoadAll(Folder, log).Where(quest => quest.Valid).Select(quest => quest.Spec).ToArray();
        session.SetSpecs(specs);
        log($"Quest specs loaded: {specs.Count}.");
    }

    private void Run(QuestCommand command)
    {
        string result;
        // If no binding matches, FirstOrDefault gives a default entry whose resolution fails the
        // pattern, so the result is "role-not-resolved"; a resolved NPC whose Talk gives null
        // yields "nothing".
        if (command.Action == "talk")
            result = bindings.FirstOrDefault(b => b.Binding == new QuestRoleMatch(command.Quest!, command.Role!)).Resolution is
                { InstanceId: { } id } ? Talk(id) ?? "nothing" : "role-not-resolved";
        else
        {
            // Any action other than talk resets; the running conversation is aborted first so it
            // does not go on over cleared progress.
            runner.Abort();
            session.Reset(command.Quest);
            result = "reset";
        }
        lastEvent = result;
        lastCommand = new { command.Nonce, command.Action, command.Quest, command.Role, Result = result };
    }

    /// <summary>Begins the conversation of the NPC with that instance id, as a click on it does; null when it is not a quest NPC.</summary>
    private string? Talk(int instanceId)
    {
        // One NPC can fill roles in several quests, and all of those roles go to session.Begin
        // together.
        var roles = bindings.Where(b => b.Resolution.Status == "resolved" && b.Resolution.InstanceId == instanceId)
            .Select(b => b.Binding).ToArray();
        if (roles.Length == 0) return null;
        // A null from runner.Start means the conversation began and is reported as "started";
        // otherwise the runner's own message is returned.
        return runner.Start(session.Begin(roles), QuestMarker.Npc(instanceId)!) ?? "started";
    }

    private void Publish(bool inGameplay) => QuestRuntimeChannel.Publish(JsonSerializer.Serialize(new
    {
        PublishedAt = Time.realtimeSinceStartup,
        session.Epoch,
        InGameplay = inGameplay,
        LastEvent = lastEvent,
        LastCommand = lastCommand,
        Menu = runner.Describe(),
        Marker = guide.Describe(),
        Hold = runner.DescribeHold(),
        Persistence = "session-only: progress lives until the game closes or the player changes",
        Quests = specs.Select(spec =>
        {
            var unresolved = bindings.Where(b => b.Binding.QuestId == spec.Id && b.Resolution.Status != "resolved").Select(b => b.Binding.Role).ToArray();
            // Outside gameplay the reason is always "Not in gameplay."; in gameplay with role
            // "guard" unresolved it is "Unresolved roles: guard"; only a null reason makes the
            // quest playable.
            var reason = !inGameplay ? "Not in gameplay." : unresolved.Length > 0 ? "Unresolved roles: " + string.Join(", ", unresolved) : null;
            return new { spec.Id, Playable = reason == null, Reason = reason, Step = session.CurrentStep(spec.Id!)?.Id, session.State(spec.Id!).Completed };
        }).ToArray(),
    }));

    public void OnGUI() => marker.Draw();

    public void Dispose()
    {
        // Null checks let Dispose run even when Initialize never did.
        runner?.Abort();
        guide?.Clear();
        // Publishing null replaces the last status, so no stale state is left on the channel.
        QuestRuntimeChannel.Publish(null!);
    }
}
