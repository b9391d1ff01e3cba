/*
 * Re-evaluates failure outcomes in the append-only results log against the current rule table. A
 * first pass scans every line and keeps, for each document id, the byte offset of its latest line,
 * but only while that line is a non-local failure. A later success or local outcome drops the id.
 * The offsets are sorted, and a second pass re-reads just those lines with LineReader, classifies
 * them again and tallies transitions and per-rule counts. Unless this is a dry run, one record is
 * appended per changed document, and the summary is logged after the appender is flushed and
 * disposed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport.Engine;

/// <summary>
/// Re-runs the error classification over the recorded errors. Used after the
/// rule table changed (for instance through an override file): reclassify, then
/// reconcile. Records are appended as latest-wins overrides.
/// </summary>
public sealed class Reclassifier
{
    private readonly Workspace _ws;
    private readonly ErrorRules _rules;

    public Reclassifier(Workspace ws, ErrorRules rules) { _ws = ws; _rules = rules; }

    /// <summary>The category the manifest records for an error kind.</summary>
    public static ResultStatus StatusFor(ErrorKind kind) => kind switch
    {
        ErrorKind.AccessDenied => ResultStatus.AccessDenied,
        ErrorKind.NotFound => ResultStatus.NotFound,
        ErrorKind.Content => ResultStatus.ContentError,
        ErrorKind.Unclassified => ResultStatus.Unclassified,
        ErrorKind.Transient or ErrorKind.Timeout => ResultStatus.Failed,
        _ => ResultStatus.Failed
    };

    /// <summary>
    /// The five statuses here are exactly those StatusFor can return, so a reclassified record is
    /// still a failure and stays eligible on a later run; Exported, Empty and Skipped are not
    /// failures.
    /// </summary>
    public static bool IsFailure(ResultStatus s) => s is ResultStatus.AccessDenied or ResultStatus.NotFound or
        ResultStatus.Failed or ResultStatus.ContentError or ResultStatus.Unclassified;

    /// <summary>Exit code: 0 on success. With --dry-run, nothing is written.</summary>
    public int Run(bool dryRun, CancellationToken ct = default)
    {
        RunProgress.Current.Phase("Reclassify", dryRun ? "Previewing the rule table against recorded errors..."
                                                       : "Applying the rule table to recorded errors...");
        Log.Info($"Reclassify: {_rules.Rules.Count} rules{(_rules.OverrideFile != null ? " (including " + _rules.OverrideFile + ")" : " (built-in only)")}.");

        // Latest wins: earlier passes may have appended overrides.
        // Only the byte offsets are kept resident (one line per failed document);
        // the lines themselves are re-read in place when needed.
        var latest = new Dictionary<int, long>();
        long lines = 0;
        // Each line overwrites the id's entry, so only the newest outcome counts; for example, id
        // 7 failing at offset 100, exporting at 900 and failing at 1500 ends with 1500.
        ScanLines(_ws.ResultsPath, (offset, line) =>
        {
            lines++;
            ResultHead? head;
            // A line that is not valid JSON is skipped and leaves every id's entry as it was.
            try { head = JsonSerializer.Deserialize<ResultHead>(line, JsonOpts.Compact); } catch (JsonException) { return; }
            if (head == null) return;
            // A local outcome is handled like a success: it removes the id instead of keeping an
            // earlier failure.
            if (IsFailure(head.Status) && !head.Local) latest[head.Id] = offset;
            else latest.Remove(head.Id);
        }, ct);
        var failed = new long[latest.Count];
        latest.Values.CopyTo(failed, 0);
        latest = null; // let the rest of the table go before the second pass
        // Sorted offsets make the second pass move forward through the file, so consecutive lines
        // can be served from one buffer fill of LineReader.
        Array.Sort(failed);
        Log.Debug($"Reclassify: {lines:N0} result lines read; {failed.Length:N0} documents whose latest outcome is a failure.");

        long examined = 0, unchanged = 0, toNamed = 0, toOutcome = 0, written = 0;
        var transitions = new SortedDictionary<string, long>(StringComparer.Ordinal);
        var byRule = new SortedDictionary<string, long>(StringComparer.Ordinal);
        JsonlAppender? appender = null;
        try
        {
            // No failure to read again (results.jsonl may not exist yet): the file is not opened.
            using var lr = failed.Length == 0 ? null : new LineReader(_ws.ResultsPath);
            for (int i = 0; i < failed.Length; i++)
            {
                // Cancellation is checked once every 4096 documents, when the low 12 bits of i are
                // zero (i = 0, 4096, 8192, ...).
                if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                // lr is not null here, because the loop runs only when failed has entries.
                var line = lr!.At(failed[i]);
                ExportResult? r;
                try { r = JsonSerializer.Deserialize<ExportResult>(line, JsonOpts.Compact); } catch (JsonException) { continue; }
                // A line that no longer parses, or no longer reads as a non-local failure, is
                // skipped without being counted as examined.
                if (r == null || !IsFailure(r.Status) || r.Local) continue;
                examined++;
                // When no HTTP status was recorded, one is derived from the error text; the
                // derived value is also written to the new record when it is positive.
                int http = r.HttpStatus ?? ErrorRules.StatusFromText(r.Error);
                var (kind, rule) = _rules.Classify(http, r.Error);
                ResultStatus want = StatusFor(kind);
                string ruleName = rule?.Name ?? "(no rule: unclassified)";
                byRule[ruleName] = byRule.GetValueOrDefault(ruleName) + 1;

                // A document counts as unchanged only when both the category and the rule name
                // match; names compare case-insensitively, and two missing names also match.
                if (want == r.Status && string.Equals(rule?.Name, r.Rule, StringComparison.OrdinalIgnoreCase))
                { unchanged++; continue; }
                // toOutcome counts category changes; toNamed counts documents whose category holds
                // but whose recorded rule name differs.
                if (want != r.Status) toOutcome++; else toNamed++;

                string transition = want != r.Status
                    ? $"{Label(r.Status)} -> {Label(want)} ({rule?.Name ?? "no rule"})"
                    : $"{Label(r.Status)}: rule name recorded ({rule?.Name ?? "no rule"})";
                transitions[transition] = transitions.GetValueOrDefault(transition) + 1;

                if (dryRun) continue;
                // The appender is created lazily, so a dry run, or a run with nothing to change,
                // never opens the log for writing.
                appender ??= new JsonlAppender(_ws.ResultsPath);
                // The new record copies the old fields but carries the new status, rule, version,
                // Reclassified flag and timestamp; being appended after the old line, it is the
                // line the next scan keeps for this id.
                appender.Append(new ExportResult
                {
                    Id = r.Id, Top = r.Top, Status = want, Part = r.Part, Ext = r.Ext, Bytes = r.Bytes,
                    Sha256 = r.Sha256, Modified = r.Modified, HttpStatus = http > 0 ? http : null,
                    Attempts = r.Attempts, Async = r.Async, TiffFallback = r.TiffFallback,
                    Error = r.Error, MetaError = r.MetaError,
                    Rule = rule?.Name, Version = AppInfo.Version, Reclassified = true,
                    Utc = DateTime.UtcNow
                });
                written++;
            }
            appender?.Flush();
        }
        finally { appender?.Dispose(); }

        // In a dry run these are the counts that would change; otherwise toOutcome plus toNamed
        // equals written.
        Log.Info($"Reclassify: {examined:N0} documents with a failure outcome; {toOutcome:N0} would change outcome, {toNamed:N0} would only get the rule name recorded, {unchanged:N0} unchanged.");
        foreach (var (k, v) in transitions) Log.Info($"  {v,8:N0}  {k}");
        Log.Info("By rule:");
        foreach (var (k, v) in byRule) Log.Info($"  {v,8:N0}  {k}");

        if (dryRun) { Log.Ok("Dry run: nothing was written. Run 'lfexport reclassify' without --dry-run to apply."); return Exit.Success; }
        Log.Ok($"Reclassify: {written:N0} outcome(s) updated in the manifest. Run 'lfexport reconcile' for fresh reports.");
        return Exit.Success;
    }

    /// <summary>
    /// Statuses without a label here fall back to the enum member's name.
    /// </summary>
    public static string Label(ResultStatus s) => s switch
    {
        ResultStatus.AccessDenied => "Access denied",
        ResultStatus.NotFound => "Not found",
        ResultStatus.ContentError => "Content problem",
        ResultStatus.Unclassified => "Unclassified",
        ResultStatus.Empty => "No content",
        _ => s.ToString()
    };

    /// <summary>Reads the lines at known byte offsets of a result log, straight
    /// from the file (the log can hold many gigabytes of history; only the
    /// document's latest line is ever needed).</summary>
    private sealed class LineReader : IDisposable
    {
        private readonly FileStream _fs;
        private byte[] _buf = new byte[1 << 20];
        private long _start;
        private int _len;
        private bool _eof;

        public LineReader(string path) => _fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite, bufferSize: 1, FileOptions.SequentialScan);

        /// <summary>The line starting at offset, without its line feed.</summary>
        public ReadOnlySpan<byte> At(long offset)
        {
            // Returns as soon as the offset lies inside the buffered window and the line's end (a
            // line feed, or end of file) is also inside it; otherwise the window is refilled
            // starting at the offset.
            while (true)
            {
                if (offset >= _start && offset < _start + _len)
                {
                    int p = (int)(offset - _start);
                    int nl = Array.IndexOf(_buf, (byte)'\n', p, _len - p);
                    if (nl >= 0) return Trim(_buf.AsSpan(p, nl - p));
                    if (_eof) return Trim(_buf.AsSpan(p, _len - p));
                    // When the line starts at the window's first byte and no line feed was found
                    // before the buffer filled, the buffer holds part of one long line; doubling
                    // it lets the next Fill take the whole line.
                    if (p == 0) Array.Resize(ref _buf, _buf.Length * 2); // a line longer than the buffer
                }
                Fill(offset);
                // An offset at or past the end of the file reads nothing and yields an empty span,
                // which the caller's deserializer rejects, so the line is skipped.
                if (_len == 0) return default;
            }
        }

        private static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> s) =>
            s.Length > 0 && s[^1] == (byte)'\r' ? s[..^1] : s;

        private void Fill(long offset)
        {
            _fs.Position = offset;
            _start = offset;
            _len = 0;
            int n;
            while (_len < _buf.Length && (n = _fs.Read(_buf, _len, _buf.Length - _len)) > 0) _len += n;
            // Read is repeated until the buffer is full or the stream returns nothing, so a buffer
            // left short means the end of the file was reached.
            _eof = _len < _buf.Length;
        }

        public void Dispose() => _fs.Dispose();
    }

    /// <summary>Reads the manifest front to back, handing each whole line and
    /// its byte offset to onLine.</summary>
    private static void ScanLines(string path, LineHandler onLine, CancellationToken ct)
    {
        // A missing log yields no lines, which leaves the list of failures empty, so the second
        // pass never opens the file.
        if (!File.Exists(path)) return;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 1, FileOptions.SequentialScan);
        byte[] buf = new byte[1 << 20];
        int have = 0, consumed = 0;
        long bufStart = 0, seen = 0;
        while (true)
        {
            int n = fs.Read(buf, have, buf.Length - have);
            if (n <= 0) break;
            int start = have;
            have += n;
            int idx;
            // The search starts at the newly read bytes, because the carried-over tail is already
            // known to contain no line feed.
            while ((idx = Array.IndexOf(buf, (byte)'\n', start, have - start)) >= 0)
            {
                // The line's absolute offset is the file position of the buffer's first byte plus
                // its index within the buffer.
                Handle(buf.AsSpan(consumed, idx - consumed), bufStart + consumed);
                consumed = idx + 1;
                start = consumed;
            }
            // A full buffer in which no line ended is doubled; otherwise the unfinished tail is
            // moved to the front and bufStart advances by the bytes consumed.
            if (consumed == 0 && have == buf.Length) Array.Resize(ref buf, buf.Length * 2);
            else
            {
                Buffer.BlockCopy(buf, consumed, buf, 0, have - consumed);
                bufStart += consumed;
                have -= consumed;
                consumed = 0;
            }
        }
        // Whatever remains after the last read is a final line that has no line feed.
        if (have > 0) Handle(buf.AsSpan(0, have), bufStart);

        void Handle(ReadOnlySpan<byte> line, long offset)
        {
            if (line.Length > 0 && line[^1] == (byte)'\r') line = line[..^1];
            // Blank lines are not passed on and do not count toward the cancellation interval.
            if (line.Length == 0) return;
            // Cancellation is checked once every 65,536 non-blank lines.
            if ((++seen & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            onLine(offset, line);
        }
    }

    /// <summary>
    /// A custom delegate is used because a ReadOnlySpan cannot be a type argument of Action.
    /// </summary>
    private delegate void LineHandler(long offset, ReadOnlySpan<byte> line);

    /// <summary>Only the fields read here; the manifest lines carry more.</summary>
    private sealed class ResultHead
    {
        /// <summary>
        /// Properties other than these three are ignored while reading, so each first-pass line
        /// allocates only this small object.
        /// </summary>
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("s")] public ResultStatus Status { get; set; }
        [JsonPropertyName("loc")] public bool Local { get; set; }
    }
}
