using System;
using System.Collections.Generic;

namespace NivalisModdingToolkit;

internal static class ModuleCleanup
{
    /// <summary>Releases every disposable value even if an earlier release fails, then preserves all failures.</summary>
    public static void Dispose(params IDisposable?[] resources)
    {
        // Null entries are skipped. A failure does not stop later resources from being released,
        // and the aggregate keeps failures in argument order.
        List<Exception>? failures = null;
        foreach (var resource in resources)
        {
            try
            {
                resource?.Dispose();
            }
            catch (Exception exception)
            {
                (failures ??= new List<Exception>()).Add(exception);
            }
        }
        if (failures != null) throw new AggregateException("Module cleanup failed.", failures);
    }
}
