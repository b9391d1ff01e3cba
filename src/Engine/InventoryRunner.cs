/*
 * Lists the source's folder trees into per-top-folder inventory files. RunAsync loads the saved
 * top folders, or rediscovers them on first use or refresh, and runs WalkAsync on several of them
 * at once. Each walk takes over a finished file left on disk, resumes from a ".partial" file and
 * its ".walked" markers, or starts fresh. Inside a walk, worker tasks pop folders from one shared
 * stack and list them through ListAsync, whose semaphore caps listings across all walks. Entries
 * and errors are flushed to disk before a folder's marker is written, and finished files are
 * renamed into place before the shared top list is saved.
 */
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport.Engine;

/// <summary>
/// Step 1: list every top folder's tree into the workspace inventory. Each top folder is
/// listed by a pool of workers sharing one frontier; progress is checkpointed to a
/// ".walked" file so an interrupted listing can be resumed instead of started over.</summary>
public sealed class InventoryRunner
{
    private readonly AppConfig _cfg;
    private readonly ISource _src;
    private readonly Workspace _ws;
    /// <summary>
    /// Shared by every concurrent WalkAsync, so the clamped ListParallelism caps listings across
    /// all top folders together, not per top folder.
    /// </summary>
    private readonly SemaphoreSlim _listGate;

    // Listed folders are checkpointed in batches of this size, or at least this often.
    private const int MarkerBatch = 64;
    /// <summary>
    /// Checked only when a folder finishes listing, so with slow folders the gap between syncs can
    /// be longer than this.
    /// </summary>
    private static readonly TimeSpan MarkerInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Guards the shared TopFolder objects and SaveTops(all), because walks for different top
    /// folders finish concurrently and each saves the whole list.
    /// </summary>
    private readonly object _topsGate = new();

    public InventoryRunner(AppConfig cfg, ISource src, Workspace ws)
    {
        _cfg = cfg; _src = src; _ws = ws;
        // Example: a ListParallelism of 0 gives 1 permit, and 50 gives 32.
        _listGate = new SemaphoreSlim(Math.Clamp(cfg.ListParallelism, 1, 32));
    }

    /// <summary>
    /// Returns an exit code. With refresh, every top folder that is not missing is listed again;
    /// with retryErrors, those that finished with errors are listed again.
    /// </summary>
    public async Task<int> RunAsync(bool refresh, bool retryErrors, CancellationToken ct)
    {
        var tops = _ws.LoadTops();
        // Discovery runs only when nothing is saved yet or on refresh; otherwise the saved list
        // alone decides what gets listed.
        if (tops.Count == 0 || refresh)
            tops = await DiscoverAsync(tops, ct);

        // Missing top folders are never listed. Example: a Done top folder is skipped unless
        // refresh is set, and a DoneWithErrors one is skipped unless refresh or retryErrors is
        // set.
        var worklist = tops.Where(t => t.Status == TopStatus.Pending
                                       || (refresh && t.Status != TopStatus.Missing)
                                       || (retryErrors && t.Status == TopStatus.DoneWithErrors)).ToList();

        if (worklist.Count == 0)
        {
            Log.Ok(
                $"Inventory already complete for {tops.Count(t => t.Status != TopStatus.Missing)} top folder(s). Use 'delta' to pick up changes.");
            return Exit.Success;
        }

        Log.Info(
            $"Inventory: listing {worklist.Count} of {tops.Count(t => t.Status != TopStatus.Missing)} top folder(s), " +
            $"up to {Math.Clamp(_cfg.ListParallelism, 1, 32)} folder listings at a time.");
        RunProgress.Current.Phase("Inventory", $"Listing {worklist.Count} top folder(s)");
        foreach (var t in worklist)
            RunProgress.Current.Inventory(t, 0, 0, "Waiting");

        // Up to 4 top folders are walked at once, and each walk runs its own worker pool.
        var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(_cfg.Parallelism, 1, 4), CancellationToken = ct };
        // The full tops list is passed so each walk can save every top folder's record when it
        // finishes.
        await Parallel.ForEachAsync(worklist, po, async (top, c) => await WalkAsync(top, tops, refresh, c));

        // Reached only after all walks succeed; an exception from a walk propagates out of
        // ForEachAsync, and the state is then not updated.
        var state = _ws.LoadState();
        state.LastInventoryUtc = DateTime.UtcNow;
        state.Source = _src.Describe;
        _ws.SaveState(state);

        var measured = tops.Where(t => t.Status != TopStatus.Missing).ToList();
        int errs = measured.Sum(t => t.ListErrors);
        Log.Ok($"Inventory: {measured.Sum(t => t.Folders):N0} folders, {measured.Sum(t => t.Documents):N0} documents, {measured.Sum(t => t.Shortcuts):N0} shortcuts; {errs:N0} folder(s) could not be listed.");
        // Any folder that could not be listed makes the run a partial success.
        return errs > 0 ? Exit.Partial : Exit.Success;
    }

    // Reads the starting folder and merges its subfolders with the known top folders. Documents
    // lying directly in the starting folder form top folder 0; known top folders no longer found
    // are kept and marked missing.
    private async Task<List<TopFolder>> DiscoverAsync(List<TopFolder> existing, CancellationToken ct)
    {
        // A failure to list the starting folder propagates and ends discovery; no error record is
        // written for it.
        var children = await Retry.RunAsync(() => _src.ListChildrenAsync(_cfg.RootEntryId, ct), _cfg, "list the starting folder", ct);
        var include = new HashSet<string>(_cfg.IncludeTopFolders, StringComparer.OrdinalIgnoreCase);
        var exclude = new HashSet<string>(_cfg.ExcludeTopFolders, StringComparer.OrdinalIgnoreCase);
        // Index 0 is left out because its Id is the starting folder's own Id, not a subfolder's.
        // ToDictionary requires the saved Ids to be unique.
        var known = existing.Where(t => t.Index > 0).ToDictionary(t => t.Id);
        // New indexes continue after the highest saved one and are never reused. Example: saved
        // indexes 0, 1 and 5 give 6; only index 0 gives max(1, 1) = 1.
        int nextIndex = existing.Count == 0 ? 1 : Math.Max(1, existing.Max(t => t.Index) + 1);

        var list = new List<TopFolder>();
        // Top folder 0 exists only without an include filter and only while the starting folder
        // holds non-folder entries.
        if (include.Count == 0 && children.Any(k => k.Kind != EntryKind.Folder))
        {
            var rootDocs = existing.FirstOrDefault(t => t.Index == 0)
                           ?? new TopFolder { Index = 0, Id = _cfg.RootEntryId, Name = "(documents in the starting folder)" };
            if (rootDocs.Status == TopStatus.Missing)
                rootDocs.Status = TopStatus.Pending;
            list.Add(rootDocs);
        }

        // Sorting by name means new top folders receive indexes in name order.
        foreach (var folder in children.Where(k => k.Kind == EntryKind.Folder).OrderBy(k => k.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (include.Count > 0 && !include.Contains(folder.Name))
                continue;
            // The include filter is checked first, so a name listed in both filters is still
            // excluded.
            if (exclude.Contains(folder.Name))
                continue;
            if (known.TryGetValue(folder.Id, out var found))
            {
                // A renamed folder keeps its index and therefore its files; only the recorded name
                // changes.
                found.Name = folder.Name;
                if (found.Status == TopStatus.Missing)
                    found.Status = TopStatus.Pending;
                list.Add(found);
            }
            else
            {
                list.Add(new TopFolder { Index = nextIndex++, Id = folder.Id, Name = folder.Name, Status = TopStatus.Pending });
            }
        }

        // This also covers folders now filtered out and a top folder 0 with no documents left:
        // they are kept as Missing rather than dropped.
        foreach (var gone in existing.Where(o => !list.Contains(o)))
        {
            gone.Status = TopStatus.Missing;
            list.Add(gone);
        }

        list.Sort((a, b) => a.Index.CompareTo(b.Index));
        _ws.SaveTops(list);

        if (include.Count > 0)
            foreach (var name in include.Where(n => !list.Any(t => t.Name.Equals(n, StringComparison.OrdinalIgnoreCase))))
                Log.Warn("IncludeTopFolders: no top folder named \"" + name + "\".");

        Log.Info($"Found {list.Count(t => t.Status != TopStatus.Missing)} top folder(s) under entry {_cfg.RootEntryId}.");
        return list;
    }

    private async Task WalkAsync(TopFolder top, List<TopFolder> all, bool refresh, CancellationToken ct)
    {
        string inventoryFile = _ws.InventoryFile(top.Index);
        string partialFile = inventoryFile + ".partial";
        string walkedFile = inventoryFile + ".walked";
        string errorsFinal = _ws.FolderErrorsFile(top.Index);
        string errorsPartial = errorsFinal + ".partial";

        // Takes over a finished file only when it is not a refresh, the top folder is still
        // Pending, and no partial listing is lying next to the file.
        if (!refresh && top.Status == TopStatus.Pending && File.Exists(inventoryFile) && !File.Exists(partialFile)
            && AdoptFinishedListing(top, all, errorsFinal, errorsPartial, walkedFile))
            return;

        IdSet? previous = null;
        // On refresh the old inventory stays in place until the final rename below, so deletions
        // can be found by comparing it with the ids seen in this listing.
        if (refresh && File.Exists(inventoryFile))
        {
            previous = new IdSet(1 << 20);
            foreach (var e in _ws.ReadInventory(top.Index))
                if (e.Kind != EntryKind.Folder)
                    previous.Add(e.Id);
        }

        int folders = 0, docs = 0, shortcuts = 0, errors = 0;
        long bytes = 0;
        // Ids already written for this top folder; used to drop repeats across pages, retries and
        // resumes.
        var seen = new IdSet(1 << 20);
        var pending = new List<(int Id, string Path)>();
        var lastLog = DateTime.UtcNow;

        // Top folder 0 never resumes. Example: with InventoryResumeMaxDays at 7, a partial file
        // last written 8 days ago is discarded and listing starts over.
        bool resume = top.Index > 0 && File.Exists(partialFile) && File.Exists(walkedFile)
                      && DateTime.UtcNow - File.GetLastWriteTimeUtc(partialFile) < TimeSpan.FromDays(_cfg.InventoryResumeMaxDays);
        if (resume)
        {
            // These files are appended to below, so each is first made to end with a newline.
            Workspace.EnsureTrailingNewline(partialFile);
            Workspace.EnsureTrailingNewline(walkedFile);
            Workspace.EnsureTrailingNewline(errorsPartial);

            var walked = new IdSet(1 << 20);
            foreach (var r in Workspace.ReadJsonl<WalkedRecord>(walkedFile))
                walked.Add(r.Id);

            // Rebuilds the counts from the entries already written. A folder without a marker goes
            // back on the stack; its children that were already written are skipped later through
            // seen. Example: entries A, B and C with markers for A and B leave only C to list.
            foreach (var e in Workspace.ReadJsonl<LfEntry>(partialFile))
            {
                if (!seen.Add(e.Id))
                    continue;
                switch (e.Kind)
                {
                    case EntryKind.Folder:
                        folders++;
                        if (!walked.Contains(e.Id))
                            pending.Add((e.Id, e.Path));
                        break;
                    case EntryKind.Shortcut:
                        shortcuts++;
                        break;
                    default:
                        docs++;
                        bytes += e.EdocSize.GetValueOrDefault();
                        break;
                }
            }

            // Only the errors of folders with a marker stand: a folder without one is listed again
            // and records its error anew.
            var kept = Workspace.ReadJsonl<FolderError>(errorsPartial).Where(fe => walked.Contains(fe.Id)).ToList();
            // Written to a temporary file and moved over the original, so the errors file is
            // replaced as a whole.
            File.WriteAllLines(errorsPartial + ".tmp", kept.Select(fe => JsonSerializer.Serialize(fe, JsonOpts.Compact)));
            File.Move(errorsPartial + ".tmp", errorsPartial, true);
            errors = kept.Count;

            // Without the top folder's own entry the partial listing is not rooted in this top
            // folder, so it is discarded.
            if (!seen.Contains(top.Id))
                resume = false;
            else
                Log.Info($"[{top.Index:D3}] {top.Name}: resuming the interrupted listing: {folders:N0} folders and {docs:N0} documents already listed, {pending.Count:N0} folder(s) still to list.");
        }

        if (!resume)
        {
            // A fresh start removes leftovers so that nothing from an earlier attempt is mixed in.
            foreach (var stale in new[] { partialFile, walkedFile, errorsPartial })
                if (File.Exists(stale))
                    File.Delete(stale);
            seen.Clear();
            pending.Clear();
            folders = docs = shortcuts = errors = 0;
            bytes = 0;
            Log.Info($"[{top.Index:D3}] {top.Name}: listing...");
        }

        RunProgress.Current.Inventory(top, folders, docs, "Listing");

        // Serialises writes to both writers, the counters, seen and markerQueue; the frontier
        // stack has its own lock.
        var gate = new object();
        var frontier = new Stack<(int Id, string Path)>();
        // One permit is released per queued folder. When outstanding reaches zero, workerCount
        // extra permits are released so every worker wakes, finds the stack empty and exits.
        var available = new SemaphoreSlim(0);
        // Folders queued or still being listed.
        int outstanding = 0;
        int workerCount = Math.Clamp(_cfg.ListParallelism, 1, 32);
        var encoding = new UTF8Encoding(false);
        // Create truncates whatever exists, while Append keeps the records rebuilt above.
        var mode = resume ? FileMode.Append : FileMode.Create;

        {
            await using var ps = new FileStream(partialFile, mode, FileAccess.Write, FileShare.Read, 65536);
            await using var w = new StreamWriter(ps, encoding, 32768);
            await using var es = new FileStream(errorsPartial, mode, FileAccess.Write, FileShare.Read, 4096);
            await using var ew = new StreamWriter(es, encoding);
            await using var mw = new StreamWriter(walkedFile, resume, encoding);

            var markerQueue = new List<int>();
            var lastSync = DateTime.UtcNow;

            // Top folder 0 lists the starting folder on this thread and keeps only non-folder
            // entries, since subfolders are top folders of their own. Nothing is queued, so the
            // workers exit at once.
            if (top.Index == 0)
            {
                var rootError = await ListAsync(_cfg.RootEntryId, "\\", top, ct, (page, _) =>
                {
                    lock (gate)
                        Record(page, _cfg.RootEntryId, "", false);
                    return Task.CompletedTask;
                });
                if (rootError is not null)
                {
                    ew.WriteLine(JsonSerializer.Serialize(rootError, JsonOpts.Compact));
                    errors++;
                }
            }
            else if (!resume)
            {
                // A fresh listing writes the top folder's own entry first and flushes it to disk;
                // resume and AdoptFinishedListing both rely on this entry being present.
                var root = new LfEntry
                {
                    Id = top.Id, ParentId = _cfg.RootEntryId, Kind = EntryKind.Folder,
                    Name = top.Name, Path = "\\" + top.Name, Top = top.Index
                };
                w.WriteLine(JsonSerializer.Serialize(root, JsonOpts.Compact));
                w.Flush();
                ps.Flush(true);
                seen.Add(top.Id);
                folders++;
                pending.Add((top.Id, root.Path));
            }

            foreach (var folder in pending)
                Enqueue(folder);
            // With nothing queued (top folder 0, or a resume where every folder has a marker),
            // this wakes every worker so it can return.
            if (outstanding == 0)
                available.Release(workerCount);

            // A worker failure cancels this token, which stops the sibling workers without
            // cancelling the caller's token.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Exception? failure = null;
            var workers = new Task[workerCount];
            for (int i = 0; i < workers.Length; i++)
                workers[i] = Task.Run(WorkAsync, CancellationToken.None);

            try
            {
                try
                {
                    // Cancellation is swallowed here; a worker failure is rethrown below, and then
                    // the caller's cancellation.
                    await Task.WhenAll(workers);
                }
                catch (OperationCanceledException)
                {
                }
            }
            finally
            {
                // Markers for folders already on disk are saved even after a failure or
                // cancellation, so a resume skips them. An IOException here is ignored so it does
                // not replace the original exception.
                lock (gate)
                {
                    try { SyncMarkers(); }
                    catch (IOException) { }
                }
            }

            if (failure is not null)
                ExceptionDispatchInfo.Capture(failure).Throw();
            ct.ThrowIfCancellationRequested();

            // Final flush before the files are renamed into place.
            w.Flush();
            ps.Flush(true);
            ew.Flush();
            es.Flush(true);

            void Enqueue((int Id, string Path) folder)
            {
                // Counted before the push, and a parent folder is counted down only after its
                // children are queued, so outstanding cannot reach zero while work remains.
                Interlocked.Increment(ref outstanding);
                // A stack makes the walk depth-first.
                lock (frontier)
                    frontier.Push(folder);
                available.Release();
            }

            // Called under the gate: writes a page of children and queues the subfolders.
            void Record(IReadOnlyList<LfEntry> page, int parentId, string parentPath, bool foldersToo)
            {
                foreach (var e in page)
                {
                    if (!foldersToo && e.Kind == EntryKind.Folder)
                        continue;
                    // A retried listing may deliver pages again, and seen drops the repeats.
                    if (!seen.Add(e.Id))
                        continue;
                    e.Top = top.Index;
                    e.ParentId = parentId;
                    // Example: parent path "\Finance" and name "Reports" give "\Finance\Reports";
                    // for top folder 0 the parent path is "", giving "\Reports".
                    e.Path = parentPath + "\\" + e.Name;
                    w.WriteLine(JsonSerializer.Serialize(e, JsonOpts.Compact));
                    switch (e.Kind)
                    {
                        case EntryKind.Folder:
                            folders++;
                            Enqueue((e.Id, e.Path));
                            break;
                        case EntryKind.Shortcut:
                            shortcuts++;
                            break;
                        default:
                            docs++;
                            bytes += e.EdocSize.GetValueOrDefault();
                            break;
                    }
                }

                // Updates progress when this page crossed a multiple of 200. Example: a page of 50
                // bringing the total to 410 leaves 10, so it updates; a total of 350 leaves 150,
                // so it does not.
                if ((folders + docs) % 200 < page.Count)
                    RunProgress.Current.Inventory(top, folders, docs, "Listing");
                if ((DateTime.UtcNow - lastLog).TotalSeconds >= 15)
                {
                    lastLog = DateTime.UtcNow;
                    Log.Info($"  [{top.Index:D3}] {top.Name}: {folders:N0} folders, {docs:N0} documents so far...");
                }
            }

            // Called under the gate: a folder is marked listed only after its entries are on disk.
            void SyncMarkers()
            {
                if (markerQueue.Count == 0)
                    return;
                // Entries and errors reach the disk before their markers, so a marker never stands
                // for a folder whose entries could be lost.
                w.Flush();
                ps.Flush(true);
                ew.Flush();
                es.Flush(true);
                foreach (var id in markerQueue)
                    mw.WriteLine(JsonSerializer.Serialize(new WalkedRecord { Id = id }, JsonOpts.Compact));
                mw.Flush();
                markerQueue.Clear();
                lastSync = DateTime.UtcNow;
            }

            async Task WorkAsync()
            {
                try
                {
                    while (true)
                    {
                        // Each permit matches one push, so the stack is empty here only after the
                        // final wake-up.
                        await available.WaitAsync(stop.Token);
                        (int Id, string Path) folder;
                        lock (frontier)
                        {
                            if (frontier.Count == 0)
                                return;
                            folder = frontier.Pop();
                        }

                        var error = await ListAsync(folder.Id, folder.Path, top, stop.Token, (page, _) =>
                        {
                            lock (gate)
                                Record(page, folder.Id, folder.Path, true);
                            return Task.CompletedTask;
                        });

                        lock (gate)
                        {
                            // A folder that failed to list is still marked, so a resume does not
                            // retry it and keeps its recorded error.
                            if (error is not null)
                            {
                                ew.WriteLine(JsonSerializer.Serialize(error, JsonOpts.Compact));
                                errors++;
                            }
                            // Queued only after all of the folder's pages have been recorded.
                            markerQueue.Add(folder.Id);
                            if (markerQueue.Count >= MarkerBatch || DateTime.UtcNow - lastSync >= MarkerInterval)
                                SyncMarkers();
                        }

                        // The last folder to finish wakes all workers so they exit.
                        if (Interlocked.Decrement(ref outstanding) == 0)
                            available.Release(workerCount);
                    }
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    lock (gate)
                        failure ??= ex;
                    stop.Cancel();
                }
            }
        }

        List<DeletedRecord>? deleted = null;
        // Deletions are recorded only for a refresh with no listing errors; a folder that could
        // not be listed would otherwise make its contents look deleted.
        if (previous is not null && errors == 0)
        {
            deleted = new List<DeletedRecord>();
            foreach (var e in _ws.ReadInventory(top.Index))
                if (e.Kind != EntryKind.Folder && !seen.Contains(e.Id))
                    deleted.Add(new DeletedRecord { Id = e.Id, Top = top.Index, Path = e.Path, Utc = DateTime.UtcNow });
        }
        else if (previous is not null)
        {
            Log.Warn($"  [{top.Index:D3}] {errors} folder(s) could not be listed, so deletions were not recorded for this top folder (nothing is wrongly reported deleted).");
        }

        // The files are renamed before the top folders are saved. A stop between the two leaves
        // the situation AdoptFinishedListing handles.
        File.Move(partialFile, inventoryFile, true);
        File.Move(errorsPartial, errorsFinal, true);
        if (File.Exists(walkedFile))
            File.Delete(walkedFile);

        lock (_topsGate)
        {
            if (deleted is not null && deleted.Count > 0)
            {
                // Deletion records from every top folder go into one shared file, so they are
                // appended under _topsGate.
                using (var appender = new JsonlAppender(_ws.DeletedPath))
                {
                    foreach (var d in deleted)
                        appender.Append(d);
                    Log.Warn($"  [{top.Index:D3}] {deleted.Count:N0} entries are no longer in Laserfiche since the last inventory (their exported files are kept).");
                }
            }

            top.Folders = folders;
            top.Documents = docs;
            top.Shortcuts = shortcuts;
            top.ListErrors = errors;
            top.KnownBytes = bytes;
            top.InventoriedUtc = DateTime.UtcNow;
            top.Status = errors > 0 ? TopStatus.DoneWithErrors : TopStatus.Done;
            _ws.SaveTops(all);
        }

        RunProgress.Current.Inventory(top, folders, docs, errors > 0 ? "Listed with errors" : "Listed");
        Log.Ok($"[{top.Index:D3}] {top.Name}: {folders:N0} folders, {docs:N0} documents, {shortcuts:N0} shortcuts{(errors > 0 ? $"; {errors} folder(s) could not be listed" : "")}.");
    }

    // A previous run may have finished a listing and renamed it into place but stopped before
    // recording it; if the file on disk is a consistent listing of this top folder, take it over.
    private bool AdoptFinishedListing(TopFolder top, List<TopFolder> all, string errorsFinal, string errorsPartial, string walkedFile)
    {
        // Counts are rebuilt from the file, with repeated ids skipped, just as in WalkAsync.
        int folders = 0, docs = 0, shortcuts = 0;
        long bytes = 0;
        var seen = new IdSet(1 << 20);
        bool first = true;

        foreach (var e in _ws.ReadInventory(top.Index))
        {
            if (first)
            {
                first = false;
                // For a numbered top folder, the first entry must be the top folder's own folder
                // entry; for top folder 0, it must be a child of the starting folder.
                bool rooted = top.Index > 0
                    ? e.Id == top.Id && e.Kind == EntryKind.Folder
                    : e.ParentId == _cfg.RootEntryId;
                if (!rooted)
                    return false;
            }
            // A single entry belonging to another top folder rejects the file.
            if (e.Top != top.Index)
                return false;
            if (!seen.Add(e.Id))
                continue;
            switch (e.Kind)
            {
                case EntryKind.Folder:
                    folders++;
                    break;
                case EntryKind.Shortcut:
                    shortcuts++;
                    break;
                default:
                    docs++;
                    bytes += e.EdocSize.GetValueOrDefault();
                    break;
            }
        }
        // An empty file is accepted only for top folder 0, which can legitimately have no entries.
        if (first && top.Index > 0)
            return false;

        // Completes the rename and cleanup that WalkAsync performs after a successful listing.
        if (File.Exists(errorsPartial))
            File.Move(errorsPartial, errorsFinal, true);
        if (File.Exists(walkedFile))
            File.Delete(walkedFile);

        int errors = 0;
        foreach (var _ in _ws.ReadFolderErrors(top.Index))
            errors++;

        lock (_topsGate)
        {
            top.Folders = folders;
            top.Documents = docs;
            top.Shortcuts = shortcuts;
            top.ListErrors = errors;
            top.KnownBytes = bytes;
            // The file's write time is used, because that is when the listing was actually made.
            top.InventoriedUtc = File.GetLastWriteTimeUtc(_ws.InventoryFile(top.Index));
            top.Status = errors > 0 ? TopStatus.DoneWithErrors : TopStatus.Done;
            _ws.SaveTops(all);
        }

        RunProgress.Current.Inventory(top, folders, docs, errors > 0 ? "Listed with errors" : "Listed");
        Log.Ok($"[{top.Index:D3}] {top.Name}: the previous run finished listing this folder but was interrupted before recording it; using that listing: {folders:N0} folders, {docs:N0} documents, {shortcuts:N0} shortcuts{(errors > 0 ? $"; {errors} folder(s) could not be listed" : "")}.");
        return true;
    }

    // Lists one folder's children page by page. A folder that cannot be listed is returned as an
    // error to record; when the server does not answer at all, the run stops instead.
    private async Task<FolderError?> ListAsync(int folderId, string path, TopFolder top, CancellationToken ct,
        Func<IReadOnlyList<LfEntry>, CancellationToken, Task> onPage)
    {
        // This semaphore is shared by every walk; it is taken before retries start and held across
        // all of them.
        await _listGate.WaitAsync(ct);
        try
        {
            try
            {
                await Retry.RunAsync(async () =>
                {
                    await _src.ListChildrenPagedAsync(folderId, onPage, ct);
                    return true;
                }, _cfg, "list " + path, ct);
                return null;
            }
            catch (SourceException ex) when (ex.Kind is ErrorKind.Timeout or ErrorKind.Unreachable or ErrorKind.Unclassified)
            {
                string message = ex.Outage
                    ? ex.Message + " (while listing " + path + ")"
                    : $"Laserfiche did not answer while listing {path} ({ex.Message}). Stopping so nothing is recorded wrongly; run again to resume.";
                throw new SourceException(ex.Kind, message, ex.HttpStatus, ex) { Outage = ex.Outage, RuleName = ex.RuleName };
            }
            catch (SourceException ex) when (ex.Kind != ErrorKind.SignIn)
            {
                Log.Warn("  Cannot list " + path + ": " + ex.Message);
                return new FolderError
                {
                    Id = folderId, Top = top.Index, Path = path, Kind = ex.Kind, Error = ex.Message, Utc = DateTime.UtcNow
                };
            }
        }
        finally
        {
            _listGate.Release();
        }
    }

    /// <summary>
    /// One JSON line, {"id":N}, per folder whose listing is finished, written to the ".walked"
    /// file.
    /// </summary>
    private sealed class WalkedRecord
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
    }
}
