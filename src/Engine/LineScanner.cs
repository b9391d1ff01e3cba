namespace LfExport.Engine;

/// <summary>
/// Reads a file as lines while tracking which byte is the start of the next line.
/// A process can be killed in the middle of a line: resuming continues at the
/// last complete line.
/// </summary>
public sealed class LineScanner : IDisposable
{
    private readonly FileStream _fs;
    private byte[] _buf;
    private int _start;   // start of the unconsumed data
    private int _end;     // end of the valid data
    private long _bufPos; // absolute position of _start
    private long _completeEnd;
    private bool _eof;

    public LineScanner(string path, long startOffset = 0, int bufferSize = 1 << 20)
    {
        // A buffer size of 1 turns off the FileStream's own buffering, since this class keeps its
        // own buffer; the sharing flags let other processes keep writing or deleting the file
        // while it is read.
        _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                             bufferSize: 1, FileOptions.SequentialScan);
        if (startOffset > 0) _fs.Seek(startOffset, SeekOrigin.Begin);
        _bufPos = startOffset;
        _completeEnd = startOffset;
        _buf = new byte[Math.Max(4096, bufferSize)];
    }

    /// <summary>Absolute position of the next unread byte.</summary>
    public long Position => _bufPos + _start;
    /// <summary>Absolute position just after the last complete line returned.</summary>
    public long CompleteEnd => _completeEnd;
    public long Length => _fs.Length;

    /// <summary>Next line without its line ending. False at the end of the file.</summary>
    public bool Next(out ReadOnlySpan<byte> line)
    {
        // The returned span points into _buf and is only valid until the next call, which may
        // shift or resize it.
        while (true)
        {
            var data = _buf.AsSpan(_start, _end - _start);
            int nl = data.IndexOf((byte)'\n');
            if (nl >= 0)
            {
                line = data[..nl];
                if (line.Length > 0 && line[^1] == (byte)'\r') line = line[..^1];
                _start += nl + 1;
                // Only a line closed by a line feed moves CompleteEnd. The unterminated last line
                // below leaves it in place, so resuming there reads that line again in full.
                _completeEnd = _bufPos + _start;
                return true;
            }
            if (_eof)
            {
                if (data.Length == 0) { line = default; return false; }
                line = data; // the last line has no line feed
                _start = _end;
                return true;
            }
            Fill();
        }
    }

    private void Fill()
    {
        // Keeps the partial line and moves it to the front so the read can append after it;
        // _bufPos moves with it so Position stays absolute.
        if (_start > 0)
        {
            int remaining = _end - _start;
            Buffer.BlockCopy(_buf, _start, _buf, 0, remaining);
            _bufPos += _start;
            _start = 0;
            _end = remaining;
        }
        // The buffer is full and holds no line feed, so the line is longer than the buffer.
        // Example: a 1 MiB buffer grows to 2 MiB.
        if (_end == _buf.Length)
            Array.Resize(ref _buf, _buf.Length * 2); // a single huge line
        int n = _fs.Read(_buf, _end, _buf.Length - _end);
        if (n <= 0) { _eof = true; return; }
        _end += n;
    }

    public void Dispose() => _fs.Dispose();
}
