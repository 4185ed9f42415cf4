/*
 * BepInEx calls Load, which scans for module files, admits them through ModuleCatalog and logs the
 * skipped ones. It then registers ToolkitDriver with IL2CPP and attaches it to a component. The
 * driver owns one FeatureSlot per admitted module. Each frame it compares every module's switch
 * with the set of running modules, ticks the ones switched on and disables the ones just switched
 * off, updates the Modules menu, and rewrites status.json only when it changes. Menu changes come
 * back through Apply, and Unload and OnDestroy both end in Stop.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace NivalisModdingToolkit;

/// <summary>The plug-in BepInEx loads: finds, admits and starts the modules.</summary>
[BepInPlugin(Guid, "Nivalis Modding Toolkit", Version)]
public sealed class ToolkitPlugin : BasePlugin
{
    public const string Guid = "nivalis.modding-toolkit";
    public const string Version = "1.0.0";

    private ToolkitDriver? driver;

    public override void Load()
    {
        var own = typeof(ToolkitPlugin).Assembly.Location;
        var files = ModuleDiscovery.Scan(Path.GetDirectoryName(own)!, Paths.PluginPath, Path.GetFileName(own));
        var (loaded, skipped) = ModuleCatalog.Select(files.Select(path => ModuleMetadataReader.Inspect(path)));
        foreach (var entry in skipped) Log.LogWarning("Module skipped: " + entry);
        Log.LogInfo($"Modules admitted: {string.Join(", ", loaded.Select(module => module.Id))}.");
        // The managed type has to be registered with IL2CPP before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<ToolkitDriver>();
        driver = AddComponent<ToolkitDriver>();
        driver.Begin(loaded, skipped, message => Log.LogInfo(message));
    }

    public override bool Unload()
    {
        driver?.Stop();
        return true;
    }
}

/// <summary>Ticks every module's slot each frame, drives the Modules tab and keeps the status file.</summary>
public sealed class ToolkitDriver : MonoBehaviour
{
    private static string SwitchesPath => Path.Combine(ToolkitPaths.Data, "modules.json");
    private static string StatusPath => Path.Combine(ToolkitPaths.Data, "status.json");

    private readonly Dictionary<string, FeatureSlot> slots = new();
    /// <summary>
    /// Ids switched on as of the last Update; it makes each on/off change log once and limits OnGUI
    /// to running modules.
    /// </summary>
    private readonly HashSet<string> running = new();
    private ModuleInfo[] modules = [];
    private string[] skipped = [];
    private ModuleSwitches switches = new();
    private ModulesMenu? menu;
    private string? status;
    private Action<string> log = _ => { };

    /// <summary>
    /// Il2CppInterop builds injected components through this pointer constructor.
    /// </summary>
    public ToolkitDriver(IntPtr pointer) : base(pointer) { }

    internal void Begin(ModuleInfo[] admitted, string[] skippedModules, Action<string> logger)
    {
        modules = admitted;
        skipped = skippedModules;
        log = logger;
        switches = ModuleSwitches.Load(SwitchesPath);
        // Each slot gets a reload check that inspects the new bytes and asks the catalog for a
        // refusal, an unscaled clock so pausing or time scale has no effect, and a test for an F5
        // press this frame.
        foreach (var module in modules)
            slots[module.Id] = new FeatureSlot(module.Path, new ModuleServices(),
                bytes => ModuleCatalog.ReloadRefusal(module, ModuleMetadataReader.Inspect(module.Path, bytes)),
                log, () => Time.unscaledTime, () => Keyboard.current?.f5Key.wasPressedThisFrame == true);
        menu = new ModulesMenu(modules, () => switches, Apply, log, id => slots[id].Settings);
    }

    private void Apply(ModuleSwitches applied)
    {
        // The file is saved first, so a failed save leaves the in-memory switches unchanged.
        applied.Save(SwitchesPath);
        switches = applied;
    }

    private void Update()
    {
        foreach (var module in modules)
        {
            var slot = slots[module.Id];
            if (module.IsOn(switches))
            {
                // Add is true only on the first frame a module is on, so the message is logged
                // once.
                if (running.Add(module.Id)) log($"Module {module.Id} switched on.");
                slot.Tick(true);
            }
            else if (running.Remove(module.Id))
            {
                slot.Disable();
                log($"Module {module.Id} switched off and unloaded.");
            }
        }
        menu?.Update();
        WriteStatus();
    }

    private void OnGUI()
    {
        foreach (var module in modules)
            if (running.Contains(module.Id)) slots[module.Id].OnGUI();
    }

    private void WriteStatus()
    {
        var json = HealthReport.Json(ToolkitPlugin.Version,
            typeof(ToolkitDriver).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..12],
            SceneManager.GetActiveScene().name,
            running.Any(id => slots[id].OverlayOpen),
            modules.Select(m => new ModuleHealth(m.Id, m.IsOn(switches), slots[m.Id].BuildId, slots[m.Id].Problem)).ToArray(),
            skipped);
        // The cached status is set only after a successful write, so a failed write is tried again
        // next frame.
        if (json == status) return;
        try
        {
            Directory.CreateDirectory(ToolkitPaths.Data);
            File.WriteAllText(StatusPath, json);
            status = json;
        }
        catch (IOException ex) { log("Could not write status: " + ex.Message); }
    }

    internal void Stop()
    {
        menu?.Dispose();
        menu = null;
        ModuleCleanup.Dispose(slots.Values.ToArray());
        running.Clear();
    }

    private void OnDestroy() => Stop();
}
