using System.Text.Json;

namespace NivalisModdingToolkit;

/// <summary>
/// One quest spec deployed under <c>&lt;data root&gt;/quests/*.json</c>, with its validation status.
/// Invalid specs stay listed with their reasons rather than disappearing silently.
/// </summary>
public sealed record DeployedQuest(string File, QuestSpec Spec, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// A null Spec marks a file that could not be read or bound, so such an entry is never valid.
    /// </summary>
    public bool Valid => Errors.Count == 0 && Spec != null;

    /// <summary>Deployment folder beneath the data root.</summary>
    public static string Folder(string dataRoot) => Path.Combine(dataRoot, "quests");

    /// <summary>Loads and validates every *.json spec in the deployment folder.</summary>
    public static IReadOnlyList<DeployedQuest> LoadAll(string folder, Action<string> log)
    {
        if (!Directory.Exists(folder))
            return Array.Empty<DeployedQuest>();

        // Ordinal sorting keeps the listing order the same whatever the file system enumeration
        // order or the current culture.
        return Directory.GetFiles(folder, "*.json")
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(file => Load(file, log))
            .ToArray();
    }

    private static DeployedQuest Load(string file, Action<string> log)
    {
        string json;
        try
        {
            json = System.IO.File.ReadAllText(file);
        }
        catch (Exception error)
        {
            log($"Could not read quest spec {file}: {error.Message}");
            // The entry stays listed with a null Spec, so the author still sees the file and the
            // reason it failed.
            return new DeployedQuest(Path.GetFileName(file), null, new[] { "Unreadable file." });
        }

        var errors = QuestSpecValidator.Validate(json).ToList();
        // Validate returns only messages, so the spec is bound again here to keep it; the document
        // is not needed and is disposed at once.
        var spec = QuestSpec.Parse(json, out _, out var document);
        document?.Dispose();

        // The on-disk file name must equal the spec id.
        if (spec?.Id != null && Path.GetFileNameWithoutExtension(file) != spec.Id)
            errors.Add("Deployed file name must equal the spec id.");

        return new DeployedQuest(Path.GetFileName(file), spec, errors);
    }

    /// <summary>Cheap change signature (file name, size, mtime).</summary>
    public static string Signature(string folder)
        => Directory.Exists(folder)
            ? string.Join("|", new DirectoryInfo(folder).GetFiles("*.json")
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}"))
            : "";
}
