/*
 * Keeps the targets last passed to Show and projects each target NPC into screen space, half a
 * unit above its head, or above its transform when it has no head. Draw labels those points during
 * OnGUI, and Describe reports the same points.
 */
using Nivalis;
using UnityEngine;

namespace NivalisModdingToolkit;

/// <summary>A label over each NPC the player should talk to next, drawn at its screen point.</summary>
public sealed class QuestMarker : IQuestMarker
{
    private IReadOnlyList<QuestTarget> targets = [];

    public void Show(IReadOnlyList<QuestTarget> targets) => this.targets = targets;

    public void Clear() => targets = [];

    private IEnumerable<(QuestTarget Target, Vector3 Point)> Placed()
    {
        var camera = Camera.main;
        if (camera == null) yield break;
        foreach (var target in targets)
        {
            if (Npc(target.InstanceId) is not { } npc) continue;
            var head = npc.Communication?.Head;
            var point = camera.WorldToScreenPoint((head != null ? head.position : npc.transform.position) + Vector3.up * 0.5f);
            // A point with z at or below zero is behind the camera and is skipped.
            if (point.z > 0) yield return (target, point);
        }
    }

    /// <summary>
    /// The instance list is copied before it is searched.
    /// </summary>
    internal static Character? Npc(int instanceId) =>
        Character.instances?.ToArray().FirstOrDefault(c => c != null && c.GetInstanceID() == instanceId);

    public void Draw()
    {
        foreach (var (target, point) in Placed())
            GUI.Label(new Rect(point.x - 60, Screen.height - point.y - 24, 120, 24), $"▼ {target.QuestId}: {target.Role}");
    }

    public object? Describe() => targets.Count == 0 ? null : Placed().Select(placed => new
    {
        placed.Target.QuestId, placed.Target.StepId, placed.Target.Role, placed.Target.InstanceId,
        ScreenX = placed.Point.x, ScreenY = placed.Point.y,
    }).ToArray();
}
