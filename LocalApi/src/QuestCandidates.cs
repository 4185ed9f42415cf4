/*
 * Collects quest-relevant facts about live characters and builds a diagnostics snapshot from them.
 * Read walks Character.instances and keeps characters that are active in a valid, loaded scene. It
 * turns each one into an NpcFacts through Facts. A character whose facts throw is counted and
 * logged, and the scan goes on. Capture builds on Read: it adds distance from the local player and
 * the crowd eligibility verdict, then sorts rows nearest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using UnityEngine;

namespace NivalisModdingToolkit;

internal static class QuestCandidates
{
    public static List<NpcFacts> Read(Action<string> log, out int skipped)
    {
        List<NpcFacts> values = [];
        skipped = 0;
        // A null instance list gives an empty result with zero skipped.
        if (Character.instances == null) return values;

        foreach (Character character in Character.instances)
        {
            if (character == null) continue;
            GameObject gameObject = character.gameObject;
            // Characters filtered out here are dropped silently and are not counted in skipped,
            // which counts only read failures.
            if (!gameObject.activeInHierarchy || !gameObject.scene.IsValid() || !gameObject.scene.isLoaded) continue;
            try { values.Add(Facts(character)); }
            catch (Exception exception)
            {
                skipped++;
                log($"Could not read quest facts for {gameObject.name}: {exception.Message}");
            }
        }
        return values;
    }

    public static object Capture(Action<string> log)
    {
        List<NpcFacts> facts = Read(log, out int skipped);
        Vector3? player = PlayerPosition();
        var npcs = facts.Select(npc => new
        {
            npc.InstanceId,
            npc.ObjectName,
            npc.PrefabKey,
            npc.Scene,
            Position = new Point(npc.X, npc.Y, npc.Z),
            DistanceFromPlayer = player == null ? (float?)null : Vector3.Distance(player.Value, new Vector3(npc.X, npc.Y, npc.Z)),
            Identity = npc.PersonGuid == null
                ? new { Kind = "selector", PersonGuid = (string?)null, Prefab = npc.PrefabKey, npc.Scene }
                : new { Kind = "person", PersonGuid = npc.PersonGuid, Prefab = (string?)null, Scene = (string?)null },
            npc.PersonAsset,
            npc.TechnicalName,
            npc.HasStory,
            npc.Vendor,
            npc.InConversation,
            npc.HasDialogueInteraction,
            npc.Working,
            Eligible = CrowdEligibility.QuestRoleRejection(npc) == null,
            Rejection = CrowdEligibility.QuestRoleRejection(npc)
        })
            .OrderBy(row => row.DistanceFromPlayer ?? float.MaxValue)
            .ThenBy(row => row.InstanceId)
            .ToArray();
        return new
        {
            CapturedAt = DateTimeOffset.Now,
            ActiveScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
            Scope = "Active Nivalis.Character objects in loaded scenes. InstanceId is session-local diagnostics only; persist Identity. Eligibility uses the Click-to-Hello crowd rule.",
            PlayerPosition = player is null ? null : new Point(player.Value.x, player.Value.y, player.Value.z),
            Skipped = skipped,
            Count = npcs.Length,
            EligibleCount = npcs.Count(row => row.Eligible),
            PersonCount = npcs.Count(row => row.Identity.Kind == "person"),
            Npcs = npcs
        };
    }

    private static NpcFacts Facts(Character npc)
    {
        CharacterNameDisplay? display = npc.NameDisplay;
        Person? person = display == null ? null : display.person;
        CharacterCommunication? communication = npc.Communication;
        // A blank or whitespace GUID is stored as null, so that character gets a selector identity
        // rather than a person one.
        string? personGuid = person == null ? null : person.Guid;
        Vector3 position = npc.transform.position;
        return new NpcFacts(
            npc.GetInstanceID(),
            npc.gameObject.name,
            npc.gameObject.scene.name,
            position.x, position.y, position.z,
            string.IsNullOrWhiteSpace(personGuid) ? null : personGuid,
            person == null ? null : person.name,
            person == null ? null : person.articyTechnicalName,
            display != null,
            communication != null && communication.Head != null,
            display != null && display.hasStory,
            npc.Vendor != null || npc.PooledVendor != null,
            communication != null && (communication.IsConversation || communication.IsPlayerDialogue),
            npc.DialogueInteraction != null,
            display != null && display.IsWorking());
    }

    internal static Vector3? PlayerPosition()
    {
        // Null when no PlayerManager singleton exists or there is no local player character.
        if (!Singleton<PlayerManager>.InstanceExist(out PlayerManager? players)) return null;
        PlayerCharacter? player = players.LocalPlayer?.Character;
        return player == null ? null : player.transform.position;
    }
}
