using System;
using System.IO;

namespace NivalisModdingToolkit;

/// <summary>
/// Puts a changed module behind a safety gate: the new file is read on each offer, and a change
/// that fails the gate is refused rather than loaded. A refusal keeps the module that is already
/// running, so its settings and UI stay in place. An accepted change is handed to the reload callback
/// together with <c>force</c>. Refusals are logged once, not on every offer.
/// </summary>
internal sealed class ModuleReloadGate
{
    private readonly Action<byte[], bool> reload;
    private readonly Func<byte[], string?> reloadRefusal;
    private readonly Action<string> log;

    // Only for log deduplication and tests. Reset on adoption, so a second refusal of the same problem
    // is reported again.
    public string? Problem { get; private set; }

    public ModuleReloadGate(Action<byte[], bool> reload, Func<byte[], string?> reloadRefusal, Action<string> log)
    {
        this.reload = reload;
        this.reloadRefusal = reloadRefusal;
        this.log = log;
    }

    /// <summary>Forgets the last reported problem, so the next one is reported again.</summary>
    public void Reset() => Problem = null;

    /// <summary>
    /// Reads the changed file with <paramref name="read"/> (the caller's retrying reader), refuses it with
    /// a reason when <c>reloadRefusal</c> says so, and otherwise hands it to
    /// <c>reload</c>. The reason is logged once per distinct problem, never on every offer.
    /// </summary>
    public void Offer(Func<byte[]> read, bool force)
    {
        if (!TryRead(read, out var bytes))
        {
            // The read failure has already been reported. The running module stays and reload is
            // not called.
            return;
        }
        var refusal = reloadRefusal(bytes);
        if (refusal != null)
        {
            Report($"Changed module refused; retaining current module: {refusal}");
            return;
        }
        // Cleared before reloading, so a problem that comes back after an accepted change is
        // logged again.
        Problem = null;
        reload(bytes, force);
    }

    private bool TryRead(Func<byte[]> read, out byte[] bytes)
    {
        try
        {
            bytes = read();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Report($"Cannot read module; retaining current module: {ex.Message}");
            // Only there to satisfy the out parameter; a false return means the caller never uses
            // it.
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    private void Report(string problem)
    {
        // Only a repeat of the immediately preceding problem is suppressed, so alternating
        // problems A, B, A log all three.
        if (problem != Problem)
        {
            log(problem);
        }
        // Recorded even when not logged, so the next identical offer stays silent.
        Problem = problem;
    }
}
