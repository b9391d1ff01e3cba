using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport.Engine;

/// <summary>What one finished line in <c>results.jsonl</c> says, for callers that want the row rather than the
/// counts.</summary>
public sealed class ResultInfo
{
    public ResultStatus Status;
    public ExportPart Part;
    public int Top;
    public long ModifiedTicks;
    public long Bytes;
    public string Ext;
    public string Error;
    public int Attempts;
    public bool TiffFallback;
    public int? Http;
    public string Rule;
    public bool Local;
}

/// <summary>Counts kept next to the records for each top, so <see cref="ResultIndex.Counts"/> can answer without
/// reading any line of the file.</summary>
public struct TopCounts
{
    public long Exported;
    public long Failed, Denied, NotFound, Content, Unclassified;
    public long Empty, Skipped;
    public long Bytes;

    /// <summary>The ways an export gets in the way: the sum of the five failure buckets.</summary>
    public readonly long Issues => Failed + Denied + NotFound + Content + Unclassified;

    /// <summary>Every document with a result, whatever the outcome.</summary>
    public readonly long WithResult => Exported + Empty + Skipped + Issues;

    internal void Apply(ResultStatus s, long bytes, int sign)
    {
        switch (s)
        {
            // Bytes are summed only for exported documents. Failures, empty and skipped rows add
            // nothing to Bytes.
            case ResultStatus.Exported: Exported += sign; Bytes += sign * bytes; break;
            case ResultStatus.Failed: Failed += sign; break;
            case ResultStatus.AccessDenied: Denied += sign; break;
            case ResultStatus.NotFound: NotFound += sign; break;
            case ResultStatus.ContentError: Content += sign; break;
            case ResultStatus.Unclassified: Unclassified += sign; break;
            case ResultStatus.Empty: Empty += sign; break;
            case ResultStatus.Skipped: Skipped += sign; break;
            // Pending changes no count, so a line with an unknown status still counts in Count but
            // in no TopCounts bucket.
            case ResultStatus.Pending: break;
        }
    }
}

/// <summary>
/// An in-memory index of the LAST result recorded for each global internal document id - which is what
/// the resume does, for a document retried after an earlier failure.
///
/// Built from the cache file next to the results (LFXRIDX1) and the lines appended since it was saved.
/// The results file is authoritative and the cache is only an acceleration: delete the file and the next
/// start rebuilds it, and a cache that cannot be used is discarded the same way.
/// </summary>
public sealed partial class ResultIndex
{
    // ============================================================== what callers ask for ==============================================================

    private const int RecordSize = 28;
    private const int ChunkShift = 20;
    private const int ChunkSize = 1 << ChunkShift;
    private const int HeaderSize = 64;
    private const int FormatVersion = 1;
    public const int SaveAfterReplayLines = 10000;
    public const string EmptyReason = "No electronic file and no pages.";
    public const string SkippedReason = "Not a document (a shortcut or another entry type); not exported.";

    private static ReadOnlySpan<byte> Magic => "LFXRIDX1"u8;
    private static ReadOnlySpan<byte> Trailer => "LFXRIDXE"u8;

    static ResultIndex()
    {
        // Packed must stay 28 bytes (two longs, four ushorts, four bytes: 8+8+8+4) because
        // RecordSize and the cache's record layout assume it. Pack = 4 on the struct keeps the
        // runtime from padding it to 32 to align the longs.
        if (Unsafe.SizeOf<Packed>() != RecordSize)
            throw new InvalidOperationException("ResultIndex record layout is not 28 bytes on this runtime.");
    }

    /// <summary>The sorted ids and their records in chunks of <see cref="ChunkSize"/>, plus the records added
    /// since (the delta), which win over the sorted ones.</summary>
    private int[] _ids = [];
    private Packed[][] _recs = [];
    private int _n;
    private int _deltaNew;
    private readonly Dictionary<int, Packed> _delta = [];
    private readonly Dictionary<int, string> _errors = [];
    private readonly List<string> _ext = [""];
    private readonly Dictionary<string, ushort> _extId = new(StringComparer.Ordinal);
    private readonly List<string> _rules = [""];
    private readonly Dictionary<string, ushort> _ruleId = new(StringComparer.Ordinal);
    private TopCounts[] _counts = new TopCounts[8];
    private TopCounts _total;
    private bool _tableFullWarned;
    private string? _resultsPath;
    private bool _rebuilt;
    private long _savedCovered = -1;
    private readonly object _gate = new();

    /// <summary>The byte length of the results file the index covers, as of the last load or refresh:
    /// lines starting at or after this are not reflected yet.</summary>
    public long Covered { get; private set; }

    /// <summary>How the last load obtained the index: "rebuilt from results.jsonl", "loaded from" the cache, or
    /// "loaded from" the cache "+ N newer line(s) replayed".</summary>
    public string LoadMode { get; private set; } = "empty";

    /// <summary>Lines read from results.jsonl by the last refresh: the newer tail after a cache load, zero when
    /// the file is unchanged.</summary>
    public long ReplayedLines { get; private set; }

    /// <summary>Distinct documents with a result.</summary>
    public int Count
    {
        // Sorted ids plus ids that exist only in the delta. A delta entry that replaces a sorted
        // id is not counted twice.
        get => _n + _deltaNew;
    }

    /// <summary>The value for a document: Exported/Empty/Skipped, or a failure with its message (empty and
    /// skipped rows carry the fixed reason strings).</summary>
    public bool TryGetValue(int id, [NotNullWhen(true)] out ResultInfo? r)
    {
        lock (_gate)
        {
            if (!TryGetPacked(id, out var p)) { r = null; return false; }
            var status = (ResultStatus)p.Status;
            r = new ResultInfo
            {
                Status = status, Part = (ExportPart)p.Part, Top = p.Top, ModifiedTicks = p.ModifiedTicks,
                Bytes = p.Bytes, Ext = p.Ext == 0 ? null : _ext[p.Ext],
                Error = status switch { ResultStatus.Exported => null, ResultStatus.Empty => EmptyReason,
                    ResultStatus.Skipped => SkippedReason, _ => _errors.TryGetValue(id, out var e) ? e : null },
                Attempts = p.Attempts, TiffFallback = (p.Flags & 1) != 0, Http = p.Http == 0 ? null : p.Http,
                Rule = p.Rule == 0 ? null : _rules[p.Rule], Local = (p.Flags & 2) != 0,
            };
            return true;
        }
    }

    private bool TryGetPacked(int id, out Packed p)
    {
        // The delta is checked first because a record added since the sort replaces the sorted one
        // for the same id.
        if (_delta.TryGetValue(id, out p)) return true;
        var i = Array.BinarySearch(_ids, 0, _n, id);
        if (i < 0) { p = default; return false; }
        // A flat position is split into a chunk number and a slot within it. For example, i =
        // 1,048,577 gives chunk 1 (i >> 20) and slot 1 (i & 1,048,575).
        p = _recs[i >> ChunkShift][i & (ChunkSize - 1)];
        return true;
    }

    /// <summary>Counts for one top, or an all-zero value for a top no line was recorded under.</summary>
    public TopCounts Counts(int top)
    {
        // A negative top, or one past the array, returns all zeros instead of throwing.
        lock (_gate) return top < 0 || top >= _counts.Length ? default : _counts[top];
    }

    /// <summary>The whole file, whichever top each line was recorded under.</summary>
    public TopCounts TotalCounts()
    {
        lock (_gate) return _total;
    }

    // ============================================================== changes, queries, loading and saving ==============================================================

    /// <summary>Folds in one result the engine has produced, so the next snapshot does not have to re-read
    /// the file for it.</summary>
    public void Add(ExportResult x) => Add(x.Id, x.Top, x.Status, x.Part, x.Ext, x.Bytes, x.Modified is { } m ? m.UtcTicks : 0, x.Attempts, x.TiffFallback, x.HttpStatus, x.Rule, x.Local, x.Error);

    /// <summary>Folds in one finished document.</summary>
    /// <remarks>Numbers are clamped before they are narrowed.</remarks>
    public void Add(int id, int top, ResultStatus status, ExportPart part, string ext, long bytes,
        long modifiedTicks, int attempts, bool tiff, int? http, string rule, bool local, string error)
    {
        lock (_gate)
        {
            // The replay's rule applies to new lines too: a document that failed and is exported a second
            // time shows the LATER outcome, and the counts follow the line that wins.
            var p = Pack(top, status, part, ext, bytes, modifiedTicks, attempts, tiff, http, rule, local);
            // A replaced record's counts are taken out before the new ones go in, so each document
            // is counted once, under its latest line. Only an id seen nowhere before raises
            // _deltaNew.
            if (TryGetPacked(id, out var old)) Tally(old, -1);
            else _deltaNew++;
            _delta[id] = p;
            Tally(p, 1);
            NoteError(id, status, error);
        }
    }

    /// <summary>Packs one finished result: the strings go to the extension or rule table once each, attempts
    /// clamp where the narrowing happens, and a line with no <c>http</c> field packs the same as one with
    /// status zero.</summary>
    private Packed Pack(int top, ResultStatus status, ExportPart part, string ext, long bytes, long modifiedTicks,
        int attempts, bool tiff, int? http, string rule, bool local) => new()
        {
            ModifiedTicks = modifiedTicks, Bytes = bytes,
            Top = (ushort)Math.Clamp(top, 0, ushort.MaxValue),
            Http = (ushort)Math.Clamp(http ?? 0, 0, ushort.MaxValue),
            Ext = Intern(ext, _ext, _extId, "file extensions"), Rule = Intern(rule, _rules, _ruleId, "rule names"),
            Status = (byte)status, Part = (byte)part,
            Attempts = (byte)Math.Clamp(attempts, 0, byte.MaxValue),
            Flags = (byte)((tiff ? 1 : 0) | (local ? 2 : 0)),
        };

    private void NoteError(int id, ResultStatus status, string? error)
    {
        // A message is kept only for a failure. Any other outcome removes it, so a document
        // exported after a failure no longer shows the old error.
        if (Reclassifier.IsFailure(status) && !string.IsNullOrEmpty(error)) _errors[id] = error;
        else _errors.Remove(id);
    }

    private ushort Intern(string? s, List<string> table, Dictionary<string, ushort> ids, string what)
    {
        // Null and empty both intern to 0, which TryGetValue turns back into null rather than an
        // empty string.
        if (string.IsNullOrEmpty(s)) return 0;
        if (ids.TryGetValue(s, out var v)) return v;
        // Slot 0 is the blank entry, so ids 1 to 65535 fit in a ushort. Once the table holds 65536
        // entries, a new string gets 0 and reads back as null.
        if (table.Count > ushort.MaxValue)
        {
            // A full table must be NOTICED: otherwise every later value reads as blank in the status panel
            // while everything else looks right. Once per run is enough - the affected rows are counted, not lost.
            if (!_tableFullWarned)
            {
                _tableFullWarned = true;
                Log.Warn($"More than {ushort.MaxValue:N0} distinct {what} in results.jsonl; the rarest ones are shown as unknown in status and reconcile. Check the manifest for unexpected values.");
            }
            return 0;
        }
        table.Add(s);
        ids[s] = (ushort)(table.Count - 1);
        return ids[s];
    }

    /// <summary>Adds or removes one line's counts (sign is +1 on add, -1 on replacement).</summary>
    private void Tally(Packed p, int sign)
    {
        if (p.Top >= _counts.Length)
        {
            // A removal for a top past the array has no counts there to subtract, so the array is
            // not grown for it.
            if (sign < 0) return;
            var size = _counts.Length;
            while (size <= p.Top) size *= 2;
            // Top is a ushort, so 65536 entries always suffice.
            Array.Resize(ref _counts, Math.Min(size, ushort.MaxValue + 1));
        }
        _counts[p.Top].Apply((ResultStatus)p.Status, p.Bytes, sign);
        _total.Apply((ResultStatus)p.Status, p.Bytes, sign);
    }

    /// <summary>Rebuilds <see cref="_counts"/> and the whole total from the records, after a rebuild.</summary>
    private void RecountAll()
    {
        Array.Clear(_counts);
        _total = default;
        for (var i = 0; i < _n; i++) Tally(_recs[i >> ChunkShift][i & (ChunkSize - 1)], 1);
        foreach (var p in _delta.Values) Tally(p, 1);
    }

    /// <summary>Loads the index for one results.jsonl: uses the cache when it can, replays anything written since the save,
    /// falls back to a rebuild. Never throws on a bad cache - that is what rebuilding is for - and never fails on
    /// results.jsonl itself, because a partial line at the end of an interrupted export is the normal input here.</summary>
    public static ResultIndex Load(string resultsPath, string cachePath)
    {
        var clock = Stopwatch.StartNew();
        var index = new ResultIndex { _resultsPath = resultsPath };
        if (!File.Exists(resultsPath))
        {
            // A cache with no results beside it is stale by definition; leaving it would resurrect old
            // documents the first time someone points lfexport at a results folder that was deleted.
            TryDelete(cachePath);
            return index;
        }

        bool loaded = false;
        if (File.Exists(cachePath))
        {
            try
            {
                loaded = index.LoadCache(cachePath, resultsPath, out var why);
                // When the cache is rejected, the reason is logged only at debug level, because a
                // rebuild gives the same result.
                if (!loaded) Log.Debug($"Result index: {Path.GetFileName(cachePath)} not used ({why}); rebuilding from results.jsonl.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Log.Debug($"Result index: {Path.GetFileName(cachePath)} could not be read ({e.Message}); rebuilding from results.jsonl.");
            }
        }
        if (!loaded) index.Rebuild(resultsPath);

        // This also runs after a rebuild, picking up lines appended once the rebuild's scan had
        // finished. ReplayedLines then counts only those.
        index.Refresh(resultsPath);
        var replayed = index.ReplayedLines;
        // _rebuilt is checked first: after a rebuild, lines picked up by Refresh do not make the
        // mode "loaded from" the cache.
        index.LoadMode = index._rebuilt ? "rebuilt from results.jsonl"
            : replayed <= 0 ? $"loaded from {Path.GetFileName(cachePath)}"
            : $"loaded from {Path.GetFileName(cachePath)} + {replayed:N0} newer line(s) replayed";
        var note = $"Result index: {index.Count:N0} documents with a result, {index.LoadMode}, in {clock.Elapsed.TotalSeconds:N1} s.";
        if (clock.Elapsed.TotalSeconds >= 5) Log.Info(note); else Log.Debug(note);

        // Persist the merged view after a rebuild or once a large tail has been replayed, so the next start
        // is the fast path rather than another replay of the same tail.
        if (index._rebuilt || replayed > SaveAfterReplayLines) index.TrySave(cachePath);
        return index;
    }

    /// <summary>Reads any lines results.jsonl has gained since the view was built and folds them in - what a
    /// monitor screen does on each refresh, so it sees what a resumed run wrote while the window was open.</summary>
    public void Refresh(string resultsPath)
    {
        _resultsPath = resultsPath;
        if (!File.Exists(resultsPath)) return;
        long replayed = 0;
        using (var tail = new LineScanner(resultsPath, Covered, ChunkSize))
        {
            // A file shorter than Covered cannot be the one the index describes, so its tail
            // offset means nothing.
            if (tail.Length < Covered)
            {
                // The file has shrunk under us: the cache describes something else (replaced, truncated,
                // another project's results folder). Start over rather than serving counts that match
                // nothing on disk.
                Log.Warn("results.jsonl is shorter than the result index remembers; rebuilding the index from the file.");
                Rebuild(resultsPath);
                return;
            }
            while (tail.Next(out var span))
            {
                if (span.Length != 0 && TryParse(span, out var line))
                {
                    replayed++;
                    Add(line.Id, line.Top, line.Status, line.Part, line.Ext, line.Bytes, line.ModifiedTicks,
                        line.Attempts, line.Tiff, line.Http, line.Rule, line.Local, line.Error);
                }
            }
            // Covered takes the scanner's CompleteEnd rather than the file length. The next
            // refresh resumes from there.
            Covered = tail.CompleteEnd;
        }
        ReplayedLines = replayed;
    }

    // ============================================================== implementation, by what it serves ==============================================================

    /// <summary>Builds the index from two passes over results.jsonl, when there is no usable cache.</summary>
    private void Rebuild(string resultsPath)
    {
        lock (_gate)
        {
            _rebuilt = true;
            _delta.Clear();
            _deltaNew = 0;
            _errors.Clear();
            _ext.Clear(); _ext.Add("");
            _extId.Clear();
            _rules.Clear(); _rules.Add("");
            _ruleId.Clear();

            // Pass one: the keys, in a packed set. Only lines that pass two can read give a key: a
            // line cut off by a kill would leave a blank record that marks its document as done.
            var keys = new IdSet(ChunkSize);
            long lines = 0, read = 0;
            using (var scan = new LineScanner(resultsPath, 0, ChunkSize))
                while (scan.Next(out var span))
                    if (TryReadId(span, out var id) && TryParse(span, out _))
                    {
                        read = scan.CompleteEnd;
                        if (id < 0) continue;
                        keys.Add(id);
                        lines++;
                    }
            _n = keys.Count;
            _ids = new int[_n];
            var i = 0;
            foreach (var id in keys.Ascending()) _ids[i++] = id;
            // This is the number of chunks, rounded up. For example, 2,500,000 ids need 3 chunks,
            // and the last holds 402,848 records.
            _recs = new Packed[(_n + ChunkSize - 1) >> ChunkShift][];
            // The final chunk is sized to what is left, so no chunk has unused slots.
            for (var c = 0; c < _recs.Length; c++) _recs[c] = new Packed[Math.Min(ChunkSize, _n - (c << ChunkShift))];

            // Pass two: the latest record for each key. Reading the file twice avoids holding the raw lines
            // between passes. It stops where pass one stopped: a line appended since then is left to
            // Refresh, which would otherwise start after it.
            using (var scan = new LineScanner(resultsPath, 0, ChunkSize))
            {
                while (scan.CompleteEnd < read && scan.Next(out var span))
                    if (span.Length != 0 && TryParse(span, out var line))
                    {
                        // Later lines overwrite earlier ones at the same slot, so the last line in
                        // the file wins, as in Add.
                        var j = Array.BinarySearch(_ids, 0, _n, line.Id);
                        if (j >= 0)
                        {
                            _recs[j >> ChunkShift][j & (ChunkSize - 1)] =
                                Pack(line.Top, line.Status, line.Part, line.Ext, line.Bytes, line.ModifiedTicks,
                                    line.Attempts, line.Tiff, line.Http, line.Rule, line.Local);
                            NoteError(line.Id, line.Status, line.Error);
                        }
                        // Else: an id pass one did not collect (a negative one); the line is left out.
                    }
                Covered = scan.CompleteEnd;
            }
            // Pass two writes records straight into the chunks without tallying, so every count is
            // rebuilt here from the final records.
            RecountAll();
            Log.Debug($"Result index: rebuilt from {lines:N0} lines ({_n:N0} documents).");
        }
    }

    /// <summary>Fills an int array from the cache, a chunk at a time.</summary>
    private static void ReadInts(FileStream fs, int[] ids)
    {
        int done = 0;
        while (done < ids.Length)
        {
            var n = Math.Min(ChunkSize, ids.Length - done);
            // The bytes are copied straight into the ints, so the cache is read in this machine's
            // byte order.
            fs.ReadExactly(MemoryMarshal.AsBytes(ids.AsSpan(done, n)));
            done += n;
        }
    }

    /// <summary>Reads a length-prefixed UTF-8 string, refusing a length beyond <see cref="ChunkSize"/>.</summary>
    private static string ReadString(BinaryReader br)
    {
        var n = br.ReadInt32();
        // The cap stops a corrupt length from allocating an arbitrary buffer. The
        // InvalidDataException makes Load discard the cache and rebuild.
        if (n < 0 || n > ChunkSize) throw new InvalidDataException("bad string length");
        return n == 0 ? "" : Encoding.UTF8.GetString(br.ReadBytes(n));
    }

    private static void WriteString(BinaryWriter bw, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        bw.Write(b.Length);
        bw.Write(b);
    }

    /// <summary>
    /// Writes the cache next to results.jsonl. A failure is logged and reported as false: results.jsonl is
    /// complete, so the next start only has to read it in full.
    /// </summary>
    public bool TrySave(string cachePath)
    {
        try { Save(cachePath); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"The result index cache {Path.GetFileName(cachePath)} could not be written ({e.Message}). Nothing is lost: results.jsonl is complete and the next start reads it in full.");
            return false;
        }
    }

    private static void SampleBefore(string? resultsPath, long covered, Span<byte> sample)
    {
        sample.Clear();
        if (covered <= 0 || resultsPath is null || !File.Exists(resultsPath)) return;
        // Sharing read, write and delete lets a running export keep appending while the sample is
        // read. The buffer size is 1 because at most 8 bytes are read.
        using var fs = new FileStream(resultsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
        // Up to the last 8 bytes before covered are sampled, right-aligned in the buffer. For
        // example, covered = 5 fills sample[3..8] and leaves the first 3 bytes zero.
        var n = (int)Math.Min(8L, Math.Min(covered, fs.Length));
        if (n <= 0) return;
        fs.Seek(covered - n, SeekOrigin.Begin);
        fs.ReadExactly(sample.Slice(8 - n));
    }

    /// <summary>Visits every (id, record) pair in ascending id order over the sorted ids and the sorted delta keys at
    /// once; a delta record replaces the sorted one with the same id.</summary>
    private void Merge(int[] deltaKeys, Action<int, Packed> emit)
    {
        int a = 0, d = 0;
        while (a < _n || d < deltaKeys.Length)
        {
            // When both sides hold the same id, the delta record is emitted and both cursors
            // advance, so each id is visited exactly once.
            if (d >= deltaKeys.Length || (a < _n && _ids[a] < deltaKeys[d]))
            { emit(_ids[a], _recs[a >> ChunkShift][a & (ChunkSize - 1)]); a++; }
            else if (a >= _n || deltaKeys[d] < _ids[a])
            { emit(deltaKeys[d], _delta[deltaKeys[d]]); d++; }
            else { emit(deltaKeys[d], _delta[deltaKeys[d]]); a++; d++; }
        }
    }

    private static void TryDelete(string path)
    {
        // Failing to delete is ignored: Load then proceeds with no results file, the same as when
        // the cache is gone.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static bool TryReadId(ReadOnlySpan<byte> line, out int id)
    {
        id = 0;
        var i = line.IndexOf("\"id\":"u8);
        if (i < 0) return false;
        // Reads the digits after the id field, without parsing the whole line.
        var rest = line[(i + 5)..];
        int n = 0;
        while (n < rest.Length && rest[n] >= '0' && rest[n] <= '9') n++;
        // An id too large for an int fails to parse here, and the line is then treated as having
        // no id.
        return n > 0 && Utf8Parser.TryParse(rest[..n], out id, out _);
    }

    /// <summary>Parses one line; false when it is not a JSON object with an id.</summary>
    private static bool TryParse(ReadOnlySpan<byte> line, out Line p)
    {
        p = default;
        bool ok = false;
        try
        {
            var r = new Utf8JsonReader(line);
            if (!r.Read() || r.TokenType != JsonTokenType.StartObject) return false;
            while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
            {
                // The id may appear anywhere in the object. A line without one returns false even
                // if every other field parsed.
                if (r.ValueTextEquals("id"u8)) { r.Read(); p.Id = r.GetInt32(); ok = true; }
                else if (r.ValueTextEquals("top"u8)) { r.Read(); p.Top = r.GetInt32(); }
                else if (r.ValueTextEquals("s"u8)) { r.Read(); p.Status = ReadStatus(ref r); }
                else if (r.ValueTextEquals("part"u8)) { r.Read(); p.Part = r.TokenType == JsonTokenType.Number ? (ExportPart)r.GetInt32() : (r.ValueTextEquals("Edoc"u8) ? ExportPart.Edoc : r.ValueTextEquals("Image"u8) ? ExportPart.Image : 0); }
                else if (r.ValueTextEquals("ext"u8)) { r.Read(); p.Ext = r.TokenType == JsonTokenType.String ? r.GetString() : null; }
                else if (r.ValueTextEquals("b"u8)) { r.Read(); p.Bytes = r.GetInt64(); }
                else if (r.ValueTextEquals("m"u8)) { r.Read(); if (r.TokenType == JsonTokenType.String && r.TryGetDateTimeOffset(out var dt)) p.ModifiedTicks = dt.UtcTicks; }
                else if (r.ValueTextEquals("n"u8)) { r.Read(); p.Attempts = r.GetInt32(); }
                else if (r.ValueTextEquals("tiff"u8)) { r.Read(); p.Tiff = r.TokenType == JsonTokenType.True; }
                else if (r.ValueTextEquals("http"u8)) { r.Read(); if (r.TokenType == JsonTokenType.Number) p.Http = r.GetInt32(); }
                else if (r.ValueTextEquals("rule"u8)) { r.Read(); p.Rule = r.TokenType == JsonTokenType.String ? r.GetString() : null; }
                else if (r.ValueTextEquals("loc"u8)) { r.Read(); p.Local = r.TokenType == JsonTokenType.True; }
                else if (r.ValueTextEquals("err"u8)) { r.Read(); p.Error = r.TokenType == JsonTokenType.String ? r.GetString() : null; }
                else { r.Read(); r.TrySkip(); }
            }
            return ok;
        }
        catch (JsonException) { return false; }
        catch (FormatException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static ResultStatus ReadStatus(ref Utf8JsonReader r)
    {
        if (r.TokenType == JsonTokenType.Number) return (ResultStatus)r.GetInt32();
        if (r.ValueTextEquals("Exported"u8)) return ResultStatus.Exported;
        if (r.ValueTextEquals("Failed"u8)) return ResultStatus.Failed;
        if (r.ValueTextEquals("AccessDenied"u8)) return ResultStatus.AccessDenied;
        if (r.ValueTextEquals("NotFound"u8)) return ResultStatus.NotFound;
        if (r.ValueTextEquals("Skipped"u8)) return ResultStatus.Skipped;
        if (r.ValueTextEquals("Empty"u8)) return ResultStatus.Empty;
        if (r.ValueTextEquals("ContentError"u8)) return ResultStatus.ContentError;
        if (r.ValueTextEquals("Unclassified"u8)) return ResultStatus.Unclassified;
        // An unrecognised status string becomes Pending, which Apply counts under no bucket.
        return ResultStatus.Pending;
    }

    /// <summary>What each line says, field by field (a struct, because one of these is built for every line read at startup).</summary>
    private struct Line
    {
        public int Id;
        public int Top;
        public int Attempts;
        public ResultStatus Status;
        public ExportPart Part;
        public string? Ext;
        public string? Rule;
        public string? Error;
        public long Bytes;
        public long ModifiedTicks;
        public bool Tiff;
        public bool Local;
        public int? Http;

    }

    /// <summary>One stored result, 28 bytes: the strings are indexes into the extension and rule tables.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct Packed
    {
        public long ModifiedTicks;
        public long Bytes;
        public ushort Top;
        public ushort Http;
        public ushort Ext;
        public ushort Rule;
        public byte Status;
        public byte Part;
        public byte Attempts;
        public byte Flags;
    }
}
