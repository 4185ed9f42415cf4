/*
 * Ties one module file on disk to a ReloadController, with a ModuleReloadGate in front of it that
 * is given loader.Reload as its reload action. Each enabled Tick first polls the file and then
 * lets the loader update. A poll reads the file and offers its bytes to the gate. Disable tears
 * down the loader and the gate and clears the poll timer.
 */
using System;
using System.IO;

namespace NivalisModdingToolkit;

/// <summary>Lifetime of one module file: workspace construction, disk polling, configuration after every build, and idle teardown.</summary>
internal sealed class FeatureSlot : IDisposable
{
    /// <summary>
    /// Measured in the units that the now delegate returns.
    /// </summary>
    private const float PollInterval = 1f;

    private readonly ReloadController loader;
    private readonly ModuleReloadGate gate;
    private readonly string path;
    private readonly Func<float> now;
    private readonly Func<bool> reloadRequested;
    private float nextCheck;

    public string? BuildId => loader.BuildId;

    public IModuleSettings? Settings => loader.Capability<IModuleSettings>();

    public bool OverlayOpen => loader.Query<IModuleOverlay, bool>(overlay => overlay.OverlayOpen, false);

    public string? Problem => gate.Problem ?? loader.Fault;

    public FeatureSlot(
        string path,
        ModuleServices services,
        Func<byte[], string?> reloadRefusal,
        Action<string> log,
        Func<float> now,
        Func<bool> reloadRequested)
    {
        var fileName = Path.GetFileName(path);
        // Every log line from the loader and the gate is prefixed with the file name.
        Action<string> fileLog = message => log($"[{fileName}] {message}");
        this.path = path;
        this.now = now;
        this.reloadRequested = reloadRequested;

        // Every built module is cast to IFeatureModule and configured with the shared services.
        loader = new ReloadController(fileLog, module => ((IFeatureModule)module).Configure(services));
        gate = new ModuleReloadGate(loader.Reload, reloadRefusal, fileLog);
    }

    public void Tick(bool enabled)
    {
        if (!enabled) return;
        PollFile();
        loader.Update();
    }

    private void PollFile()
    {
        var requested = reloadRequested();
        var now = this.now();
        // A requested reload skips the interval, so a file at rest is read at most once per
        // PollInterval.
        if (!requested && now < nextCheck) return;
        nextCheck = now + PollInterval;
        gate.Offer(() => File.ReadAllBytes(path), requested);
    }

    public void OnGUI() => loader.OnGUI();

    public void Disable()
    {
        loader.Dispose();
        gate.Reset();
        // Clearing the timer lets the next enabled Tick read the file without waiting.
        nextCheck = 0;
    }

    public void Dispose() => Disable();
}
