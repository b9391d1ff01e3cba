using System.Text;
using System.Text.Json;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport.Engine;

/// <summary>The output folder: exported files, the manifest, reports and logs.</summary>
public sealed class Workspace
{
    public Workspace(string outputRoot) => Root = Path.GetFullPath(outputRoot);

    public string Root { get; }
    public string ManifestDir => Path.Combine(Root, "manifest");
    public string FilesDir => Path.Combine(Root, "files");
    public string ReportsDir => Path.Combine(Root, "reports");
    public string LogsDir => Path.Combine(Root, "logs");
    public string ResultsPath => Path.Combine(ManifestDir, "results.jsonl");
    /// <summary>The cache of the result index beside results.jsonl.</summary>
    public string ResultIndexPath => Path.Combine(ManifestDir, "results.idx");
    /// <summary>The in-flight journal: the partial files of exports in progress.</summary>
    public string InflightPath => Path.Combine(ManifestDir, "inflight.txt");
    public string DeletedPath => Path.Combine(ManifestDir, "deleted.jsonl");
    private string TopsPath => Path.Combine(ManifestDir, "tops.json");
    private string StatePath => Path.Combine(ManifestDir, "state.json");

    public string InventoryFile(int top) => Path.Combine(ManifestDir, $"inventory_{top:D3}.jsonl");
    public string FolderErrorsFile(int top) => Path.Combine(ManifestDir, $"folder_errors_{top:D3}.jsonl");
    /// <summary>The folder a document's exported file and metadata go in: files/{top}/{id/1000}.</summary>
    public string ExportDir(int top, int id) => Path.Combine(FilesDir, top.ToString("D3"), (id / 1000).ToString("D3"));

    public void Ensure()
    {
        foreach (var dir in new[] { ManifestDir, FilesDir, ReportsDir, LogsDir })
            Directory.CreateDirectory(dir);
    }

    public List<TopFolder> LoadTops() => Load<List<TopFolder>>(TopsPath) ?? new();
    public void SaveTops(List<TopFolder> tops) => Save(TopsPath, tops);
    public RunState LoadState() => Load<RunState>(StatePath) ?? new();
    public void SaveState(RunState state) => Save(StatePath, state);

    public IEnumerable<LfEntry> ReadInventory(int top) => ReadJsonl<LfEntry>(InventoryFile(top));
    public IEnumerable<FolderError> ReadFolderErrors(int top) => ReadJsonl<FolderError>(FolderErrorsFile(top));

    private static T? Load<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOpts.Config) : default;

    // Through a temp file and a move, so a kill mid-write leaves the previous file whole.
    private void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(ManifestDir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOpts.Pretty));
        File.Move(tmp, path, true);
    }

    /// <summary>The parsed lines of a .jsonl file; blank and unparseable lines (a line cut off by a kill) are skipped.</summary>
    public static IEnumerable<T> ReadJsonl<T>(string path)
    {
        if (!File.Exists(path)) yield break;
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            T? value;
            try { value = JsonSerializer.Deserialize<T>(line, JsonOpts.Compact); }
            catch (JsonException) { continue; }
            if (value is not null) yield return value;
        }
    }

    public static void EnsureTrailingNewline(string path)
    {
        if (!File.Exists(path)) return;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        if (fs.Length == 0) return;
        fs.Seek(-1, SeekOrigin.End);
        if (fs.ReadByte() != '\n') fs.Write("\n"u8);
    }

    /// <summary>One command at a time per output folder, across processes.</summary>
    public IDisposable AcquireLock()
    {
        Directory.CreateDirectory(ManifestDir);
        var path = Path.Combine(ManifestDir, "lfexport.lock");
        try
        {
            var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            fs.Write(Encoding.UTF8.GetBytes($"{Environment.ProcessId} {DateTime.Now:yyyy-MM-dd HH:mm:ss}"));
            fs.Flush();
            return fs;
        }
        catch (IOException)
        {
            throw new ConfigException($"Another lfexport is working in {Root} (the lock {path} is held). Wait for it to finish, or stop it first.");
        }
    }
}

/// <summary>What to export of a document, and the file extension it gets.</summary>
public static class ExportRules
{
    public static ExportPart Decide(LfEntry e, string exportMode)
    {
        var edoc = e.HasEdoc || !string.IsNullOrEmpty(e.Extension);
        var pages = e.PageCount > 0;
        if (exportMode.Equals("PreferImage", StringComparison.OrdinalIgnoreCase))
            return pages ? ExportPart.Image : edoc ? ExportPart.Edoc : ExportPart.Nothing;
        return edoc ? ExportPart.Edoc : pages ? ExportPart.Image : ExportPart.Nothing;
    }

    public static string Extension(LfEntry e, ExportPart part, string imageFormat)
    {
        if (part == ExportPart.Image)
            return imageFormat.Equals("TIFF", StringComparison.OrdinalIgnoreCase) ? "tif" : "pdf";
        // FileCheck reads a result without an extension as "bin".
        var ext = (e.Extension ?? "").Trim().TrimStart('.').ToLowerInvariant();
        return ext.Length == 0 ? "bin" : ext;
    }
}
