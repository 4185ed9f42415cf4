/*
 * Holds a module's declared identity, and a discovered file with any read or parse failure.
 */
using System.IO;

namespace NivalisModdingToolkit;

internal sealed record ToolkitModuleMetadata(string Id, string Label, int ContractVersion, bool EnabledByDefault, int Order = 0);

internal sealed record ModuleCandidate(string Path, ToolkitModuleMetadata? Metadata, string? Error = null, string? Malformed = null);
