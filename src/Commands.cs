/*
 * Runs one command-line command and turns how it ended into a process exit code. ExecuteAsync
 * wraps RunAsync with progress tracking and an optional stop-time token linked to the caller's
 * token. It maps each kind of exception to a code, then writes a run summary for the commands that
 * process documents. RunAsync serves status, reconcile and reclassify straight away; the other
 * commands first need an active license, a valid configuration, the workspace lock and a recorded
 * run before a source is created. The run and delta commands chain inventory, export and an
 * automatic reconcile, and merge their codes with Worst.
 */
using LfExport.Engine;
using LfExport.Licensing;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport;

/// <summary>Options shared by the export-related commands.</summary>
public sealed class CommandOptions
{
    public bool RetryFailed { get; set; }
    public bool Refresh { get; set; }
    public bool Quick { get; set; }
    public bool ForceAsync { get; set; }
    public bool DryRun { get; set; }
    /// <summary>
    /// Null means no top-folder filter; ParseTops returns null for a blank argument.
    /// </summary>
    public HashSet<int>? OnlyTops { get; set; }
    /// <summary>
    /// Local time; it is compared with DateTime.Now when the run starts.
    /// </summary>
    public DateTime? StopAt { get; set; }
    /// <summary>Unattended (scheduled) run.</summary>
    public bool Unattended { get; set; }
    /// <summary>reconcile only: skip reading the Laserfiche Import File this run.</summary>
    public bool NoImportMap { get; set; }
}

/// <summary>
/// All commands and their exit codes (see <see cref="Exit"/>), and writes the run
/// summary for the commands that process documents.
/// </summary>
public static class Commands
{
    public static readonly string[] All = { "probe", "run", "inventory", "export", "delta", "reconcile", "status", "reclassify" };

    /// <summary>Runs <paramref name="cmd"/> and converts the outcome into an exit code.</summary>
    public static async Task<int> ExecuteAsync(string cmd, CommandOptions o, AppConfig cfg, Workspace ws, LicenseState lic, Func<string> password, CancellationToken outer)
    {
        // Begin is paired with End after the try block, and End is reached on every path because
        // the last catch takes any exception.
        var progress = RunProgress.Current;
        progress.Begin(cmd);

        // A stop time runs as a linked token that ends this run cleanly when it passes.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(outer);

        var hitWindow = false;
        if (o.StopAt is { } stopAt)
        {
            // A stop time already in the past becomes 1 ms, so the window ends almost at once; for
            // example, a stop time of 02:00 checked at 02:05 gives -5 min, then 1 ms.
            var remaining = stopAt - DateTime.Now;
            if (remaining <= TimeSpan.Zero) remaining = TimeSpan.FromMilliseconds(1);
            // The linked token also cancels when the operator cancels outer, so the callback
            // checks outer and marks only the timer's cancellation as the end of the window.
            window.Token.Register(() =>
            {
                if (!outer.IsCancellationRequested)
                {
                    hitWindow = true;
                    Log.Warn($"End of the time window ({stopAt:HH:mm}): stopping after the documents in progress and saving progress. The next run continues from here.");
                }
            });
            window.CancelAfter(remaining);
            // The minute count is truncated, so 90 seconds shows as "in 1 min".
            Log.Info($"Time window: this run stops cleanly at {stopAt:yyyy-MM-dd HH:mm} (in {Math.Max(0, (int)remaining.TotalMinutes)} min).");
        }

        var token = window.Token;
        int code;
        string outcome;
        try
        {
            code = await RunAsync(cmd, o, cfg, ws, lic, password, token);
            // RunAsync may return Cancelled instead of throwing; that result is relabelled Paused
            // only when the window, not the operator, stopped the run.
            if (code == Exit.Cancelled && !outer.IsCancellationRequested && (hitWindow || window.IsCancellationRequested))
                code = Exit.Paused;
            outcome = code switch { Exit.Success => "Finished.", Exit.Partial => "Finished. Some documents were not exported: see the report.", Exit.NoWork => "Nothing to do or a configuration problem: see the log.", Exit.Paused => $"Paused at the end of the time window ({o.StopAt:HH:mm}); the next run continues from here.", _ => "See the log." };
            if (code == Exit.Paused)
                Log.Ok($"Paused at the end of the time window ({o.StopAt:HH:mm}). The next scheduled run continues where this one stopped.");
        }
        catch (ConfigException ce)
        {
            Log.Error(ce.Message);
            code = Exit.NoWork;
            outcome = ce.Message;
        }
        catch (LicenseException le)
        {
            Log.Error(le.Message);
            code = Exit.LicenseError;
            outcome = le.Message;
        }
        catch (OperationCanceledException) when ((hitWindow || window.IsCancellationRequested) && !outer.IsCancellationRequested)
        {
            Log.Ok($"Paused at the end of the time window ({o.StopAt:HH:mm}). The next scheduled run continues where this one stopped.");
            code = Exit.Paused;
            outcome = $"Paused at the end of the time window ({o.StopAt:HH:mm}); the next run continues from here.";
        }
        catch (OperationCanceledException)
        {
            Log.Warn("Stopped. Run the same command again to resume.");
            code = Exit.Cancelled;
            outcome = "Stopped by the operator. Run again to resume.";
        }
        catch (SourceException se)
        {
            Log.Error("Laserfiche: " + se.Message);
            code = Exit.HardFailure;
            outcome = "Laserfiche: " + se.Message;
        }
        catch (Exception ex)
        {
            Log.Error("Unexpected error: " + ex);
            code = Exit.HardFailure;
            outcome = "Unexpected error: " + ex.Message;
        }

        progress.End(code, outcome);
        // The summary is also written after a failure or a pause, because this runs after every
        // catch.
        if (cmd is "run" or "export" or "delta" or "inventory")
        {
            var summary = RunSummary.From(progress.Snapshot(), o.Unattended);
            RunSummary.Write(ws, summary);
            // Bytes are divided by 2^30, so 3,221,225,472 bytes show as 3.00 GB.
            Log.Info($"Run summary: {summary.Processed:N0} processed, {summary.Exported:N0} exported ({summary.Bytes / (double)(1 << 30):N2} GB), {summary.Issues:N0} with issues; exit code {code}. Written to {RunSummary.TextPath(ws)}.");
        }
        return code;
    }

    private static async Task<int> RunAsync(string cmd, CommandOptions o, AppConfig cfg, Workspace ws, LicenseState lic, Func<string> password, CancellationToken ct)
    {
        // The rules are loaded before any command, because reclassify reads ErrorRules.Current.
        ErrorRules.Current = ErrorRules.Load(cfg);

        switch (cmd)
        {
            case "status":
                return StatusReport.Run(ws, lic);

            case "reconcile":
                // Reconcile and reclassify hold the workspace lock but skip the license check and
                // Validate; the lock is released when Run returns.
                using (ws.AcquireLock())
                    return new Reconciler(ws, cfg).Run(verifyFiles: !o.Quick, writeImportMap: !o.NoImportMap, ct);

            case "reclassify":
                using (ws.AcquireLock())
                    return new Reclassifier(ws, ErrorRules.Current).Run(o.DryRun, ct);

            default:
                if (cmd is not ("export" or "inventory" or "probe" or "delta" or "run"))
                    throw new ConfigException($"Unknown command \"{cmd}\". Run: lfexport help");
                break;
        }

        // Order matters: license, then configuration, then the lock, so RecordRun writes the state
        // only while this run holds the lock.
        LicenseGate.RequireActive(lic);
        cfg.Validate();
        using var runLock = ws.AcquireLock();
        RecordRun(ws, cmd, lic);

        // The password callback is invoked only when a REST source is built, inside CreateSource.
        using var src = CreateSource(cfg, password);
        Log.Info("Source: " + src.Describe);

        switch (cmd)
        {
            case "probe":
                RunProgress.Current.Phase("Probe", "Testing the connection...");
                return await Probe.RunAsync(src, cfg, ws, o.ForceAsync, ct);
            case "inventory":
                return await new InventoryRunner(cfg, src, ws).RunAsync(o.Refresh, o.RetryFailed, ct);
            case "export":
                return await new Exporter(cfg, src, ws, lic).RunAsync(o.RetryFailed, o.OnlyTops, ct);
            case "delta":
            {
                // One pass that updates the inventory, then exports only what changed.
                int inv = await new InventoryRunner(cfg, src, ws).RunAsync(refresh: true, true, ct);
                int expRes = await new Exporter(cfg, src, ws, lic).RunAsync(o.RetryFailed, o.OnlyTops, ct);
                // A stopping or fatal export result is returned as it is, skipping the reconcile
                // and ignoring the inventory's code.
                if (expRes == Exit.HardFailure || expRes == Exit.LicenseError || expRes == Exit.Paused || expRes == Exit.Cancelled)
                    return expRes;
                AutomaticReconcile(cfg, ws, ct);
                // The inventory and export codes are merged by priority, so an inventory Partial
                // with an export Success gives Partial.
                return Worst(inv, expRes);
            }
            default: // run
            {
                int inv = await new InventoryRunner(cfg, src, ws).RunAsync(refresh: false, o.RetryFailed, ct);
                int expRes = await new Exporter(cfg, src, ws, lic).RunAsync(o.RetryFailed, o.OnlyTops, ct);
                if (expRes == Exit.HardFailure || expRes == Exit.LicenseError || expRes == Exit.Paused || expRes == Exit.Cancelled)
                    return expRes;
                AutomaticReconcile(cfg, ws, ct);
                return Worst(inv, expRes);
            }
        }
    }

    /// <summary>
    /// Reconciles the workspace after an export pass. The exported files are checked only
    /// when <see cref="AppConfig.VerifyFilesOnRun"/> is on; no import map is written.
    /// </summary>
    private static void AutomaticReconcile(AppConfig cfg, Workspace ws, CancellationToken ct)
    {
        new Reconciler(ws, cfg) { Automatic = true }.Run(verifyFiles: cfg.VerifyFilesOnRun, writeImportMap: false, ct);
    }

    /// <summary>
    /// Returns the highest-priority code present, in the order of the checks below; for example,
    /// Worst(NoWork, Partial) gives Partial, and an empty list gives Success.
    /// </summary>
    public static int Worst(params int[] codes)
    {
        if (codes.Contains(Exit.LicenseError)) return Exit.LicenseError;
        if (codes.Contains(Exit.Cancelled)) return Exit.Cancelled;
        if (codes.Contains(Exit.Paused)) return Exit.Paused;
        if (codes.Contains(Exit.HardFailure)) return Exit.HardFailure;
        if (codes.Contains(Exit.Partial)) return Exit.Partial;
        if (codes.Contains(Exit.NoWork)) return Exit.NoWork;
        return Exit.Success;
    }

    private static ISource CreateSource(AppConfig cfg, Func<string> password)
    {
        // The mock source needs no password, so the callback is not invoked.
        if (cfg.IsMock)
        {
            Log.Warn("Source is MOCK: synthetic test data, not Laserfiche.");
            return new MockSource(cfg.Mock, cfg.ImageFormat);
        }
        return new LfRestSource(cfg, password());
    }

    private static void RecordRun(Workspace ws, string cmd, LicenseState lic)
    {
        // The state is loaded, changed and saved again; a license without a payload stores null
        // for both license fields.
        var st = ws.LoadState();
        st.LastCommand = cmd;
        st.LastRunUtc = DateTime.UtcNow;
        st.Licensee = lic.Payload?.Licensee;
        st.LicenseId = lic.Payload?.LicenseId;
        ws.SaveState(st);
    }

    /// <summary>Parses "--top 3,5,7" into a set of top-folder numbers.</summary>
    public static HashSet<int>? ParseTops(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var set = new HashSet<int>();
        // Empty pieces are dropped and the rest are trimmed, so "3, 5,,7,3" gives {3, 5, 7}; a
        // repeated number is kept only once.
        foreach (var part in s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The first piece that is not a number stops parsing with a ConfigException naming
            // that piece.
            if (!int.TryParse(part, out int n)) throw new ConfigException($"--top expects numbers like 3,5,7 (from 'lfexport status'); got \"{part}\".");
            set.Add(n);
        }
        return set;
    }
}
