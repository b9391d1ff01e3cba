using System.Text;
using LfExport.Util;

namespace LfExport.Engine;

/// <summary>
/// The crash-recovery journal. Each partial (.part) file is recorded as an
/// append-only line holding its media-root-relative path. When a partial
/// ends, its entry is dropped from the in-memory live set at once, while its
/// line stays in the file until the file is next compacted or cleared.
/// Whatever the file still names after a crash or kill says where the kill
/// may have interrupted an export.
///
/// Reading the journal back drops blank lines, duplicates, rooted paths and
/// any path containing "..", so a stale or garbled journal cannot name a
/// file outside the media root.
///
/// The journal is best effort: a failure to open or write it is reported
/// once and the export continues.
/// </summary>
public sealed class InflightRegistry : IDisposable
{
    // Beyond this many appended lines the file is rewritten from the live set
    // so it cannot grow without bound over a long export.
    private const int CompactEvery = 5000;

    private readonly object _gate = new();
    private readonly string _path;
    /// <summary>
    /// Ordinal, so paths differing only in case are separate entries. A second Begin for a live
    /// path adds no entry but appends another line, which ReadStale drops as a duplicate.
    /// </summary>
    private readonly HashSet<string> _live = new(StringComparer.Ordinal);
    private FileStream? _fs;
    private int _appended;
    private bool _warned;

    public InflightRegistry(string path) => _path = path;

    /// <summary>True if the journal file exists.</summary>
    public bool Exists => File.Exists(_path);

    /// <summary>
    /// Reads the journal left by the previous run: the relative paths of the
    /// partials that were in flight when that run stopped. Blank lines and
    /// duplicates are dropped. If the file cannot be read, the paths read up
    /// to that point are returned.
    /// </summary>
    public static List<string> ReadStale(string path)
    {
        var list = new List<string>();
        if (!File.Exists(path)) return list;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // File.ReadLines reads lazily, so an I/O error partway through keeps the lines already
        // read.
        try
        {
            foreach (var line in File.ReadLines(path, Encoding.UTF8))
            {
                var rel = line.Trim();
                if (rel.Length == 0) continue;
                // A path that escapes the media root must never feed a delete,
                // so it is dropped here.
                if (rel.Contains("..", StringComparison.Ordinal)) continue;
                if (Path.IsPathRooted(rel)) continue;
                if (seen.Add(rel)) list.Add(rel);
            }
        }
        catch (IOException) { }
        return list;
    }

    /// <summary>
    /// Records a partial that just opened. The journal is written BEFORE the
    /// transfer can fail, a file that dies mid-write is still on the list, and
    /// one that merely has not finished is still in flight.
    /// </summary>
    public void Begin(string relativePath) {
        lock (_gate) {
            // The live set is updated before the file is opened, so it stays accurate for a later
            // compaction even while the journal cannot be written.
            _live.Add(relativePath);
            if (!Open()) return;
            try {
                // The path is already in _live, so on the 5000th Begin since the last compaction
                // or clear, Compact writes it with the others. With three partials live, the file
                // shrinks to three lines and the count restarts at zero.
                if (++_appended >= CompactEvery) Compact();
                else WriteLine(relativePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                WarnOnce(ex);
            }
        }
    }

    /// <summary>
    /// Forgets a partial that finished (committed) or was removed on failure.
    /// Nothing is written: the line lingers until the file is next compacted
    /// or cleared.
    /// </summary>
    public void End(string relativePath) {
        lock (_gate) _live.Remove(relativePath);
    }

    /// <summary>Empties the live set and the journal file.</summary>
    public void Clear() {
        lock (_gate) {
            _live.Clear();
            if (!Open()) return;
            try {
                _fs!.SetLength(0);
                _fs.Flush(flushToDisk: true);
                _appended = 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                WarnOnce(ex);
            }
        }
    }

    private bool Open() {
        // A stream that failed to open is tried again on the next call, but the failure is warned
        // about only once.
        if (_fs != null) return true;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A buffer size of 1 keeps the stream from holding bytes back, so each write reaches
            // the operating system at once. FileShare.Read lets the journal be read while this run
            // holds it. Not opened in Append mode, which refuses to cut the lines a previous run left,
            // so Clear and Compact could never empty the file.
            _fs = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, bufferSize: 1);
            _fs.Seek(0, SeekOrigin.End);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            WarnOnce(ex);
            return false;
        }
    }

    private void WriteLine(string relativePath) {
        // Each line is flushed right away so that a killed process still
        // leaves it in the file.
        var bytes = Encoding.UTF8.GetBytes(relativePath + "\n");
        _fs!.Write(bytes, 0, bytes.Length);
        _fs.Flush();
    }

    private void Compact() {
        _fs!.SetLength(0);
        foreach (var rel in _live) WriteLine(rel);
        _appended = 0;
    }

    private void WarnOnce(Exception ex) {
        if (_warned) return;
        _warned = true;
        Log.Warn($"The in-flight list {Path.GetFileName(_path)} could not be written ({ex.Message}). Exports continue; if this run is killed, partial files are found by a full scan at the next start.");
    }

    public void Dispose() {
        lock (_gate) {
            // The file is left in place so its remaining lines stay for ReadStale.
            try { _fs?.Dispose(); } catch (IOException) { }
            _fs = null;
        }
    }
}
