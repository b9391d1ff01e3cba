using LfExport.Util;

namespace LfExport.Engine;

/// <summary>
/// While the output folder, a network share for example, is unreachable, every writer (the
/// exporting workers and the listing threads) waits here instead of finishing
/// its file; a writer and its checkpoint then stay together. A single shared
/// probe is the one actual attempt: it waits a few seconds and then sleeps
/// progressively longer, up to 60 seconds between attempts, and gives up after
/// the configured total. Nothing is recorded meanwhile.
/// </summary>
public sealed class OutputGate
{
    private readonly object _gate = new();
    private readonly string _root;
    private readonly int _waitMinutes;
    private Task? _probe;

    public OutputGate(string root, int waitMinutes) { _root = root; _waitMinutes = waitMinutes; }

    /// <summary>False when the outage outlasted the configured wait, or when the
    /// gate is disabled (wait minutes 0): the caller must then record a failure,
    /// as it would for any I/O error.</summary>
    public async Task<bool> WaitForOutputAsync(string why, CancellationToken ct)
    {
        // Checking once without the lock means a reachable folder costs only one small write and
        // delete.
        if (Probe()) return true;
        if (_waitMinutes <= 0) return false;
        Task probe;
        lock (_gate)
        {
            // Only one probe runs at a time. A finished probe, whether it succeeded or hit its
            // deadline, is replaced, so a later outage gets its own full wait.
            if (_probe == null || _probe.IsCompleted)
            {
                Log.Warn($"The output folder {_root} is not answering ({why}). Pausing all " +
                         $"workers and checking it again in a few seconds, then every 15-60 s, " +
                         $"for up to {_waitMinutes} min; nothing is recorded meanwhile.");
                _probe = ProbeUntilBackAsync(ct);
            }
            probe = _probe;
        }
        // Cancelling the token ends only this caller's wait. Any other fault of the probe,
        // including its deadline IOException, comes back as false.
        try { await probe.WaitAsync(ct); return true; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return false; }
    }

    /// <summary>True when the output folder and its manifest folder exist and a
    /// small file can be written there and removed again.</summary>
    public bool Probe()
    {
        try
        {
            if (!Directory.Exists(_root) || !Directory.Exists(Path.Combine(_root, "manifest"))) return false;
            // The process id in the name keeps several processes from using the same probe file.
            string probePath = Path.Combine(_root, "manifest", $".probe-{Environment.ProcessId}");
            File.WriteAllBytes(probePath, new byte[] { (byte)'o', (byte)'k', (byte)'\n' });
            File.Delete(probePath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    // 2, 5, 10, then 15/30/45/60 s and 60 s from then on; the total wait still ends it.
    private async Task ProbeUntilBackAsync(CancellationToken ct)
    {
        DateTime deadline = DateTime.UtcNow.AddMinutes(_waitMinutes);
        int[] delays = { 2, 5, 10, 15, 30, 45, 60 };
        int i = 0;
        while (true)
        {
            // The index stops at the last entry, so every delay after the seventh is 60 s.
            // Example: attempts come at about 2, 7, 17, 32, 62, 107 and 167 s. The deadline is
            // only checked after a failed attempt, so the wait can run past it by up to one delay.
            await Task.Delay(TimeSpan.FromSeconds(delays[Math.Min(i, delays.Length - 1)]), ct);
            if (Probe()) { Log.Ok("The output folder " + _root + " is answering again. Resuming."); return; }
            if (DateTime.UtcNow >= deadline)
                throw new IOException($"the output folder {_root} did not answer for {_waitMinutes} min");
            i++;
        }
    }
}
