/*
 * Builds a one-off snapshot of every Nivalis character in the loaded scenes. Each character
 * becomes a row holding its position, scene, hierarchy path, distance from the main camera and,
 * when it has one, its head's hierarchy path. Characters are read one at a time, so an error on
 * one is counted and logged and the rest are still captured. Rows are then sorted nearest first.
 */
using il2cpp = Il2CppInterop.Runtime;
using Nivalis;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NivalisModdingToolkit
{
    internal static class NpcReader
    {
        public static NpcSnapshot Capture(bool includeInactive, System.Action<string> log)
        {
            var rows = new System.Collections.Generic.List<NpcRow>();
            var camera = Camera.main;
            var errors = 0;

            // FindObjectsOfTypeAll also returns inactive objects and assets, so the scene check
            // below is what drops prefab assets, whose scene is not a valid loaded one.
            foreach (var value in Resources.FindObjectsOfTypeAll(il2cpp.Il2CppType.Of<Character>()))
            {
                var character = value.Cast<Character>();
                if (character == null) continue;

                var go = character.gameObject;
                var scene = go.scene;
                if (!scene.IsValid() || !scene.isLoaded) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;

                // Catching here keeps one unreadable character from aborting the capture; the
                // error count goes into the snapshot.
                try
                {
                    var p = character.transform.position;
                    var communication = character.Communication;
                    var head = communication == null ? null : communication.Head;
                    rows.Add(new NpcRow(
                        character.GetInstanceID(), go.name, scene.name, scene.handle,
                        HierarchyPath(character.transform), character.Type.ToString(),
                        go.activeInHierarchy, character.enabled,
                        new Point(p.x, p.y, p.z),
                        camera == null ? null : Vector3.Distance(camera.transform.position, p),
                        character.DialogueInteraction != null,
                        head == null ? null : HierarchyPath(head)));
                }
                catch (System.Exception error)
                {
                    errors++;
                    log($"Could not inspect NPC {go.name}: {error.Message}");
                }
            }

            // With no main camera every distance is null and maps to float.MaxValue, so the order
            // falls back to scene name and then instance ID.
            return new NpcSnapshot(
                System.DateTimeOffset.Now,
                SceneManager.GetActiveScene().name,
                "Nivalis.Character objects in all loaded scenes, including persistent objects; prefab assets excluded",
                includeInactive,
                errors,
                rows.Count,
                rows.OrderBy(row => row.DistanceFromCamera ?? float.MaxValue)
                    .ThenBy(row => row.Scene)
                    .ThenBy(row => row.InstanceId)
                    .ToArray());
        }

        /// <summary>
        /// Walks up to the root and then reverses, giving a root-first path such as
        /// "Root[0]/Town[2]/Npc[5]", where sibling indexes tell apart children with the same name.
        /// </summary>
        private static string HierarchyPath(Transform transform)
        {
            var parts = new System.Collections.Generic.List<string>();
            for (var current = transform; current != null; current = current.parent)
                parts.Add($"{current.name}[{current.GetSiblingIndex()}]");
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
