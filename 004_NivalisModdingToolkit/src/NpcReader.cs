using Il2CppInterop.Runtime;
using Nivalis;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NivalisModdingToolkit;

internal static class NpcReader
{
    public static NpcSnapshot Capture(bool includeInactive, Action<string> log)
    {
        var rows = new List<NpcRow>();
        var camera = Camera.main;
        var skipped = 0;
        // This also returns inactive objects and assets; the scene check below drops anything not
        // in a loaded scene, such as prefab assets.
        var objects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Character>());
        for (var i = 0; i < objects.Length; i++)
        {
            var character = objects[i].Cast<Character>();
            if (character == null) continue;
            var gameObject = character.gameObject;
            var scene = gameObject.scene;
            if (!scene.IsValid() || !scene.isLoaded) continue;
            if (!includeInactive && !gameObject.activeInHierarchy) continue;
            // A character that throws is counted in skipped and logged, and the rest of the
            // capture continues.
            try
            {
                var position = character.transform.position;
                var communication = character.Communication;
                var head = communication == null ? null : communication.Head;
                rows.Add(new NpcRow(
                    character.GetInstanceID(),
                    gameObject.name,
                    scene.name,
                    scene.handle,
                    HierarchyPath(character.transform),
                    character.Type.ToString(),
                    gameObject.activeInHierarchy,
                    character.enabled,
                    new(position.x, position.y, position.z),
                    camera == null ? null : Vector3.Distance(camera.transform.position, position),
                    character.DialogueInteraction != null,
                    head == null ? null : HierarchyPath(head)));
            }
            catch (Exception exception)
            {
                skipped++;
                log("Could not inspect NPC " + gameObject.name + ": " + exception.Message);
            }
        }
        // Unknown distances sort last; scene name and instance ID break ties so the order stays
        // stable between snapshots.
        var sorted = rows
            .OrderBy(row => row.DistanceFromCamera ?? float.MaxValue)
            .ThenBy(row => row.Scene)
            .ThenBy(row => row.InstanceId)
            .ToArray();
        return new(DateTimeOffset.Now, SceneManager.GetActiveScene().name,
            "Nivalis.Character objects in all loaded scenes, including persistent objects; prefab assets excluded",
            includeInactive, skipped, sorted.Length, sorted);
    }

    /// <summary>
    /// Builds a root-first path such as "Root[0]/Npc[3]"; sibling indexes tell same-named siblings
    /// apart.
    /// </summary>
    private static string HierarchyPath(Transform transform)
    {
        var parts = new List<string>();
        for (var current = transform; current != null; current = current.parent)
            parts.Add($"{current.name}[{current.GetSiblingIndex()}]");
        parts.Reverse();
        return string.Join("/", parts);
    }
}

public sealed record Point(float X, float Y, float Z);

public sealed record NpcRow(
    int InstanceId,
    string ObjectName,
    string Scene,
    int SceneHandle,
    string HierarchyPath,
    string CharacterType,
    bool Active,
    bool ComponentEnabled,
    Point Position,
    float? DistanceFromCamera,
    bool HasDialogueInteraction,
    string? HeadTransformPath);
