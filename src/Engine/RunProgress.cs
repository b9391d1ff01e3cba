/*
 * Holds the live progress of one run in a process-wide singleton that the run updates and the
 * dashboard reads through Snapshot. Every method takes the same lock, so totals, per-top entries
 * and the recent-error queue change together, and a snapshot is always consistent. The expected
 * order is: Begin resets everything; Phase moves through the stages; PlanExport sets the totals;
 * Inventory, TopState, CorrectPlan and Document report work as it happens; End records the exit
 * code and settles unfinished tops. Snapshot copies everything into fresh objects, so readers
 * never hold the instances that are still being changed.
 */
namespace LfExport.Engine;

/// <summary>A copy of the live state of the current run, as read by the web
/// dashboard.</summary>
public sealed class ProgressSnapshot
{
    /// <summary>
    /// "Idle" matches the state RunProgress reports before Begin is first called.
    /// </summary>
    public string Phase { get; set; } = "Idle";
    public string Command { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Running { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public int? ExitCode { get; set; }
    public double ElapsedSeconds { get; set; }

    public long ToDo { get; set; }        // documents to export in this run
    /// <summary>
    /// Processed counts every reported document, whatever its status; the counters below split it
    /// by status.
    /// </summary>
    public long Processed { get; set; }
    public long Exported { get; set; }
    public long Denied { get; set; }
    public long Failed { get; set; }
    public long NotFound { get; set; }
    public long Content { get; set; }
    public long Unclassified { get; set; }
    public long Empty { get; set; }
    public long Skipped { get; set; }
    /// <summary>
    /// Bytes grows only for exported documents, while BytesToDo is the sum of the planned bytes
    /// over all tops.
    /// </summary>
    public long Bytes { get; set; }
    public long BytesToDo { get; set; }

    /// <summary>
    /// Both rates are measured from the start of the Export phase, not from the start of the run.
    /// </summary>
    public double DocsPerSecond { get; set; }
    public double BytesPerSecond { get; set; }
    /// <summary>
    /// Null unless the run is in the Export phase, the rate is above zero and documents remain.
    /// </summary>
    public double? EtaSeconds { get; set; }

    public long InventoryFolders { get; set; }
    public long InventoryDocuments { get; set; }

    public List<TopProgress> Tops { get; set; } = new();
    /// <summary>
    /// Newest first, holding at most MaxErrors entries.
    /// </summary>
    public List<RecentError> RecentErrors { get; set; } = new();
}

public sealed class TopProgress
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public string State { get; set; } = "Waiting"; // Waiting, Listing, Exporting, Done, Stopped, Nothing to do
    public long ToDo { get; set; }
    public long Processed { get; set; }
    public long Exported { get; set; }
    public long Denied { get; set; }
    public long Failed { get; set; }
    public long NotFound { get; set; }
    public long Content { get; set; }
    public long Unclassified { get; set; }
    public long Empty { get; set; }
    public long Skipped { get; set; }
    public long Bytes { get; set; }
    public long Folders { get; set; }
    public long Documents { get; set; }
}

public sealed class RecentError
{
    public DateTime Utc { get; set; }
    public int Id { get; set; }
    public string Path { get; set; } = "";
    /// <summary>
    /// The status enum's member name, stored as text.
    /// </summary>
    public string Status { get; set; } = "";
    public string Error { get; set; } = "";
}

/// <summary>
/// Live progress of the current run, shared with the web UI. Carries counters
/// only; the checkpoint in the output folder remains the source of truth, so a
/// dropped browser or a restarted service loses nothing.
/// </summary>
public sealed class RunProgress
{
    public static readonly RunProgress Current = new();

    /// <summary>
    /// Once the queue exceeds this count, the oldest errors are dropped.
    /// </summary>
    private const int MaxErrors = 100;
    private readonly object _gate = new();
    private readonly Dictionary<int, TopProgress> _tops = new();
    /// <summary>
    /// Planned bytes per top index, kept so that CorrectPlan can subtract the old estimate from the
    /// total.
    /// </summary>
    private readonly Dictionary<int, long> _plannedBytes = new();
    private readonly Queue<RecentError> _errors = new();

    private string _phase = "Idle";
    private string _command = "";
    private string _message = "";
    private bool _running;
    private DateTime? _started, _finished, _exportStarted;
    private int? _exit;
    private long _toDo, _processed, _exported, _denied, _failed, _notFound, _content,
                 _unclassified, _empty, _skipped, _bytes, _bytesToDo;
    private long _invFolders, _invDocs;

    public void Begin(string command)
    {
        lock (_gate)
        {
            // Begin resets all counters and per-top entries, so each command starts from zero.
            _tops.Clear(); _plannedBytes.Clear(); _errors.Clear();
            _phase = "Starting"; _command = command; _message = "";
            _running = true; _started = DateTime.UtcNow; _finished = null; _exportStarted = null;
            _exit = null;
            _toDo = _processed = _exported = _denied = _failed = _notFound = _content =
            _unclassified = _empty = _skipped = _bytes = _bytesToDo = _invFolders = _invDocs = 0;
        }
    }

    /// <summary>ETA is measured from here: preparing (reading the checkpoint,
    /// reloading the inventory, planning) can take many minutes and must not
    /// dilute the rate into a days-away ETA.</summary>
    public void Phase(string phase, string message = "")
    {
        lock (_gate)
        {
            _phase = phase; _message = message;
            // Only the first switch into "Export", matched by exact string, sets the ETA start;
            // entering Export again does not move it.
            if (phase == "Export" && _exportStarted == null) _exportStarted = DateTime.UtcNow;
        }
    }

    public void Message(string message) { lock (_gate) _message = message; }

    public void End(int exitCode, string message)
    {
        lock (_gate)
        {
            _running = false; _exit = exitCode; _finished = DateTime.UtcNow;
            // Any exit code not listed here is shown as "Error".
            _phase = exitCode switch
            {
                Exit.Success => "Done",
                Exit.Partial => "Done with issues",
                Exit.Paused => "Paused (time window)",
                Exit.Cancelled => "Stopped",
                Exit.LicenseError => "Stopped (license)",
                Exit.NoWork => "Configuration error",
                _ => "Error"
            };
            _message = message;
            // Tops still listing or exporting become "Stopped" when paused or cancelled and "Done"
            // otherwise; tops in any other state keep it.
            foreach (var t in _tops.Values)
                if (t.State is "Exporting" or "Listing")
                    t.State = exitCode is Exit.Paused or Exit.Cancelled ? "Stopped" : "Done";
        }
    }

    public void PlanExport(IEnumerable<(TopFolder Top, long ToDo, long Bytes)> plan)
    {
        lock (_gate)
        {
            // PlanExport replaces the totals rather than adding to them; processed counters and
            // top entries are left as they are.
            _toDo = 0; _bytesToDo = 0; _plannedBytes.Clear();
            foreach (var (top, todo, bytes) in plan)
            {
                var t = Get(top); t.ToDo = todo; t.State = todo == 0 ? "Nothing to do" : "Waiting";
                _toDo += todo; _bytesToDo += bytes; _plannedBytes[top.Index] = bytes;
            }
        }
    }

    /// <summary>Called when a top turns out to hold fewer documents than the
    /// recorded inventory estimate (it changed while being exported); keeps the
    /// ETA inputs consistent with what is actually exported.</summary>
    public void CorrectPlan(TopFolder top, long todo, long bytes)
    {
        lock (_gate)
        {
            var t = Get(top);
            // Totals shift by the difference; for example, a top planned at 500 and corrected to
            // 420 lowers _toDo by 80.
            _toDo += todo - t.ToDo; t.ToDo = todo;
            // A top absent from the plan counts as having had 0 planned bytes.
            _bytesToDo += bytes - _plannedBytes.GetValueOrDefault(top.Index);
            _plannedBytes[top.Index] = bytes;
        }
    }

    public void TopState(TopFolder top, string state) { lock (_gate) Get(top).State = state; }

    public void Inventory(TopFolder top, long folders, long docs, string state)
    {
        lock (_gate)
        {
            var t = Get(top);
            // Callers report cumulative counts per top, so only the change is added to the totals;
            // a top going from 10 to 25 folders adds 15.
            _invFolders += folders - t.Folders; _invDocs += docs - t.Documents;
            t.Folders = folders; t.Documents = docs; t.State = state;
        }
    }

    public void Document(TopFolder top, ResultStatus status, long bytes, int id, string path, string error)
    {
        lock (_gate)
        {
            var t = Get(top);
            t.Processed++; _processed++;
            switch (status)
            {
                case ResultStatus.Exported: t.Exported++; _exported++; t.Bytes += bytes; _bytes += bytes; break;
                case ResultStatus.AccessDenied: t.Denied++; _denied++; break;
                case ResultStatus.Failed: t.Failed++; _failed++; break;
                case ResultStatus.NotFound: t.NotFound++; _notFound++; break;
                case ResultStatus.ContentError: t.Content++; _content++; break;
                case ResultStatus.Unclassified: t.Unclassified++; _unclassified++; break;
                case ResultStatus.Empty: t.Empty++; _empty++; break;
                case ResultStatus.Skipped: t.Skipped++; _skipped++; break;
            }
            // Uses the same five failure statuses as Reclassifier.IsFailure.
            bool failed = status is ResultStatus.AccessDenied or ResultStatus.NotFound or ResultStatus.Failed
                                 or ResultStatus.ContentError or ResultStatus.Unclassified;
            if (failed)
            {
                _errors.Enqueue(new RecentError { Utc = DateTime.UtcNow, Id = id, Path = path, Status = status.ToString(), Error = error ?? "" });
                while (_errors.Count > MaxErrors) _errors.Dequeue();
            }
        }
    }

    /// <summary>
    /// The caller must hold _gate. A top seen for the first time gets an entry with default state and
    /// counters.
    /// </summary>
    private TopProgress Get(TopFolder top)
    {
        if (!_tops.TryGetValue(top.Index, out var t))
        {
            t = new TopProgress { Index = top.Index, Name = top.Name };
            _tops[top.Index] = t;
        }
        return t;
    }

    public ProgressSnapshot Snapshot()
    {
        lock (_gate)
        {
            var end = _finished ?? DateTime.UtcNow;
            double elapsed = _started == null ? 0 : (end - _started.Value).TotalSeconds;
            var since = _exportStarted;
            // The window is at least one second, so 5 documents done 0.3 s into the export give a
            // rate of 5/s instead of about 16.7/s.
            double window = since == null ? 0 : Math.Max(1, (end - since.Value).TotalSeconds);
            double rate = window > 0 ? _processed / window : 0;
            double rateBytes = window > 0 ? _bytes / window : 0;
            // For example, 10,000 to do, 4,000 processed and a rate of 20/s give an ETA of 300 s.
            double? eta = _running && _phase == "Export" && rate > 0 && _toDo > _processed
                ? (_toDo - _processed) / rate : null;
            return new ProgressSnapshot
            {
                Phase = _phase, Command = _command, Message = _message,
                Running = _running, StartedUtc = _started, FinishedUtc = _finished, ExitCode = _exit,
                ElapsedSeconds = elapsed,
                ToDo = _toDo, Processed = _processed, Exported = _exported, Denied = _denied,
                Failed = _failed, NotFound = _notFound, Content = _content, Unclassified = _unclassified,
                Empty = _empty, Skipped = _skipped, Bytes = _bytes, BytesToDo = _bytesToDo,
                DocsPerSecond = rate, BytesPerSecond = rateBytes, EtaSeconds = eta,
                InventoryFolders = _invFolders, InventoryDocuments = _invDocs,
                Tops = _tops.Values.OrderBy(t => t.Index).Select(t => new TopProgress
                {
                    Index = t.Index, Name = t.Name, State = t.State, ToDo = t.ToDo, Processed = t.Processed,
                    Exported = t.Exported, Denied = t.Denied, Failed = t.Failed, NotFound = t.NotFound,
                    Content = t.Content, Unclassified = t.Unclassified, Empty = t.Empty, Skipped = t.Skipped,
                    Bytes = t.Bytes, Folders = t.Folders, Documents = t.Documents
                }).ToList(),
                RecentErrors = _errors.Reverse().ToList()
            };
        }
    }
}
