/*
 * Checks a repository source end to end, and maps repository folder paths onto target paths that
 * stay within a length limit. Probe reads the root entry and its children, then finds a sample
 * document, directly under the root or by a bounded breadth-first walk. It exports that sample
 * into the workspace's probe folder. TargetPaths turns backslash-separated folder paths into
 * slash-joined target folders and swaps long segments for numbered aliases until a path fits.
 * Aliases are loaded from and appended to a JSON-lines manifest. The remaining classes are plain
 * records for export results, folder errors, deleted entries, top folders and run state.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport.Engine;

public static class Probe
{
    /// <summary>
    /// Every path that returns gives Exit.Success, including when no sample or no content is found.
    /// Errors from the source propagate, except the per-folder listing failures caught during the
    /// walk.
    /// </summary>
    public static async Task<int> RunAsync(ISource src, AppConfig cfg, Workspace ws, bool forceAsync, CancellationToken ct)
    {
        var dir = Path.Combine(ws.Root, "probe");
        Directory.CreateDirectory(dir);

        // 1. Top-level browse: the whole-repository entry, and what hangs off it.
        var root = await src.GetEntryAsync(cfg.RootEntryId, ct);
        Log.Ok($"Signed in. Entry {root.Id} is a {root.Kind} named \"{root.Name}\".");
        // The raw answer is written as-is next to the parsed view so the server's own fields can
        // be inspected later.
        var raw = await src.GetEntryRawAsync(cfg.RootEntryId, ct);
        await File.WriteAllTextAsync(Path.Combine(dir, "start_entry.json"), raw, ct);

        var children = await src.ListChildrenAsync(cfg.RootEntryId, ct);
        Log.Ok($"Listed {children.Count:N0} entries: {children.Count(k => k.Kind == EntryKind.Folder)} folders, {children.Count(k => k.Kind == EntryKind.Document)} documents, {children.Count(k => k.Kind == EntryKind.Shortcut)} shortcuts, {children.Count(k => k.Kind == EntryKind.Unknown)} unrecognised.");
        foreach (var k in children.Where(k => k.Kind == EntryKind.Folder).Take(60)) Log.Info($"    [{k.Id}] {k.Name}");

        // 2. A document to test with. Prefer one directly under root, else walk the
        //    first handful of folders breadth‑first.
        var sample = children.FirstOrDefault(k => k.Kind == EntryKind.Document);
        if (sample == null)
        {
            // The walk starts from the folders directly under the root and adds each listed
            // folder's subfolders to the back, so shallower folders are searched first.
            var queue = new Queue<int>(children.Where(k => k.Kind == EntryKind.Folder).Select(k => k.Id));
            var visited = 0;
            // At most 200 folders are listed, and the walk stops at the first folder that holds a
            // document.
            while (sample == null && queue.Count > 0 && visited < 200)
            {
                var id = queue.Dequeue();
                visited++;
                List<LfEntry> kids;
                try { kids = await src.ListChildrenAsync(id, ct); }
                catch (SourceException e) when (e.Kind != ErrorKind.SignIn) { Log.Warn($"    Cannot list entry {id}: {e.Message}"); continue; }
                sample = kids.FirstOrDefault(k => k.Kind == EntryKind.Document);
                foreach (var f in kids.Where(k => k.Kind == EntryKind.Folder)) queue.Enqueue(f.Id);
            }
        }
        if (sample == null) { Log.Warn("No document found in the first 200 folders; the export test was skipped."); return Exit.Success; }

        await File.WriteAllTextAsync(Path.Combine(dir, "sample_entry.json"), await src.GetEntryRawAsync(sample.Id, ct), ct);
        var meta = await src.GetMetadataAsync(sample.Id, ct);
        // If HasEdoc is set but Extension is null, the message shows "yes"; with neither, it shows
        // "no".
        Log.Ok($"Sample document [{sample.Id}] \"{sample.Name}\": {sample.PageCount} page(s), electronic file: {(sample.HasEdoc || !string.IsNullOrEmpty(sample.Extension) ? (sample.Extension ?? "yes") : "no")}; {meta.Fields.Count} field(s), {meta.Tags.Count} tag(s).");

        // 3. Export it.
        var part = ExportRules.Decide(sample, cfg.ExportMode);
        // A listed entry may lack content details. The full entry is fetched and merged: HasEdoc
        // is OR-ed, the larger page count wins, and Extension is filled only when missing. Then
        // the decision is made again.
        if (part == ExportPart.Nothing)
        {
            var again = await src.GetEntryAsync(sample.Id, ct);
            sample.HasEdoc |= again.HasEdoc; sample.PageCount = Math.Max(sample.PageCount, again.PageCount); sample.Extension ??= again.Extension;
            part = ExportRules.Decide(sample, cfg.ExportMode);
        }
        if (part == ExportPart.Nothing) { Log.Warn("The sample document has no content to export."); return Exit.Success; }

        var file = Path.Combine(dir, sample.Id + "." + ExportRules.Extension(sample, part, cfg.ImageFormat));
        var sw = Stopwatch.StartNew();
        await using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write))
            await src.ExportAsync(sample, part, forceAsync || sample.PageCount >= cfg.AsyncPageThreshold, fs, ct, null);
        Log.Ok($"Exported the sample ({part}{(forceAsync ? ", background task" : "")}) in {sw.Elapsed.TotalSeconds:N1}s: {file} ({new FileInfo(file).Length:N0} bytes).");
        Log.Ok("Probe passed. The raw answers are saved in " + dir + " for checking. Next: lfexport run");
        return Exit.Success;
    }
}

public sealed class TargetPaths
{
    public const int MaxSegment = 255;
    public int Limit { get; }
    public int BaseLength { get; }
    public string BaseUrl { get; }
    public int AliasCount => _aliasByPath.Count;
    public long OverLimit { get; private set; }
    private readonly string _file;
    /// <summary>
    /// Keys are cumulative prefixes such as "\A\B", each starting with a backslash and compared
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, string> _aliasByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts how often each alias was emitted by Folder calls made with count set.
    /// </summary>
    private readonly Dictionary<string, long> _used = new(StringComparer.Ordinal);
    private readonly List<AliasRecord> _new = new();
    private int _next = 1;

    public TargetPaths(Workspace ws, AppConfig cfg)
    {
        _file = Path.Combine(ws.ManifestDir, "folder_aliases.jsonl");
        // The limit never drops below 60, whatever the configuration says.
        Limit = Math.Max(60, cfg.TargetPathLimit);
        var b = (cfg.TargetBaseUrl ?? "").Trim().TrimEnd('/');
        BaseUrl = b;
        BaseLength = b.Length == 0 ? 0 : Uri.UnescapeDataString(b).Length + 1;
        foreach (var r in Workspace.ReadJsonl<AliasRecord>(_file))
        {
            _aliasByPath[r.Path] = r.Alias;
            // An alias such as F0007 parses to 7 and raises _next to at least 8, so reloaded
            // aliases are never handed out again.
            if (r.Alias.Length > 1 && int.TryParse(r.Alias.AsSpan(1), out var n)) _next = Math.Max(_next, n + 1);
        }
    }

    /// <summary>
    /// For example, with Limit 400, BaseLength 20, a 300-character folder and an 80-character file
    /// name: 20+300+1+80 = 401, so the path does not fit.
    /// </summary>
    public bool Fits(string folder, string fileName) => BaseLength + folder.Length + (folder.Length > 0 ? 1 : 0) + fileName.Length <= Limit;

    /// <summary>
    /// Each prefix is looked up separately, so an alias replaces only its own segment. For example,
    /// with "\A\B" aliased to F0003, "\A\B\C" becomes A/F0003/C, with A and C passed through
    /// SpName.Segment.
    /// </summary>
    public string Folder(string laserficheFolderPath, bool count = false)
    {
        var segs = laserficheFolderPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var outSegs = new List<string>(segs.Length);
        var sofarPath = "";
        for (var i = 0; i < segs.Length; i++)
        {
            sofarPath = sofarPath + "\\" + segs[i];
            if (_aliasByPath.TryGetValue(sofarPath, out var alias)) { outSegs.Add(alias); if (count) _used[alias] = _used.GetValueOrDefault(alias) + 1; continue; }
            var seg = SpName.Segment(segs[i]);
            // A real name shaped like an alias gets "_" appended so it cannot be mistaken for one.
            if (LooksLikeAlias(seg)) seg += "_";
            outSegs.Add(seg);
        }
        // A leading "Forms" segment, in any case, is renamed with a trailing underscore.
        if (outSegs.Count > 0 && outSegs[0].Equals("Forms", StringComparison.OrdinalIgnoreCase)) outSegs[0] += "_";
        return string.Join('/', outSegs);
    }

    /// <summary>
    /// New aliases stay in memory until Save. If every remaining candidate is aliased or 6
    /// characters or shorter, planning stops and the path may still be over the limit.
    /// </summary>
    public void Plan(string laserficheFolderPath, string fileName)
    {
        if (Fits(Folder(laserficheFolderPath), fileName)) return;
        var segs = laserficheFolderPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var prefixes = new string[segs.Length]; var b = "";
        for (var i = 0; i < segs.Length; i++) prefixes[i] = b = b + "\\" + segs[i];
        // Segments longer than MaxSegment are aliased first, even before the overall length is
        // considered.
        for (var i = 0; i < segs.Length; i++) if (segs[i].Length > MaxSegment && !_aliasByPath.ContainsKey(prefixes[i])) Assign(prefixes[i]);
        while (!Fits(Folder(laserficheFolderPath), fileName))
        {
            var cut = -1;
            for (var i = segs.Length - 1; i >= 1; i--)
                if (!_aliasByPath.ContainsKey(prefixes[i]) && segs[i].Length > 6 && (cut < 0 || segs[i].Length > segs[cut].Length)) cut = i;
            // The top segment is aliased only when no deeper segment qualifies.
            if (cut < 0 && segs.Length > 0 && !_aliasByPath.ContainsKey(prefixes[0]) && segs[0].Length > 6) cut = 0;
            if (cut < 0) return;
            Assign(prefixes[cut]);
        }
    }

    private void Assign(string prefix)
    {
        // The number is padded to four digits, so 1 gives F0001; past 9999 the alias simply grows,
        // for example F10000.
        var alias = $"F{_next++:D4}";
        _aliasByPath[prefix] = alias;
        _new.Add(new AliasRecord { Alias = alias, Path = prefix, Utc = DateTime.UtcNow });
    }

    private static bool LooksLikeAlias(string seg)
    {
        // Matches "F" followed only by ASCII digits, with at least 5 characters: F0012 matches,
        // while F12 and F12a do not.
        if (seg.Length < 5 || seg[0] != 'F') return false;
        for (var i = 1; i < seg.Length; i++) if (!char.IsAsciiDigit(seg[i])) return false;
        return true;
    }

    /// <summary>
    /// The trailing 1 covers the dot before the extension. For example, Limit 400, BaseLength 20,
    /// folder 300, no suffix and ext "pdf" give room 400-20-300-1-3-1 = 75; the segment cap is
    /// 255-3-1 = 251, so 75 is used. A floor of 8 applies even if the path then exceeds the limit.
    /// </summary>
    public string FitStem(string folder, string stem, string suffix, string ext)
    {
        var room = Limit - BaseLength - folder.Length - (folder.Length > 0 ? 1 : 0) - suffix.Length - ext.Length - 1;
        room = Math.Min(room, MaxSegment - suffix.Length - ext.Length - 1);
        if (stem.Length <= room) return stem;
        if (room < 8) room = 8;
        return Cut(stem, room);
    }

    private static string Cut(string s, int n)
    {
        if (s.Length <= n) return s;
        // Backs off one character rather than cut a surrogate pair in half; trailing spaces and
        // dots are then trimmed, and an empty result becomes "_".
        if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
        var r = s[..n].TrimEnd(' ', '.');
        return r.Length == 0 ? "_" : r;
    }

    public void NoteOverLimit() => OverLimit++;

    public void Save()
    {
        // Only aliases assigned since the last save are appended, and the buffer is cleared, so
        // calling Save again writes no duplicates.
        if (_new.Count == 0) return;
        File.AppendAllLines(_file, _new.Select(r => JsonSerializer.Serialize(r, JsonOpts.Compact)));
        _new.Clear();
    }

    /// <summary>
    /// Ordinal ordering of alias text matches numeric order while all aliases have four digits.
    /// Objects is 0 for an alias never counted.
    /// </summary>
    public IEnumerable<(string Alias, string Leaf, string Path, long Objects)> Aliases() =>
        _aliasByPath.OrderBy(kv => kv.Value, StringComparer.Ordinal).Select(kv => (kv.Value, kv.Key.Split('\\', StringSplitOptions.RemoveEmptyEntries).Last(), kv.Key, _used.GetValueOrDefault(kv.Value)));

    private sealed class AliasRecord
    {
        public string Alias { get; set; } = ""; public string Path { get; set; } = ""; public DateTime Utc { get; set; }
    }
}

public sealed class TopFolder
{
    public int Index { get; set; }
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public TopStatus Status { get; set; }
    public int Folders { get; set; }
    public int Documents { get; set; }
    public int Shortcuts { get; set; }
    public int ListErrors { get; set; }
    public long KnownBytes { get; set; }
    public DateTime? InventoriedUtc { get; set; }
}

// The record of one document's export, with short property names.
public sealed class ExportResult
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("top")] public int Top { get; set; }
    [JsonPropertyName("s")] public ResultStatus Status { get; set; }
    [JsonPropertyName("part")] public ExportPart Part { get; set; }
    [JsonPropertyName("ext")] public string? Ext { get; set; }
    [JsonPropertyName("b")] public long Bytes { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("m")] public DateTimeOffset? Modified { get; set; }
    [JsonPropertyName("n")] public int Attempts { get; set; }
    [JsonPropertyName("async")] public bool Async { get; set; }
    [JsonPropertyName("tiff")] public bool TiffFallback { get; set; }
    [JsonPropertyName("http")] public int? HttpStatus { get; set; }
    [JsonPropertyName("rule")] public string? Rule { get; set; }
    [JsonPropertyName("v")] public string? Version { get; set; }
    [JsonPropertyName("recl")] public bool Reclassified { get; set; }
    [JsonPropertyName("loc")] public bool Local { get; set; }
    [JsonPropertyName("err")] public string? Error { get; set; }
    [JsonPropertyName("metaErr")] public string? MetaError { get; set; }
    [JsonPropertyName("utc")] public DateTime Utc { get; set; }
}

public sealed class FolderError
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("top")] public int Top { get; set; }
    [JsonPropertyName("kind")] public ErrorKind Kind { get; set; }
    [JsonPropertyName("err")] public string Error { get; set; } = "";
    [JsonPropertyName("utc")] public DateTime Utc { get; set; }
}

public sealed class DeletedRecord
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("top")] public int Top { get; set; }
    [JsonPropertyName("utc")] public DateTime Utc { get; set; }
}

public sealed class RunState
{
    public int Schema { get; set; } = 1;
    /// <summary>
    /// The timestamp is taken at construction and replaced when a stored value is deserialized over
    /// it.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string? Source { get; set; }
    public string? LastCommand { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public DateTime? LastInventoryUtc { get; set; }
    public string? Licensee { get; set; }
    public string? LicenseId { get; set; }
    public bool ExportEndedCleanly { get; set; }
}
