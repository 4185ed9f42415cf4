namespace NivalisModdingToolkit;

/// <summary>Result of resolving one quest role.</summary>
public sealed record NpcResolution(string Status, int? InstanceId, int Matches, int Ineligible,
    bool Pinned, string Note);
