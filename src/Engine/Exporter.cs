/*
 * Exports each due document into a hashed .part file, moves it into place, and records its outcome
 * in results.jsonl and the result index. RunAsync checks the license and free space, removes
 * partial files left by a kill, and counts each top's work with a planning pass of Due. It then
 * runs ProcessAsync over each top in parallel. ProcessAsync sends documents through ExportAsync,
 * which may retry an image as TIFF or as a background task, and TransferAsync, which journals the
 * .part name before writing. The stop code and the token are shared: once either is set, Due hands
 * out no more entries, but started documents finish and are recorded.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LfExport.Licensing;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport.Engine;

/// <summary>
/// Step 2: export every inventoried document that is due (no result yet, a failure when retrying,
/// or changed since it was exported) to files/{top}/{bucket}/{id}.{ext}, one line per document in
/// results.jsonl. Documents in progress always finish; a stop only keeps new ones from starting.
/// </summary>
public sealed class Exporter
{
    private readonly AppConfig _cfg;
    private readonly ISource _src;
    private readonly Workspace _ws;
    private readonly LicenseState _license;
    private readonly OutputGate _gate;
    /// <summary>
    /// Indexed by the status cast to int, so each ResultStatus value has one slot; the parallel
    /// workers update it with Interlocked.
    /// </summary>
    private readonly long[] _counts = new long[Enum.GetValues<ResultStatus>().Length];
    private ResultIndex _index = new();
    /// <summary>
    /// The registry of .part files being written; RemovePartials creates it before any export
    /// starts, and every transfer begins and ends its entry there.
    /// </summary>
    private InflightRegistry? _journal;
    private JsonlAppender? _out;
    private CancellationToken _ct;
    private bool _retryFailed;
    /// <summary>
    /// Counts both the failures that the planning pass leaves alone and the new failures from
    /// Record; any non-zero value makes the run end as Exit.Partial.
    /// </summary>
    private long _failures;
    /// <summary>
    /// Zero until the first Stop; that call's code wins and becomes the return value of RunAsync.
    /// </summary>
    private int _stopCode;
    /// <summary>
    /// Keeps the license from being checked more than once a minute while entries are handed out.
    /// </summary>
    private DateTime _nextLicenseCheck;

    public Exporter(AppConfig cfg, ISource src, Workspace ws, LicenseState license)
    {
        _cfg = cfg; _src = src; _ws = ws; _license = license;
        // Waits for the output folder when it cannot be written; ProcessAsync uses it at most once
        // per document.
        _gate = new OutputGate(ws.Root, cfg.Api.OutageWaitMinutes);
    }

    /// <summary>
    /// Either a cancelled token or a stop code set by a worker or by the license check ends the
    /// handing out of new entries.
    /// </summary>
    private bool Stopping => _ct.IsCancellationRequested || _stopCode != 0;

    public async Task<int> RunAsync(bool retryFailed, HashSet<int>? onlyTops, CancellationToken ct)
    {
        _ct = ct; _retryFailed = retryFailed;
        // Tops marked Missing are never exported; with --top, only the listed indexes are kept.
        var tops = _ws.LoadTops().Where(t => t.Status != TopStatus.Missing && (onlyTops == null || onlyTops.Contains(t.Index))).ToList();
        if (tops.Count == 0)
        {
            Log.Warn(onlyTops == null
                ? "No top folders are known yet: the inventory comes first. Run: lfexport inventory"
                : $"--top {string.Join(",", onlyTops)}: no such top folder in the inventory (see 'lfexport status').");
            return Exit.NoWork;
        }
        // The license is checked before anything in the output folder changes, so a refused run
        // leaves no trace.
        if (!LicenseGate.RunMayContinue(_license, _ws.Root, out var why))
        {
            Log.Error("Export not started: " + why);
            return Exit.LicenseError;
        }
        // The first recheck in Due is one minute away, so the check just made is not repeated at
        // once.
        _nextLicenseCheck = DateTime.UtcNow.AddMinutes(1);
        // Throws ConfigException before RemovePartials, so a drive that is too full leaves the
        // clean-end state as it was.
        CheckFreeSpace();
        // From here the state says the export did not end cleanly; only the save after the finally
        // block sets it back.
        _journal = RemovePartials();
        try
        {
            _index = ResultIndex.Load(_ws.ResultsPath, _ws.ResultIndexPath);
            var plan = tops.Select(t =>
            {
                long todo = 0, bytes = 0;
                foreach (var e in Due(t, plan: true)) { todo++; bytes += e.EdocSize ?? 0; }
                return (Top: t, ToDo: todo, Bytes: bytes);
            }).ToList();
            RunProgress.Current.PlanExport(plan);
            RunProgress.Current.Phase("Export", $"Exporting {plan.Sum(p => p.ToDo):N0} document(s)");
            Log.Info($"Export: {plan.Sum(p => p.ToDo):N0} document(s) to do in {tops.Count} top folder(s), {_cfg.Parallelism} at a time{(retryFailed ? ", earlier failures included" : "")}.");

            // The appender is opened after planning, so a planning error leaves results.jsonl
            // untouched.
            _out = new JsonlAppender(_ws.ResultsPath);
            // At least one worker, even if Parallelism is set to zero or below.
            var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _cfg.Parallelism) };
            foreach (var (top, todo, _) in plan.Where(p => p.ToDo > 0))
            {
                // Checked between tops; inside a top, Due ends the loop.
                if (Stopping) break;
                Log.Info($"[{top.Index:D3}] {top.Name}: exporting {todo:N0} document(s)...");
                RunProgress.Current.TopState(top, "Exporting");
                // The token is not passed on: a document that has started finishes, whatever stops the run.
                await Parallel.ForEachAsync(Due(top, plan: false), po, async (e, _) => await ProcessAsync(top, e));
                // A top cut short by a stop keeps its Exporting state.
                if (!Stopping) RunProgress.Current.TopState(top, "Done");
            }
        }
        finally
        {
            // Every started document has ended by now, so all journal entries can go; the index is
            // saved last so that it matches the lines already appended.
            _out?.Dispose();
            _journal.Clear();
            _journal.Dispose();
            _index.TrySave(_ws.ResultIndexPath);
        }
        // Reached only if nothing above threw; then the next RemovePartials trusts the journal
        // alone and skips the scan of files/.
        var state = _ws.LoadState();
        state.ExportEndedCleanly = true;
        _ws.SaveState(state);

        // All failure statuses are summed into one count "with issues".
        Log.Ok($"Export: {_counts[(int)ResultStatus.Exported]:N0} exported, {_counts.Where((_, i) => Reclassifier.IsFailure((ResultStatus)i)).Sum():N0} with issues, {_counts[(int)ResultStatus.Empty]:N0} without content, {_counts[(int)ResultStatus.Skipped]:N0} skipped (shortcuts and other entries).");
        // A stop from a worker or from the license check outranks a cancellation.
        if (_stopCode != 0) return _stopCode;
        if (ct.IsCancellationRequested)
        {
            Log.Warn("Export stopped: the documents in progress were finished and saved. Run the same command again to continue.");
            return Exit.Cancelled;
        }
        // Old failures counted by the planning pass also give Exit.Partial, even if every document
        // exported this time succeeded.
        if (_failures == 0) return Exit.Success;
        Log.Warn($"{_failures:N0} document(s) of these top folders have a failure outcome: see the report for what to do, then run 'lfexport export --retry-failed'.");
        return Exit.Partial;
    }

    // The entries of one top that need exporting. The planning pass also counts the failures left as they are.
    private IEnumerable<LfEntry> Due(TopFolder top, bool plan)
    {
        // A listing resumed after a kill can hold an entry twice; it is exported once.
        var seen = new IdSet(1 << 16);
        foreach (var e in _ws.ReadInventory(top.Index))
        {
            // Folders are never exported; a repeated id is skipped after its first occurrence.
            if (e.Kind == EntryKind.Folder || !seen.Add(e.Id)) continue;
            // In the export pass every entry first checks stopping and the license; yield break
            // ends the parallel loop for this top, while documents already handed out still
            // finish.
            if (!plan && (Stopping || !LicenseStillValid())) yield break;
            // A document with no result has never been exported, or its outcome was never
            // recorded.
            if (!_index.TryGetValue(e.Id, out var r)) yield return e;
            else if (Reclassifier.IsFailure(r.Status)) { if (_retryFailed) yield return e; else if (plan) _failures++; }
            // A changed document is exported again: that is how delta picks up edits.
            else if (r.Status == ResultStatus.Exported && r.ModifiedTicks != (e.Modified?.UtcTicks ?? 0)) yield return e;
        }
    }

    /// <summary>
    /// Returns true without checking until the minute is up; a failed check stops the run with
    /// Exit.LicenseError and returns false.
    /// </summary>
    private bool LicenseStillValid()
    {
        if (DateTime.UtcNow < _nextLicenseCheck) return true;
        _nextLicenseCheck = DateTime.UtcNow.AddMinutes(1);
        if (LicenseGate.RunMayContinue(_license, _ws.Root, out var why)) return true;
        Stop(Exit.LicenseError, "Export stopping after the documents in progress: " + why);
        return false;
    }

    private void Stop(int code, string why)
    {
        // Only the first caller sets the code and logs a message, so many workers failing at once
        // produce one message.
        if (Interlocked.CompareExchange(ref _stopCode, code, 0) == 0) Log.Error(why);
    }

    private void CheckFreeSpace()
    {
        // Zero or a negative value turns the check off.
        if (_cfg.MinFreeSpaceGB <= 0) return;
        long free;
        // A share the platform cannot measure is not checked.
        try { free = new DriveInfo(_ws.Root).AvailableFreeSpace; }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return; }
        // Converts GB to bytes with 1L << 30: MinFreeSpaceGB 5 needs 5,368,709,120 bytes free.
        if (free < _cfg.MinFreeSpaceGB * (1L << 30))
            throw new ConfigException($"Only {free / (double)(1 << 30):N1} GB free on the drive of {_ws.Root}; the export needs at least {_cfg.MinFreeSpaceGB} GB (MinFreeSpaceGB). Free some space or lower the setting, then run again.");
    }

    // A kill leaves .part files: the journal names them; after an unclean end without one, files/ is scanned.
    private InflightRegistry RemovePartials()
    {
        var state = _ws.LoadState();
        var journal = new InflightRegistry(_ws.InflightPath);
        // The journal names paths relative to the root; names whose files no longer exist are
        // dropped.
        var stale = InflightRegistry.ReadStale(_ws.InflightPath).Select(rel => Path.Combine(_ws.Root, rel)).Where(File.Exists).ToList();
        // files/ is scanned only when no journal file exists and the last export did not end
        // cleanly.
        if (!journal.Exists && !state.ExportEndedCleanly && Directory.Exists(_ws.FilesDir))
            stale.AddRange(Directory.EnumerateFiles(_ws.FilesDir, "*.part", SearchOption.AllDirectories));
        foreach (var f in stale) File.Delete(f);
        if (stale.Count > 0) Log.Info($"Removed {stale.Count:N0} partial file(s) left by an interrupted export.");
        // The journal is emptied only after its files are deleted, so a kill during the deletes
        // leaves them named for the next run.
        journal.Clear();
        // Saved before any document starts, so a kill from here on makes the next run look for
        // partial files.
        state.ExportEndedCleanly = false;
        _ws.SaveState(state);
        return journal;
    }

    private async Task ProcessAsync(TopFolder top, LfEntry e)
    {
        // The loop runs a second time only after the output folder comes back.
        for (var tries = 0; ; tries++)
        {
            try
            {
                // Entries that are not documents are recorded as Skipped without asking the
                // source.
                Record(top, e, e.Kind == EntryKind.Document ? await ExportAsync(top, e) : new ExportResult { Status = ResultStatus.Skipped });
                return;
            }
            catch (SourceException ex)
            {
                // Only an outage or a failed sign-in gets here: no later document would fare better.
                Stop(Exit.HardFailure, ex.Outage ? ex.Message
                    : $"Laserfiche sign-in failed: {ex.Message} Stopping with the progress saved; check Api.Username and the password, then run again.");
                // Nothing is recorded, so the document stays due and the next run exports it.
                return;
            }
            catch (LocalIOException ex)
            {
                // Nothing is recorded: the document stays due for the next run.
                try
                {
                    // Only on the first try, and never for a full disk; if the gate reports the
                    // folder writable again, the whole export of this document is repeated. A
                    // cancel while waiting returns without setting a stop code.
                    if (!ex.DiskFull && tries == 0 && await _gate.WaitForOutputAsync(ex.Message, _ct)) continue;
                }
                catch (OperationCanceledException) { return; }
                // Any other local write failure stops the whole run, since later documents would
                // hit the same folder.
                Stop(Exit.HardFailure, ex.DiskFull
                    ? $"The output drive is full ({ex.Message}). Free some space, then run again: the export continues where it stopped."
                    : $"The output folder {_ws.Root} cannot be written ({ex.Message}). Check it, then run again: the export continues where it stopped.");
                return;
            }
        }
    }

    private void Record(TopFolder top, LfEntry e, ExportResult r)
    {
        // The entry's Modified time is stored so that Due can compare ticks next run and export
        // changed documents again.
        r.Id = e.Id; r.Top = top.Index; r.Modified = e.Modified; r.Version = AppInfo.Version; r.Utc = DateTime.UtcNow;
        _out!.Append(r);
        // Flushed after every line, so a kill keeps every outcome already recorded.
        _out.Flush();
        _index.Add(r);
        // Record runs on several workers at once, so the counters change only through Interlocked.
        Interlocked.Increment(ref _counts[(int)r.Status]);
        if (Reclassifier.IsFailure(r.Status))
        {
            Interlocked.Increment(ref _failures);
            Log.Warn($"  [{e.Id}] {e.Path}: {Reclassifier.Label(r.Status)}: {r.Error}");
        }
        RunProgress.Current.Document(top, r.Status, r.Bytes, e.Id, e.Path, r.Error ?? "");
    }

    /// <summary>
    /// These errors are never turned into a document result; they reach ProcessAsync and stop the
    /// run.
    /// </summary>
    private static bool Stops(SourceException ex) => ex.Outage || ex.Kind == ErrorKind.SignIn;

    private async Task<ExportResult> ExportAsync(TopFolder top, LfEntry e)
    {
        // Transfers are never cancelled, so a started document always finishes.
        var none = CancellationToken.None;
        var part = ExportRules.Decide(e, _cfg.ExportMode);
        var tiff = _cfg.ImageFormat.Equals("TIFF", StringComparison.OrdinalIgnoreCase);
        // Documents at or above AsyncPageThreshold pages go straight to a background task.
        bool fallback = false, useAsync = e.PageCount >= _cfg.AsyncPageThreshold;
        // Counts every try of the transfer across retries and fallbacks; TransferAsync increments
        // it.
        int attempts = 0;
        try
        {
            if (part == ExportPart.Nothing)
            {
                // The listed entry may lack content details, so it is fetched again (as probe does).
                var again = await Retry.RunAsync(() => _src.GetEntryAsync(e.Id, none), _cfg, $"read entry {e.Id}", none);
                // Listed values are never lowered: HasEdoc is ORed, PageCount takes the larger
                // value, and Extension is filled only if it was missing.
                e.HasEdoc |= again.HasEdoc; e.PageCount = Math.Max(e.PageCount, again.PageCount); e.Extension ??= again.Extension;
                part = ExportRules.Decide(e, _cfg.ExportMode);
                if (part == ExportPart.Nothing) return new ExportResult { Status = ResultStatus.Empty };
            }
            // Each fallback sets its flag, so its filter no longer matches. There are at most
            // three transfers, for example a timeout switches to a background task, then a content
            // error switches to TIFF, and a further error goes to the outer catch.
            while (true)
            {
                try { return await TransferAsync(); }
                // A PDF that cannot be generated may still come out as TIFF; a slow page export may
                // finish as a background task. Each is tried once.
                catch (SourceException ex) when (part == ExportPart.Image && !Stops(ex)
                    && ((ex.Kind == ErrorKind.Content && !tiff) || (ex.Kind == ErrorKind.Timeout && !useAsync)))
                {
                    Log.Debug($"Export {e.Id}: {ex.Message}; trying again {(ex.Kind == ErrorKind.Content ? "as TIFF" : "as a background task")}.");
                    if (ex.Kind == ErrorKind.Content) tiff = fallback = true; else useAsync = true;
                }
            }
        }
        catch (SourceException ex) when (!Stops(ex))
        {
            // The error kind decides the failure status; stopping errors and LocalIOException pass
            // through to ProcessAsync.
            return new ExportResult { Status = Reclassifier.StatusFor(ex.Kind), Part = part, Rule = ex.RuleName, HttpStatus = ex.HttpStatus, Error = ex.Message, Attempts = attempts };
        }

        async Task<ExportResult> TransferAsync()
        {
            // TIFF when the fallback is set, otherwise the configured format.
            var format = tiff ? "TIFF" : _cfg.ImageFormat;
            var ext = ExportRules.Extension(e, part, format);
            var dir = _ws.ExportDir(top.Index, e.Id);
            var final = Path.Combine(dir, $"{e.Id}.{ext}");
            var partial = final + ".part";
            var rel = Path.GetRelativePath(_ws.Root, partial);
            // Journalled before the file exists, so a kill at any point leaves it named.
            _journal!.Begin(rel);
            try
            {
                ExportResult r;
                // Creating the folder and opening the file go through Local, so a failure there
                // counts against the output folder; the stream is closed before the move.
                await using (var dest = Local(() => { Directory.CreateDirectory(dir); return new HashingFile(partial); }))
                {
                    // Retry may call this more than once; Restart empties the .part file and the
                    // hash before each new try.
                    await Retry.RunAsync(async () =>
                    {
                        attempts++;
                        dest.Restart();
                        await _src.ExportAsync(e, part, useAsync, dest, none, format);
                        return true;
                    }, _cfg, $"export {e.Id}", none);
                    // Flushed before the hash and byte count go into the result.
                    await dest.FlushAsync(none);
                    r = new ExportResult { Status = ResultStatus.Exported, Part = part, Ext = ext, Bytes = dest.Bytes, Sha256 = dest.Sha256(), Attempts = attempts, Async = useAsync, TiffFallback = fallback };
                }
                // Overwrite is on, so a changed or retried document replaces its earlier file.
                Local(() => { File.Move(partial, final, true); return true; });
                // Metadata is written only after the file is in place; its failure is kept in
                // MetaError and the status stays Exported.
                if (_cfg.IncludeMetadata) r.MetaError = await WriteMetadataAsync(e, Path.Combine(dir, $"{e.Id}.metadata.json"));
                return r;
            }
            finally
            {
                // Runs on success and on failure: after a move the delete finds no file, and after
                // a failure it removes the partial file; delete errors are swallowed so the result
                // or the first exception stands.
                _journal.End(rel);
                try { File.Delete(partial); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    // Fields, tags and the entry's own details beside the file; a failure here leaves the document exported.
    private async Task<string?> WriteMetadataAsync(LfEntry e, string path)
    {
        try
        {
            // Errors that stop the run are not caught here and pass through to ProcessAsync.
            var meta = await Retry.RunAsync(() => _src.GetMetadataAsync(e.Id, CancellationToken.None), _cfg, $"read the fields of {e.Id}", CancellationToken.None);
            var doc = new { id = e.Id, name = e.Name, path = e.Path, template = e.Template, creator = e.Creator, created = e.Created, modified = e.Modified, fields = meta.Fields, tags = meta.Tags };
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(doc, JsonOpts.Pretty));
            return null;
        }
        catch (SourceException ex) when (!Stops(ex)) { return ex.Message; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
    }

    // Local file work: its failures are the output folder's, not the document's.
    private static T Local<T>(Func<T> f)
    {
        // An UnauthorizedAccessException is wrapped in an IOException, so every LocalIOException
        // carries an IOException.
        try { return f(); }
        catch (IOException ex) { throw new LocalIOException(ex); }
        catch (UnauthorizedAccessException ex) { throw new LocalIOException(new IOException(ex.Message, ex)); }
    }

    /// <summary>The .part file a source writes into: hashed and counted as written; a failed
    /// write comes out as a LocalIOException, as the sources expect.</summary>
    private sealed class HashingFile : Stream
    {
        private readonly FileStream _fs;
        /// <summary>
        /// Not readonly: Restart replaces it with a fresh hash.
        /// </summary>
        private IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        /// <summary>
        /// FileMode.Create truncates a file left from before; FileShare.None keeps other writers
        /// out; 64 KiB buffer, asynchronous I/O.
        /// </summary>
        public HashingFile(string path) => _fs = new(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true);

        public long Bytes { get; private set; }

        /// <summary>
        /// GetHashAndReset leaves the hash empty, so this is read once, after the last write.
        /// </summary>
        public string Sha256() => Convert.ToHexStringLower(_hash.GetHashAndReset());

        // A retried transfer starts the file over.
        public void Restart()
        {
            // Nothing written yet, so there is nothing to undo.
            if (Bytes == 0) return;
            Guard(() => _fs.SetLength(0));
            _hash.Dispose(); _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Bytes = 0;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            // The hash and count are updated only after the write succeeds, so they always match
            // the file.
            try { await _fs.WriteAsync(buffer, ct); }
            catch (IOException ex) { throw new LocalIOException(ex); }
            _hash.AppendData(buffer.Span);
            Bytes += buffer.Length;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
        /// <summary>
        /// The synchronous path blocks on the asynchronous one, so both hash and count the same
        /// way.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override async Task FlushAsync(CancellationToken ct)
        {
            try { await _fs.FlushAsync(ct); }
            catch (IOException ex) { throw new LocalIOException(ex); }
        }
        public override void Flush() => Guard(_fs.Flush);

        private static void Guard(Action a)
        {
            try { a(); } catch (IOException ex) { throw new LocalIOException(ex); }
        }

        public override async ValueTask DisposeAsync()
        {
            // The hash is disposed first; disposing the file flushes it, and an I/O error there
            // becomes a LocalIOException.
            _hash.Dispose();
            try { await _fs.DisposeAsync(); } catch (IOException ex) { throw new LocalIOException(ex); }
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Length and Position report the bytes written; seeking and reading are unsupported.
        /// </summary>
        public override long Length => Bytes;
        public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
