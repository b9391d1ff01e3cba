namespace LfExport.Util;

/// <summary>One line per message to the console and, once <see cref="OpenFile"/> has run, to the log file.</summary>
public static class Log
{
    public static bool Verbose { get; set; }
    /// <summary>Debug lines also go to the file when set, even without <see cref="Verbose"/>.</summary>
    public static bool DebugToFile { get; set; }

    // The dashboard's live log shows the latest lines only.
    private const int RecentLines = 300;
    private static readonly object Gate = new();
    private static readonly Queue<object> Latest = new();
    private static StreamWriter? _file;
    private static string? _path;
    private static bool _locked;

    public static void Info(string text) => Write("INFO", text);
    public static void Ok(string text) => Write("OK", text);
    public static void Warn(string text) => Write("WARN", text);
    public static void Error(string text) => Write("ERROR", text);
    public static void Debug(string text) => Write("DEBUG", text);

    private static void Write(string level, string text)
    {
        var debug = level == "DEBUG";
        if (debug && !Verbose && !DebugToFile) return;
        var time = DateTime.Now.ToString("HH:mm:ss");
        var line = $"{time} {level,-5} {text}";
        lock (Gate)
        {
            if (!debug || Verbose)
            {
                Console.WriteLine(line);
                Latest.Enqueue(new { time, level, text });
                if (Latest.Count > RecentLines) Latest.Dequeue();
            }
            // A failing log file must not stop the run: the line is on the console already.
            try { _file?.WriteLine(DateTime.Now.ToString("yyyy-MM-dd ") + line); } catch (IOException) { }
        }
    }

    /// <summary>Opens lfexport_{date}.log in <paramref name="logsDir"/>; a second call for the same folder keeps the file.</summary>
    public static void OpenFile(string logsDir)
    {
        lock (Gate)
        {
            var path = Path.Combine(Path.GetFullPath(logsDir), $"lfexport_{DateTime.Now:yyyy-MM-dd}.log");
            if (_file is not null && _path == path) return;
            CloseFile();
            _path = path;
            try
            {
                Directory.CreateDirectory(logsDir);
                // FileShare.Read: another lfexport writing the same day's log holds it, and this
                // process then logs to the console only.
                var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                _file = new StreamWriter(fs) { AutoFlush = true };
                _locked = false;
            }
            catch (IOException) { _locked = true; }
        }
    }

    public static void Close()
    {
        lock (Gate) CloseFile();
    }

    private static void CloseFile()
    {
        _file?.Dispose();
        _file = null;
    }

    /// <summary>The log file, its length, and whether another process holds it.</summary>
    public static (string? Path, long Bytes, bool Locked) FileState()
    {
        lock (Gate)
        {
            _file?.Flush();
            var bytes = _path is not null && File.Exists(_path) ? new FileInfo(_path).Length : 0;
            return (_path, bytes, _locked);
        }
    }

    /// <summary>The latest lines (time, level, text), oldest first.</summary>
    public static object[] Recent()
    {
        lock (Gate) return Latest.ToArray();
    }
}
