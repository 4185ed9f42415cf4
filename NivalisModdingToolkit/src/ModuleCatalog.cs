using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NivalisModdingToolkit;

internal static class ModuleCatalog
{
    /// <summary>The oldest game contract this toolkit can still drive.</summary>
    internal const int MinimumSupportedContract = ToolkitModuleSettings.DefaultContractVersion;

    private const string NoDeclaration = "no [assembly: ToolkitModule(...)] declaration";

    /// <summary>
    /// A file is validated before its id is checked for duplicates, so an invalid file never claims
    /// an id. Skipped entries keep the input order. Loaded modules are sorted by Order, then by Id
    /// with ordinal comparison.
    /// </summary>
    public static (ModuleInfo[] Loaded, string[] Skipped) Select(IEnumerable<ModuleCandidate> candidates)
    {
        var loaded = new List<ModuleInfo>();
        var skipped = new List<string>();

        foreach (var candidate in candidates)
        {
            if (!TryValidate(candidate, out var declaration, out var refusal))
            {
                skipped.Add(Skip(candidate, refusal));
                continue;
            }
            if (DuplicateRefusal(declaration.Id, loaded) is { } duplicate)
            {
                skipped.Add(Skip(candidate, duplicate));
                continue;
            }
            loaded.Add(new ModuleInfo(candidate.Path, declaration));
        }

        var ordered = loaded
            .OrderBy(module => module.Order)
            .ThenBy(module => module.Id, StringComparer.Ordinal)
            .ToArray();
        return (ordered, skipped.ToArray());
    }

    /// <summary>Whether a rebuilt file may replace a loaded module. The caller keeps <paramref name="accepted"/> live on a refusal.</summary>
    /// <returns>Why the rebuild is refused, or <c>null</c> when it is acceptable.</returns>
    internal static string? ReloadRefusal(ModuleInfo accepted, ModuleCandidate rebuilt)
    {
        if (!TryValidate(rebuilt, out var declaration, out var refusal)) return refusal;
        // Only the id must stay the same. Label, Order and contract may change on a rebuild, as
        // long as they still pass validation.
        if (declaration.Id != accepted.Id) return $"declares id '{declaration.Id}' instead of '{accepted.Id}'";
        return null;
    }

    private static string Skip(ModuleCandidate candidate, string reason) =>
        Path.GetFileName(candidate.Path) + ": " + reason;

    /// <summary>Checks one candidate in isolation: read failure, unreadable shape, and the entire declaration rule set.</summary>
    private static bool TryValidate(ModuleCandidate candidate, [NotNullWhen(true)] out ToolkitModuleMetadata? metadata, [NotNullWhen(false)] out string? refusal)
    {
        // The checks run in a fixed order. A read error outranks a malformed declaration, and that
        // outranks a missing one, so only the first problem is reported.
        metadata = candidate.Metadata;
        if (candidate.Error != null)
        {
            refusal = "unreadable (" + candidate.Error + ")";
            return false;
        }
        if (candidate.Malformed != null)
        {
            refusal = "malformed declaration (" + candidate.Malformed + ")";
            return false;
        }
        if (metadata == null)
        {
            refusal = NoDeclaration;
            return false;
        }
        refusal = DeclarationRefusal(metadata);
        return refusal == null;
    }

    private static string? DeclarationRefusal(ToolkitModuleMetadata metadata)
    {
        if (!ValidId.IsMatch(metadata.Id)) return $"invalid id '{metadata.Id}' (use lowercase letters, digits, '.', '_' or '-')";
        if (string.IsNullOrWhiteSpace(metadata.Label)) return "empty label";
        // Both bounds are inclusive. A version below the minimum or above the default is refused.
        if (!IsSupportedContract(metadata.ContractVersion))
            return $"built for contract {metadata.ContractVersion}; this toolkit supports {MinimumSupportedContract}-{ToolkitModuleSettings.DefaultContractVersion}";
        return null;
    }

    /// <summary>Returns the refusal when <paramref name="id"/> already belongs to an accepted module; the first file in catalog order keeps the id.</summary>
    private static string? DuplicateRefusal(string id, List<ModuleInfo> accepted)
    {
        // Comparison is exact and case-sensitive. Valid ids are already lowercase, so it cannot
        // miss a case-only duplicate.
        var owner = accepted.FirstOrDefault(module => module.Id == id);
        return owner == null ? null : $"duplicate id '{id}' (already loaded from {owner.Path})";
    }

    /// <summary>Only contracts within the supported range, so a newer guest can never talk through an older view silently.</summary>
    private static bool IsSupportedContract(int version) => version >= MinimumSupportedContract && version <= ToolkitModuleSettings.DefaultContractVersion;

    /// <summary>Lowercase, dot-segmented: safe in a state file, a path and a log line.</summary>
    private static readonly Regex ValidId = new("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
}
