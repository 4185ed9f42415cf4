using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace NivalisModdingToolkit;

/// <summary>
/// Runs one module build at a time in a collectible load context. A new build gets the state the
/// previous instance captured; the previous instance is disposed and its context unloaded before
/// the new one initializes, so a module never runs twice.
/// </summary>
internal sealed class ReloadController(Action<string> log, Action<IReloadableModule> configure) : IDisposable
{
    private ModuleContext? context;
    private IReloadableModule? module;
    private string? loadedHash;
    private string? pendingState;

    /// <summary>Names the loaded build: the start of its bytes' SHA-256.</summary>
    public string? BuildId { get; private set; }

    /// <summary>Why the last load, Update or OnGUI failed; a faulted module stops until a new build or a forced reload.</summary>
    public string? Fault { get; private set; }

    public void Reload(byte[] bytes, bool force)
    {
        var hash = Convert.ToHexString(SHA256.HashData(bytes))[..12].ToLowerInvariant();
        if (!force && hash == loadedHash) return;
        loadedHash = hash;
        if (module != null)
        {
            try { pendingState = module.CaptureState(); }
            catch (Exception ex) { log($"Could not capture state: {ex.Message}"); }
        }
        Unload();
        try
        {
            context = new ModuleContext();
            var assembly = context.LoadFromStream(new MemoryStream(bytes));
            var type = assembly.GetTypes().Single(t => !t.IsAbstract && typeof(IReloadableModule).IsAssignableFrom(t));
            var created = (IReloadableModule)Activator.CreateInstance(type)!;
            module = created;
            configure(created);
            created.Initialize(log, pendingState);
            log($"Loaded build {hash}{(pendingState == null ? "" : " with its previous state")}.");
            pendingState = null;
            BuildId = hash;
            Fault = null;
        }
        catch (Exception ex)
        {
            Stop("Load failed", ex);
        }
    }

    public T? Capability<T>() where T : class => Fault == null ? module as T : null;

    public R Query<T, R>(Func<T, R> query, R fallback) where T : class
    {
        if (Capability<T>() is not { } value) return fallback;
        try { return query(value); }
        catch (Exception ex) { log($"Query failed: {ex.Message}"); return fallback; }
    }

    public void Update() => Run("Update", m => m.Update());

    public void OnGUI() => Run("OnGUI", m => m.OnGUI());

    private void Run(string what, Action<IReloadableModule> call)
    {
        if (module == null || Fault != null) return;
        try { call(module); }
        catch (Exception ex) { Stop(what + " failed", ex); }
    }

    private void Stop(string what, Exception ex)
    {
        Fault = $"{what}: {(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex).Message}";
        log(Fault + Environment.NewLine + ex);
        Unload();
    }

    private void Unload()
    {
        var old = module;
        module = null;
        BuildId = null;
        try { old?.Dispose(); }
        catch (Exception ex) { log($"Dispose failed: {ex.Message}"); }
        context?.Unload();
        context = null;
    }

    public void Dispose()
    {
        Unload();
        loadedHash = null;
        pendingState = null;
        Fault = null;
    }

    /// <summary>Shares the host, the game and the libraries already loaded with the module.</summary>
    private sealed class ModuleContext() : AssemblyLoadContext(isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName name) =>
            Default.Assemblies.FirstOrDefault(assembly => assembly.GetName().Name == name.Name);
    }
}
