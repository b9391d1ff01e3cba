/*
 * Counts each inventoried document once per top folder against its latest result and writes the
 * CSV lists while reading each inventory. It builds the report in a .tmp folder that is renamed
 * when complete. Run sets up the index, target paths and HtmlReport. CountTops sorts folder errors
 * and entries into tallies and lists, appends Failed lines for exported files missing on disk, and
 * writes import-map rows through MapRow; Failure groups failures. The report, rights request, pack
 * and message and rule maps are filled during counting and read by WriteSummaries, so that must
 * run afterwards.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using LfExport.Sources;
using LfExport.Util;

namespace LfExport.Engine;

/// <summary>
/// The reconcile job: counts every inventoried document once against its latest result, checks
/// the exported files on disk when asked, and writes a new report folder: report.html with its
/// CSVs, the rights request, the hand-off pack and, when asked, the import map.
/// </summary>
public sealed class Reconciler
{
    /// <summary>
    /// Paths longer than this are listed in long_paths.csv, whatever the kind of entry.
    /// </summary>
    private const int LongPath = 260;
    private const string MissingLabel = "Missing on disk";

    private readonly Workspace _ws;
    private readonly AppConfig _cfg;
    private readonly RightsRequest _rights = new();
    private readonly AdminPack _pack = new();
    /// <summary>
    /// Keyed by status label and blanked message pattern; the value holds the count and the first
    /// document seen as the example.
    /// </summary>
    private readonly Dictionary<(string Status, string Pattern), (long Count, int Id, string Path)> _messages = [];
    /// <summary>
    /// Rule names are matched without regard to case.
    /// </summary>
    private readonly Dictionary<string, long> _byRule = new(StringComparer.OrdinalIgnoreCase);
    private ResultIndex _index = new();
    /// <summary>
    /// Assigned at the start of Run, before anything reads it.
    /// </summary>
    private TargetPaths _paths = null!;
    private HtmlReport _report = new();
    /// <summary>
    /// Set by Run from its arguments; read by CountTops, MapRow and WriteSummaries.
    /// </summary>
    private bool _verify, _map;

    public Reconciler(Workspace ws, AppConfig cfg) { _ws = ws; _cfg = cfg; }

    /// <summary>The reconcile at the end of run or delta; the report says so.</summary>
    public bool Automatic { get; init; }

    /// <summary>Per top folder, what its documents came to.</summary>
    private sealed class Tally
    {
        /// <summary>
        /// Missing counts files that were exported but are absent or the wrong size on disk;
        /// NotProcessed counts documents with no result, or with Pending or Skipped.
        /// </summary>
        public long Documents, Exported, NoContent, Denied, NotFound, Content, Unclassified, Failed, Missing, NotProcessed, Shortcuts, NotListable, Bytes;
    }

    public int Run(bool verifyFiles, bool writeImportMap, CancellationToken ct)
    {
        _verify = verifyFiles; _map = writeImportMap;
        var tops = _ws.LoadTops();
        _index = ResultIndex.Load(_ws.ResultsPath, _ws.ResultIndexPath);
        _paths = new TargetPaths(_ws, _cfg);
        _report = new HtmlReport
        {
            OutputRoot = _ws.Root, FilesVerified = _verify, Automatic = Automatic, ImportMapWritten = _map,
            CsvRowsPerFile = _cfg.CsvRowsPerFile, PathLimit = _paths.Limit, BaseUrlLength = _paths.BaseLength,
            RuleCount = ErrorRules.Current.Rules.Count, RulesOverrideFile = ErrorRules.Current.OverrideFile,
        };
        RunProgress.Current.Phase("Reconcile", $"Reconciling {tops.Count} top folder(s)...");
        Log.Info($"Reconcile: {tops.Count(t => t.Status != TopStatus.Missing)} top folder(s), {_index.Count:N0} documents with a result; " +
                 (_verify ? "checking every exported file on disk" : "files not checked on disk") + (_map ? ", writing the import map." : "."));

        // Built under .tmp and renamed when whole, so the dashboard never lists a half-written report.
        Directory.CreateDirectory(_ws.ReportsDir);
        // A .tmp folder here was left by an interrupted reconcile and is removed.
        foreach (var stale in Directory.GetDirectories(_ws.ReportsDir, "*.tmp")) Directory.Delete(stale, true);
        // The timestamp name sorts in time order as plain text, which the clean-up below relies
        // on.
        var name = _report.When.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        var dir = Path.Combine(_ws.ReportsDir, name + ".tmp");
        Directory.CreateDirectory(dir);
        if (_map) Directory.CreateDirectory(Path.Combine(dir, "import_map"));

        CountTops(tops, dir, ct);
        WriteSummaries(dir);

        var final = Path.Combine(_ws.ReportsDir, name);
        // A second report in the same second becomes name_2, then name_3.
        for (var n = 2; Directory.Exists(final); n++) final = Path.Combine(_ws.ReportsDir, $"{name}_{n}");
        Directory.Move(dir, final);
        // Keeps the ReportsKeep newest folders by name: with ReportsKeep 3 and five reports, the
        // two oldest are deleted; .tmp folders are never counted.
        if (_cfg.ReportsKeep > 0)
            foreach (var old in Directory.GetDirectories(_ws.ReportsDir).Where(d => !d.EndsWith(".tmp", StringComparison.Ordinal))
                         .OrderByDescending(d => d, StringComparer.Ordinal).Skip(_cfg.ReportsKeep))
                Directory.Delete(old, true);

        var r = _report;
        if (r.MissingOnDisk > 0)
            Log.Warn($"{r.MissingOnDisk:N0} exported file(s) are missing on disk or have the wrong size; recorded as failed, so 'lfexport export --retry-failed' exports them again.");
        // Complete only if every folder row is complete and no top is still waiting to be listed.
        var complete = r.AllComplete && r.NotListed == 0;
        var line = $"Reconcile: {r.Documents:N0} documents: {r.Exported:N0} exported, {r.NoContent:N0} no content, " +
                   $"{r.AccessDenied + r.NotFound + r.ContentProblems + r.Unclassified + r.Failed + r.MissingOnDisk:N0} need attention, {r.NotProcessed:N0} not yet processed. " +
                   $"Report: {Path.Combine(final, "report.html")}";
        if (complete) Log.Ok(line); else Log.Warn(line);
        return complete ? Exit.Success : Exit.Partial;
    }

    /// <summary>Reads each top folder's inventory once and writes the lists that grow with it.</summary>
    private void CountTops(List<TopFolder> tops, string dir, CancellationToken ct)
    {
        int rows = _cfg.CsvRowsPerFile;
        using var notExported = new CsvFile(dir, "not_exported", rows, "Entry ID", "Top #", "Status", "Laserfiche path", "Reason", "Rule", "Volume");
        using var denied = new CsvFile(dir, "access_denied", rows, "Entry ID", "Type", "Top #", "Laserfiche path", "Error");
        using var longPaths = new CsvFile(dir, "long_paths", rows, "Entry ID", "Type", "Top #", "Length", "Laserfiche path");
        using var shortcuts = new CsvFile(dir, "shortcuts", rows, "Shortcut ID", "Top #", "Shortcut path", "Target ID", "Target exported", "Target status");
        using var others = new CsvFile(dir, "other_entries", rows, "Entry ID", "Top #", "Kind", "Laserfiche path");
        var mapDir = Path.Combine(dir, "import_map");
        // The index of the import-map parts exists only when the map is written.
        using var mapIndex = _map ? new CsvFile(mapDir, "index", rows, "Top #", "Top folder", "File", "Rows") : null;
        // The Failed lines for files missing on disk, so export --retry-failed exports them again.
        JsonlAppender? failed = null;
        try
        {
            foreach (var top in tops)
            {
                // Folders no longer requested are counted in no folder's to-do.
                if (top.Status == TopStatus.Missing) { _report.Excluded++; continue; }
                // Cancellation is checked between tops, not between entries.
                ct.ThrowIfCancellationRequested();
                RunProgress.Current.Message($"[{top.Index:D3}] {top.Name}");
                // A pending top is still counted, but it can never be complete.
                if (top.Status == TopStatus.Pending) _report.NotListed++;
                var t = new Tally();
                // Every folder error counts as not listable; only access-denied errors go to the
                // denied list and the rights request.
                foreach (var fe in _ws.ReadFolderErrors(top.Index))
                {
                    t.NotListable++;
                    if (fe.Kind != ErrorKind.AccessDenied) continue;
                    _report.AddDenied(fe.Id, "Folder", fe.Path, fe.Error);
                    denied.Row(fe.Id, "Folder", top.Index, fe.Path, fe.Error);
                    _rights.AddFolder(fe.Id, fe.Path, fe.Error);
                }
                // Without --verify the file check is null and a recorded export is trusted.
                var files = _verify ? FileCheck.Run(_ws.Root, top.Index, _index, _cfg.Parallelism, ct) : null;
                using var map = _map ? new CsvFile(mapDir, $"top_{top.Index:D3}", rows, "Entry ID", "Exported file", "Target folder", "Target file name",
                    "Over limit", "Laserfiche path", "Template", "Creator", "Created (UTC)", "Modified (UTC)", "Tags", "Fields") : null;
                // Name collisions are detected only within one top's import map.
                var taken = new HashSet<long>();

                foreach (var e in _ws.ReadInventory(top.Index))
                {
                    if (e.Path.Length > LongPath) { _report.LongPaths++; longPaths.Row(e.Id, e.Kind, top.Index, e.Path.Length, e.Path); }
                    switch (e.Kind)
                    {
                        case EntryKind.Folder:
                            break;
                        case EntryKind.Shortcut:
                            t.Shortcuts++;
                            // A shortcut with no target id, or whose target has no result, counts
                            // as Pending, and its target is counted as not exported.
                            var target = e.TargetId is int tid && _index.TryGetValue(tid, out var tr) ? tr.Status : ResultStatus.Pending;
                            if (target != ResultStatus.Exported) _report.ShortcutTargetsMissing++;
                            shortcuts.Row(e.Id, top.Index, e.Path, e.TargetId, target == ResultStatus.Exported ? "Yes" : "No",
                                target == ResultStatus.Pending ? "No result yet" : Reclassifier.Label(target));
                            break;
                        case EntryKind.Document:
                            t.Documents++;
                            // Skipped is counted as not processed, alongside no result and
                            // Pending.
                            if (!_index.TryGetValue(e.Id, out var r) || r.Status is ResultStatus.Pending or ResultStatus.Skipped) { t.NotProcessed++; break; }
                            // Without a file check, any Exported result counts as exported.
                            if (r.Status == ResultStatus.Exported && (files is null || files.Ok(e.Id)))
                            {
                                t.Exported++; t.Bytes += r.Bytes;
                                if (r.TiffFallback) _report.TiffFallbacks++;
                                if (map is not null) MapRow(map, taken, e, r, files);
                                break;
                            }
                            string? why = r.Error;
                            var label = Reclassifier.Label(r.Status);
                            // Exported here means the file check failed, so files is not null. A
                            // Failed line with Local set is appended, and the next export
                            // --retry-failed exports the document again.
                            if (r.Status == ResultStatus.Exported)
                            {
                                why = files!.WrongSize(e.Id, out var len) ? $"The exported file has {len:N0} bytes on disk; {r.Bytes:N0} were exported." : "The exported file is not on disk.";
                                label = MissingLabel;
                                failed ??= new JsonlAppender(_ws.ResultsPath);
                                failed.Append(new ExportResult { Id = e.Id, Top = top.Index, Status = ResultStatus.Failed, Part = r.Part, Ext = r.Ext, Local = true, Error = why, Version = AppInfo.Version, Utc = DateTime.UtcNow });
                            }
                            _report.AddNotExported(label, e.Id, top.Index, e.Path, why);
                            notExported.Row(e.Id, top.Index, label, e.Path, why, r.Rule, e.Volume);
                            Failure(t, e, r, why, denied);
                            break;
                        default:
                            _report.OtherEntries++;
                            others.Row(e.Id, top.Index, e.Kind, e.Path);
                            break;
                    }
                }

                var listed = top.Status != TopStatus.Pending;
                // Shortcuts and documents without content never keep a top from being complete.
                var complete = listed && t.NotProcessed + t.Failed + t.Missing + t.Denied + t.NotFound + t.NotListable + t.Content + t.Unclassified == 0;
                _report.Folders.Add(new(top.Index, top.Name, !listed ? "Not listed yet" : top.Status == TopStatus.Done ? "Listed" : "Listed with errors",
                    top.Folders, t.Documents, t.Exported, t.NoContent, t.Denied, t.NotFound, t.Content, t.Unclassified, t.Failed, t.Missing,
                    t.NotProcessed, t.Shortcuts, t.NotListable, t.Bytes, complete));
                if (map is null) continue;
                // Disposed before Parts is read, so the row counts are final for the index.
                map.Dispose();
                foreach (var (file, n) in map.Parts()) mapIndex!.Row(top.Index, top.Name, file, n);
            }
            // Flushed inside the try, so the Failed lines reach disk before the finally disposes
            // the appender.
            failed?.Flush();
        }
        finally { failed?.Dispose(); }
    }

    /// <summary>Counts a document without an exported file under its outcome, and hands it to the
    /// lists that outcome belongs in.</summary>
    private void Failure(Tally t, LfEntry e, ResultInfo r, string? why, CsvFile denied)
    {
        switch (r.Status)
        {
            case ResultStatus.Exported: t.Missing++; return;       // the tool exports it again
            case ResultStatus.Empty: t.NoContent++; return;
            case ResultStatus.AccessDenied:
                t.Denied++;
                _report.AddDenied(e.Id, "Document", e.Path, why);
                denied.Row(e.Id, "Document", e.Top, e.Path, why);
                _rights.AddDocument(e.Id, e.Path, why);
                break;
            case ResultStatus.NotFound: t.NotFound++; break;
            case ResultStatus.ContentError: t.Content++; _report.AddContentProblem(e.Id, e.Path, e.Volume, why); break;
            default:
                // Everything not handled above falls here: Unclassified has its own count and
                // every other status counts as Failed.
                if (r.Status == ResultStatus.Unclassified) t.Unclassified++; else t.Failed++;
                // Numbers blanked out, so one failure on many documents is one line.
                var key = (Reclassifier.Label(r.Status), ErrorRules.Pattern(why));
                // The first document with a key stays the example: if documents 12, 40 and 77
                // share a pattern, the value ends as (3, 12, path of 12).
                var m = _messages.GetValueOrDefault(key, (0, e.Id, e.Path));
                _messages[key] = (m.Count + 1, m.Id, m.Path);
                break;
        }
        // Exported and Empty return early, so only real failure outcomes reach the pack and the
        // rule counts.
        _pack.Add(r.Status, r.Rule, e.Id, e.Path, e.Volume ?? "", why ?? "");
        if (r.Rule is not null) _byRule[r.Rule] = _byRule.GetValueOrDefault(r.Rule) + 1;
    }

    /// <summary>One exported document's line in the import map: where it goes in SharePoint, under
    /// a name that fits, with the metadata the exporter wrote.</summary>
    private void MapRow(CsvFile map, HashSet<long> taken, LfEntry e, ResultInfo r, FileCheck? files)
    {
        // "bin" when the result recorded no extension.
        var ext = r.Ext ?? "bin";
        var dir = _ws.ExportDir(e.Top, e.Id);
        var file = Path.Combine(dir, $"{e.Id}.{ext}");
        // The file check already found it; a --quick reconcile looks for the file itself.
        if (files is null && !File.Exists(file)) return;
        // The folder part of the path, up to the last backslash; a path with no backslash gives an
        // empty folder, since -1 is raised to 0.
        var lfFolder = e.Path[..Math.Max(0, e.Path.LastIndexOf('\\'))];
        var stem = SpName.Segment(e.Name);
        // The folder and full name are planned first; then Folder with count: true resolves the
        // target folder and counts the document there.
        _paths.Plan(lfFolder, stem + "." + ext);
        var folder = _paths.Folder(lfFolder, count: true);
        // The stem is fitted with no suffix first; the id suffix is added only on a clash.
        var name = _paths.FitStem(folder, stem, "", ext) + "." + ext;
        // Two names that come out the same in one folder (cleaned or cut) keep apart by their id. A
        // hash that collides only costs an id in the name.
        if (!taken.Add(Key(folder, name)))
        {
            // For example, two documents named "Invoice" in one folder: the second becomes
            // "Invoice (4512).pdf".
            var suffix = $" ({e.Id})";
            name = _paths.FitStem(folder, stem, suffix, ext) + suffix + "." + ext;
            taken.Add(Key(folder, name));
        }
        // Checked on the final name, with its suffix.
        var over = !_paths.Fits(folder, name);
        if (over) _paths.NoteOverLimit();
        // Read from the file that WriteMetadataAsync wrote beside the export; missing metadata
        // leaves both columns empty.
        var (tags, fields) = Metadata(Path.Combine(dir, $"{e.Id}.metadata.json"));
        map.Row(e.Id, Path.GetRelativePath(_ws.Root, file), folder, name, over ? "Yes" : "",
            e.Path, e.Template, e.Creator, Utc(e.Created), Utc(e.Modified), tags, fields);

        // The folder hash fills the upper 32 bits; the cast to uint keeps the name hash from
        // sign-extending over them. Both hashes ignore case.
        static long Key(string folder, string name) =>
            ((long)string.GetHashCode(folder, StringComparison.OrdinalIgnoreCase) << 32) | (uint)string.GetHashCode(name, StringComparison.OrdinalIgnoreCase);
        // Null for a missing date, which leaves the cell empty.
        static string? Utc(DateTimeOffset? d) => d?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>The tags and fields of {id}.metadata.json, as "tag; tag" and "Field=value, value; ...".</summary>
    private static (string Tags, string Fields) Metadata(string path)
    {
        // Without a metadata file, the row keeps only the entry's own details.
        if (!File.Exists(path)) return ("", "");
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            // ["A","B"] becomes "A; B".
            var tags = root.TryGetProperty("tags", out var t) ? string.Join("; ", t.EnumerateArray().Select(x => x.ToString())) : "";
            // {"Dept":["HR","IT"]} becomes "Dept=HR, IT"; several fields are joined with "; ".
            var fields = root.TryGetProperty("fields", out var f)
                ? string.Join("; ", f.EnumerateObject().Select(p => p.Name + "=" + string.Join(", ", p.Value.EnumerateArray().Select(x => x.ToString()))))
                : "";
            return (tags, fields);
        }
        catch (JsonException) { return ("", ""); }   // cut off by a kill: the row keeps the entry's own details
    }

    /// <summary>Totals, the lists kept whole until the end, and the HTML files.</summary>
    private void WriteSummaries(string dir)
    {
        var r = _report;
        long Sum(Func<HtmlReport.FolderRow, long> f) => r.Folders.Sum(f);
        // Totals come from the folder rows, so excluded tops add nothing.
        r.Documents = Sum(f => f.Documents); r.Exported = Sum(f => f.Exported); r.NoContent = Sum(f => f.NoContent);
        r.AccessDenied = Sum(f => f.AccessDenied); r.NotFound = Sum(f => f.NotFound); r.ContentProblems = Sum(f => f.ContentProblems);
        r.Unclassified = Sum(f => f.Unclassified); r.Failed = Sum(f => f.Failed); r.MissingOnDisk = Sum(f => f.MissingOnDisk);
        r.NotProcessed = Sum(f => f.NotProcessed); r.Shortcuts = Sum(f => f.Shortcuts); r.FoldersNotListable = Sum(f => f.FoldersNotListable);
        r.Bytes = Sum(f => f.Bytes);
        int rows = _cfg.CsvRowsPerFile;

        using (var csv = new CsvFile(dir, "reconcile_by_folder", rows, "#", "Top folder", "Inventory", "Folders", "Documents", "Exported", "No content", "Access denied",
                   "Not found", "Content", "Unclassified", "Failed", "Missing", "To do", "Shortcuts", "Folders not listable", "Bytes", "Complete"))
        {
            foreach (var f in r.Folders)
                csv.Row(f.Index, f.Name, f.Inventory, f.Folders, f.Documents, f.Exported, f.NoContent, f.AccessDenied, f.NotFound, f.ContentProblems,
                    f.Unclassified, f.Failed, f.MissingOnDisk, f.NotProcessed, f.Shortcuts, f.FoldersNotListable, f.Bytes, f.Complete ? "Yes" : "No");
            // The TOTAL row's Complete uses the report's AllComplete, not each row's value.
            csv.Row("", "TOTAL", "", r.Folders.Sum(f => f.Folders), r.Documents, r.Exported, r.NoContent, r.AccessDenied, r.NotFound, r.ContentProblems,
                r.Unclassified, r.Failed, r.MissingOnDisk, r.NotProcessed, r.Shortcuts, r.FoldersNotListable, r.Bytes, r.AllComplete ? "Yes" : "No");
        }

        // Most frequent messages first; equal counts are ordered by pattern, ordinal, so the order
        // is stable from run to run.
        using (var csv = new CsvFile(dir, "distinct_errors", rows, "Status", "Documents", "Server message", "Example entry", "Example path"))
            foreach (var (k, v) in _messages.OrderByDescending(m => m.Value.Count).ThenBy(m => m.Key.Pattern, StringComparer.Ordinal))
            {
                r.AddDistinctMessage(k.Status, v.Count, k.Pattern, v.Id, v.Path);
                csv.Row(k.Status, v.Count, k.Pattern, v.Id, v.Path);
            }
        // Rules that the current rule set no longer knows are left out of the resolutions.
        foreach (var (name, n) in _byRule.OrderByDescending(x => x.Value))
            if (ErrorRules.Current.ByName(name) is { } rule)
                r.AddResolution(rule.Name, n, rule.Kind.ToString(), rule.ResolvedBy, rule.Resolution);

        // The alias index holds every short name given so far; documents are counted only when the map is planned.
        r.FolderAliases = _paths.AliasCount;
        // Counted by the path planner during the map rows.
        r.OverLimit = _paths.OverLimit;
        using (var csv = new CsvFile(dir, "folder_aliases", rows, "Short name", "Original folder name", "Original Laserfiche folder path", "Documents"))
            foreach (var a in _paths.Aliases())
            {
                r.AddAlias(a.Alias, a.Leaf, a.Path, a.Objects);
                // The Documents column is empty unless the map was written, since documents are
                // counted only then.
                csv.Row(a.Alias, a.Leaf, a.Path, _map ? a.Objects : null);
            }
        // The aliases are saved only when the map was planned.
        if (_map) _paths.Save();

        using (var csv = new CsvFile(dir, "deleted_in_laserfiche", rows, "Entry ID", "Top #", "Laserfiche path", "Noticed (UTC)", "Exported copy kept"))
            foreach (var d in Workspace.ReadJsonl<DeletedRecord>(_ws.DeletedPath))
            {
                r.Deleted++;
                // "Yes" when the deleted entry's latest result is still Exported, so a copy exists
                // in files/.
                var kept = _index.TryGetValue(d.Id, out var x) && x.Status == ResultStatus.Exported;
                csv.Row(d.Id, d.Top, d.Path, d.Utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), kept ? "Yes" : "No");
            }

        // When no user name is set, the text points to the setting.
        var account = string.IsNullOrWhiteSpace(_cfg.Api.Username) ? "(Api.Username in config.json)" : _cfg.Api.Username;
        var repository = _cfg.IsMock ? "MOCK" : _cfg.Api.RepositoryId;
        if (_rights.Any) _rights.Write(dir, rows, account, repository, r.When);
        // A pack is written when there are failures to hand over or rights to request.
        r.HasAdminPack = _pack.Any || _rights.Any;
        if (r.HasAdminPack) _pack.Write(Path.Combine(dir, "admin_pack.html"), _rights, account, repository, r.When, r.Unclassified);
        // report.html is written last, after every file it refers to.
        r.Write(Path.Combine(dir, "report.html"));
    }
}

/// <summary>
/// A CSV for Excel (UTF-8 with a byte order mark). Past rowsPerFile rows it goes on in
/// name_part02.csv, ... and the first file becomes name_part01.csv; the header is in every part.
/// </summary>
internal sealed class CsvFile : IDisposable
{
    private readonly string _dir, _name;
    private readonly object?[] _header;
    private readonly int _rowsPerFile;
    private readonly List<string> _files = [];
    private StreamWriter _w;
    private long _rows;

    public CsvFile(string dir, string name, int rowsPerFile, params object?[] header)
    {
        // At least one row per file, so the modulo in Row never divides by zero.
        _dir = dir; _name = name; _header = header; _rowsPerFile = Math.Max(1, rowsPerFile);
        // The first file has no part suffix until a split.
        _w = Open(name + ".csv");
    }

    public void Row(params object?[] cells)
    {
        // Counts data rows only. With rowsPerFile 2, rows 1 and 2 go to name.csv; row 3 renames it
        // to name_part01.csv and opens name_part02.csv.
        if (_rows > 0 && _rows % _rowsPerFile == 0)
        {
            _w.Dispose();
            // Only the first split renames; later splits just add a part.
            if (_files.Count == 1)
            {
                File.Move(Path.Combine(_dir, _files[0]), Path.Combine(_dir, _name + "_part01.csv"));
                _files[0] = _name + "_part01.csv";
            }
            _w = Open($"{_name}_part{_files.Count + 1:D2}.csv");
        }
        Line(cells);
        _rows++;
    }

    /// <summary>Each file written with its data rows, in order.</summary>
    public IEnumerable<(string File, long Rows)> Parts() =>
        _files.Select((f, i) => (f, i < _files.Count - 1 ? _rowsPerFile : _rows - (long)_rowsPerFile * (_files.Count - 1)));

    /// <summary>
    /// Assigns _w before the header is written, because Line writes through _w.
    /// </summary>
    private StreamWriter Open(string file)
    {
        _files.Add(file);
        // false overwrites an existing file; UTF8Encoding(true) writes the byte order mark.
        _w = new StreamWriter(Path.Combine(_dir, file), false, new UTF8Encoding(true));
        Line(_header);
        return _w;
    }

    /// <summary>
    /// Values are formatted with the invariant culture; null becomes an empty cell.
    /// </summary>
    private void Line(object?[] cells) =>
        _w.WriteLine(string.Join(',', cells.Select(c => Cell(Convert.ToString(c, CultureInfo.InvariantCulture) ?? ""))));

    /// <summary>
    /// Quoted only if it contains a comma, quote, CR or LF, with quotes doubled: He said "hi",
    /// becomes "He said ""hi"",".
    /// </summary>
    private static string Cell(string s) =>
        s.AsSpan().IndexOfAny(",\"\r\n") >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>
    /// Only the current writer is open; earlier parts were closed when the split happened.
    /// </summary>
    public void Dispose() => _w.Dispose();
}
