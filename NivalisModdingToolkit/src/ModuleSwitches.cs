/*
 * Holds the user's on/off choice per module id in an unchanging map. With and WithDefaults return
 * new instances, and Load and Save keep the map as a JSON object of booleans.
 */
using System.Text.Json;

namespace NivalisModdingToolkit;

/// <summary>The on/off choices the user made; a module without one follows its default.</summary>
internal sealed class ModuleSwitches(IReadOnlyDictionary<string, bool> choices)
{
    public ModuleSwitches() : this(new Dictionary<string, bool>()) { }

    public IReadOnlyDictionary<string, bool> Choices { get; } = choices;

    public bool IsOn(string id, bool fallback) => Choices.TryGetValue(id, out var on) ? on : fallback;

    /// <summary>
    /// The choices are copied, so earlier instances, such as the one the menu holds, never change.
    /// </summary>
    public ModuleSwitches With(string id, bool on) => new(new Dictionary<string, bool>(Choices) { [id] = on });

    public ModuleSwitches WithDefaults(IEnumerable<string> ids)
    {
        var choices = new Dictionary<string, bool>(Choices);
        // Removing an id sends that module back to its default instead of storing an explicit
        // value.
        foreach (var id in ids) choices.Remove(id);
        return new(choices);
    }

    /// <summary>A missing or broken file means the defaults.</summary>
    public static ModuleSwitches Load(string path)
    {
        // A file whose JSON is null also gives empty choices.
        try { return new(JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(path)) ?? new()); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save(string path)
    {
        // The data folder is created first, so the first save also works when it does not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Choices));
    }
}
