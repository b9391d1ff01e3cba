/*
 * Integration tests for reconciling the exported files against the result records. Each test
 * builds a Harness workspace and runs commands in it, then reads the newest report folder and the
 * results JSONL. From those it checks the CSVs, the HTML pages and the import map that were
 * written. Latest picks the report folder, Csv parses a report without its header, and Results
 * reads every result line in file order, so for one id the later lines come after the earlier
 * ones. Between runs the tests damage exported files on disk, so that a full reconcile has
 * something to catch and a retry export something to repair.
 */
using System.Text.RegularExpressions;
using LfExport.Engine;
using LfExport.Sources;
using Xunit;

namespace LfExport.Tests;

public class ReconcileTests
{
    /// <summary>
    /// The nine outcome CSVs every reconcile writes; the first test also expects rights_request.csv
    /// beside them.
    /// </summary>
    private static readonly string[] Lists = ["reconcile_by_folder", "not_exported", "access_denied", "long_paths", "folder_aliases",
        "distinct_errors", "shortcuts", "deleted_in_laserfiche", "other_entries"];

    /// <summary>
    /// The last folder in ordinal name order is taken as the newest report; Last throws if
    /// ReportsDir holds no folder.
    /// </summary>
    internal static string Latest(Workspace ws) => Directory.GetDirectories(ws.ReportsDir).Order(StringComparer.Ordinal).Last();

    /// <summary>
    /// Skips the header line, then splits each row on commas that are outside quotes. Each regex
    /// match starts at the line start or just after a comma, and is either a quoted field with
    /// doubled quotes inside or a run of non-commas, so an empty field still gives an empty match.
    /// Quotes are then trimmed and doubled ones collapsed, so the field "x,""y""" comes back as
    /// x,"y".
    /// </summary>
    internal static List<string[]> Csv(string path) => File.ReadAllLines(path).Skip(1)
        .Select(l => Regex.Matches(l, "(?<=^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)").Select(m => m.Value.Trim('"').Replace("\"\"", "\"")).ToArray()).ToList();

    private static List<ExportResult> Results(Workspace ws) => Workspace.ReadJsonl<ExportResult>(ws.ResultsPath).ToList();

    [Fact]
    public async Task RunEndsWithTheAutomaticReconcile()
    {
        // With a DeniedRate given to the mock, some documents end AccessDenied, which is why the
        // run is expected to exit Partial.
        using var h = new Harness(mock: "\"DeniedRate\": 0.1");
        Assert.Equal(Exit.Partial, await h.Run("run"));
        var dir = Latest(h.Ws);
        var html = File.ReadAllText(Path.Combine(dir, "report.html"));
        // The reconcile at the end of run neither checks files on disk nor writes an import map;
        // the report says so and no import_map folder appears.
        Assert.Contains("files not verified on disk, import map not written", html);
        Assert.All(Lists.Append("rights_request").Select(n => Path.Combine(dir, n + ".csv")), f => Assert.True(File.Exists(f), f));
        Assert.True(File.Exists(Path.Combine(dir, "rights_request.html")));
        Assert.True(File.Exists(Path.Combine(dir, "admin_pack.html")));
        Assert.False(Directory.Exists(Path.Combine(dir, "import_map")));
        // The restricted folder of each even-numbered top, and the documents refused at export.
        var refused = Csv(Path.Combine(dir, "rights_request.csv"));
        // Column 2 holds the row type and column 1 the id; Document rows are compared with the
        // AccessDenied results as sorted id strings.
        Assert.Equal(2, refused.Count(r => r[2] == "Folder"));
        Assert.Equal(Results(h.Ws).Where(r => r.Status == ResultStatus.AccessDenied).Select(r => r.Id.ToString()).Order(),
            refused.Where(r => r[2] == "Document").Select(r => r[1]).Order());
    }

    [Fact]
    public async Task ReconcileFindsFilesMissingOnDiskAndRetryExportsThem()
    {
        // A top without a restricted folder, and no export failures: once repaired, nothing is left to do.
        using var h = new Harness("\"IncludeTopFolders\": [\"Finance Records\"]", "\"FailureRate\": 0, \"DeniedRate\": 0, \"OddRate\": 0");
        await h.Run("run");
        var ws = h.Ws;
        // Finds each exported file by searching FilesDir recursively for id.ext; Single fails if
        // the file is missing or found twice.
        var gone = Results(ws).Where(r => r.Status == ResultStatus.Exported).Take(2)
            .Select(r => Directory.GetFiles(ws.FilesDir, $"{r.Id}.{r.Ext}", SearchOption.AllDirectories).Single()).ToList();
        // One file is deleted and the other rewritten with different content, so reconcile must
        // catch both a missing file and a changed one.
        File.Delete(gone[0]);
        File.WriteAllText(gone[1], "cut");
        // The id is the file name before its first dot.
        var ids = gone.Select(f => Path.GetFileName(f).Split('.')[0]).Order().ToList();

        // A full reconcile, since Quick is not set; it exits Partial because two documents now
        // fail.
        Assert.Equal(Exit.Partial, await h.Run("reconcile", new CommandOptions { NoImportMap = true }, Harness.License(-1)));
        // Only the two damaged documents gain Local results, and both are Failed.
        var local = Results(ws).Where(r => r.Local).ToList();
        Assert.Equal(ids, local.Select(r => r.Id.ToString()).Order());
        Assert.All(local, r => Assert.Equal(ResultStatus.Failed, r.Status));
        // TOTAL: Documents (column 4) is the sum of the nine outcomes after it.
        var total = Csv(Path.Combine(Latest(ws), "reconcile_by_folder.csv")).Last().Select(c => long.TryParse(c, out var n) ? n : 0).ToArray();
        Assert.Equal(ws.LoadTops().Sum(t => ws.ReadInventory(t.Index).Count(e => e.Kind == EntryKind.Document)), total[4]);
        Assert.Equal(total[4], total[5..14].Sum());
        Assert.Equal(2, total[12]);

        // The last result per id wins; each repaired document must be Exported with Bytes equal to
        // its new file's length.
        await h.Run("export", new CommandOptions { RetryFailed = true });
        var again = Results(ws).GroupBy(r => r.Id).ToDictionary(g => g.Key.ToString(), g => g.Last());
        Assert.All(gone, f => Assert.Equal((ResultStatus.Exported, new FileInfo(f).Length), (again[Path.GetFileName(f).Split('.')[0]].Status, again[Path.GetFileName(f).Split('.')[0]].Bytes)));
        // With nothing left failed, a further reconcile exits Success.
        Assert.Equal(Exit.Success, await h.Run("reconcile"));
    }

    [Fact]
    public async Task QuickSkipsTheFileCheckAndTheFullOneWritesTheImportMap()
    {
        // Path limit 150 bounds every import map row; keeping two reports is checked after three
        // runs have each written one.
        using var h = new Harness("\"TargetPathLimit\": 150, \"ReportsKeep\": 2");
        await h.Run("run");
        var ws = h.Ws;
        var r = Results(ws).First(r => r.Status == ResultStatus.Exported);
        File.Delete(Directory.GetFiles(ws.FilesDir, $"{r.Id}.{r.Ext}", SearchOption.AllDirectories).Single());
        // Quick skips the disk check, so the deleted file goes unnoticed and no Local result is
        // added.
        await h.Run("reconcile", new CommandOptions { Quick = true, NoImportMap = true });
        Assert.DoesNotContain(Results(ws), x => x.Local);
        Assert.False(Directory.Exists(Path.Combine(Latest(ws), "import_map")));

        await h.Run("reconcile");
        Assert.Equal(2, Directory.GetDirectories(ws.ReportsDir).Length);
        var map = Path.Combine(Latest(ws), "import_map");
        var index = Csv(Path.Combine(map, "index.csv"));
        Assert.Equal(ws.LoadTops().Select(t => $"top_{t.Index:D3}.csv"), index.Select(i => i[2]));
        // One CSV per top plus index.csv itself.
        Assert.Equal(index.Count + 1, Directory.GetFiles(map).Length);
        var rows = index.SelectMany(i => Csv(Path.Combine(map, i[2]))).ToList();
        // One map row per id whose latest result is Exported.
        Assert.Equal(Results(ws).GroupBy(x => x.Id).Count(g => g.Last().Status == ResultStatus.Exported), rows.Count);
        Assert.Contains(rows, x => x[2].Contains("F0001"));
        // Column 2, a separator and column 3 together must fit within the limit of 150.
        Assert.All(rows, x => Assert.InRange(x[2].Length + 1 + x[3].Length, 1, 150));
    }
}
