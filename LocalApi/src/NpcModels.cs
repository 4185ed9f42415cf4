namespace NivalisModdingToolkit
{
    /// <summary>
    /// Read-only scene inventory for the open-world NPC projects. Rows intentionally stop other
    /// mods at Unity-object scope; they do not expose component references, save identities, or a
    /// mutation seam.
    /// </summary>
    public sealed record NpcSnapshot(
        DateTimeOffset CapturedAt,
        string ActiveScene,
        string Scope,
        bool IncludeInactive,
        int Skipped,
        int Count,
        NpcRow[] Npcs);

    /// <summary>
    /// One character row as captured from the scene. DistanceFromCamera and HeadTransformPath are
    /// nullable, so consumers must handle rows that carry neither.
    /// </summary>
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
}
