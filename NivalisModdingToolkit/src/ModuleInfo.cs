using System.Collections.Generic;
using System.Linq;

namespace NivalisModdingToolkit;

/// <summary>A module accepted by discovery, together with its declaration.</summary>
internal sealed record ModuleInfo(string Path, ToolkitModuleMetadata Declaration)
{
    public string Id => Declaration.Id;
    public string Label => Declaration.Label;
    public bool EnabledByDefault => Declaration.EnabledByDefault;
    public int Order => Declaration.Order;

    /// <summary>
    /// The default applies through the switches, so a module can be on without ever having been
    /// toggled.
    /// </summary>
    public bool IsOn(ModuleSwitches switches) => switches.IsOn(Id, EnabledByDefault);

    /// <remarks>Kept as an instance method: it reads this module's <see cref="Id"/>, which no one else holds.</remarks>
    public ModuleSwitches With(ModuleSwitches switches, bool on) => switches.With(Id, on);

    /// <returns>Whether any loaded module's draft differs from its applied state.</returns>
    public static bool AnyChanged(IEnumerable<ModuleInfo> modules, ModuleSwitches draft, ModuleSwitches applied) =>
        modules.Any(module => module.IsOn(draft) != module.IsOn(applied));
}
