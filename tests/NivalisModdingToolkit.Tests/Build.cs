using System.Reflection;

namespace NivalisModdingToolkit.Tests;

/// <summary>Where the build leaves the plug-in and the .module files, and a fresh game folder per test.</summary>
internal static class Build
{
    public static readonly string Artifacts = typeof(Build).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Artifacts").Value!;
    public static readonly string ExampleWorld = Path.GetFullPath(Path.Combine(Artifacts, "..", "example", "world.json"));
    public static string Module(string id) => Path.Combine(Artifacts, "modules", id + ".module");

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "nmt-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return folder;
    }
}
