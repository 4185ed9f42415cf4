/*
 * Collects full paths of *.module files. It starts with the top level of the own folder, sorted
 * case-insensitively. It then adds files found recursively under the plugins folder that are not
 * already listed, also sorted. Finally it drops any file named runtimeFileName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NivalisModdingToolkit;

internal static class ModuleDiscovery
{
    /// <summary>Files in the own folder come first; the plugins folder adds the rest without repeating a path.</summary>
    public static IReadOnlyList<string> Scan(string ownFolder, string pluginsFolder, string runtimeFileName)
    {
        var comparison = StringComparer.OrdinalIgnoreCase;
        var primary = Files(ownFolder, recurse: false).OrderBy(path => path, comparison).ToArray();
        // Except compares paths case-insensitively and also removes repeats within this set.
        var secondary = Files(pluginsFolder, recurse: true)
            .Except(primary, comparison)
            .OrderBy(path => path, comparison);
        return primary.Concat(secondary)
            .Where(path => !Path.GetFileName(path).Equals(runtimeFileName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static string[] Files(string folder, bool recurse)
    {
        // A missing folder contributes nothing instead of throwing.
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        // A value of 0 for AttributesToSkip includes hidden and system files. Folders that cannot
        // be accessed are skipped.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recurse,
            IgnoreInaccessible = true,
            AttributesToSkip = 0,
        };
        // Full paths let the two folders' results be compared with each other.
        return Directory.GetFiles(folder, "*.module", options).Select(Path.GetFullPath).ToArray();
    }
}
