/*
 * Tests the status command and the data behind it. Settled builds a workspace with a known spread
 * of outcomes: it inventories the mock, adds one Unknown entry to the first top, and picks each
 * result from the document id modulo 4, so every count can be predicted from the inventory. Status
 * captures the console output of one status run. The tests check the printed table, license line
 * and rule list. They also check that StatusReport.Rows agrees with and without reading the
 * inventory. Last, ResultIndex must load its .idx cache, replay newer JSONL lines, and rebuild
 * whenever the cache no longer matches.
 */
using LfExport.Engine;
using LfExport.Sources;
using Xunit;

namespace LfExport.Tests;

public class StatusTests
{
    /// <summary>Inventories the mock, adds an entry of another type to the first top, and records a result
    /// for three documents in four (exported, failed, empty), the fourth left to do, and a skipped line for
    /// every shortcut and other entry, as the exporter does.</summary>
    private static async Task<Workspace> Settled(Harness h)
    {
        await h.Run("inventory");
        var ws = h.Ws;
        var tops = ws.LoadTops();
        // The raw line uses the inventory's short keys; Documents is raised and saved, so the tops
        // count one more document than the inventory holds as Document entries.
        File.AppendAllLines(ws.InventoryFile(tops[0].Index), [$$"""{"id":999999,"k":"Unknown","n":"form","path":"x","top":{{tops[0].Index}}}"""]);
        tops[0].Documents++;
        ws.SaveTops(tops);
        var lines = new List<string>();
        // Id modulo 4 picks the result: 1 Exported, 2 Failed, 3 Empty, 0 none, so that quarter
        // stays to do. Every result line carries 100 bytes; shortcuts and Unknown entries get a
        // Skipped line.
        foreach (var t in tops)
            foreach (var e in ws.ReadInventory(t.Index))
                if (e.Kind is EntryKind.Shortcut or EntryKind.Unknown) lines.Add($$"""{"id":{{e.Id}},"top":{{t.Index}},"s":"Skipped"}""");
                else if (e.Kind == EntryKind.Document && e.Id % 4 != 0)
                    lines.Add($$"""{"id":{{e.Id}},"top":{{t.Index}},"s":"{{(e.Id % 4) switch { 1 => "Exported", 2 => "Failed", _ => "Empty" }}}","b":100,"err":"boom"}""");
        // Replaces any results file already there.
        File.WriteAllLines(ws.ResultsPath, lines);
        return ws;
    }

    private static async Task<(int Code, string Output)> Status(Harness h)
    {
        // Console output is swapped for a StringWriter and restored in finally, even when the run
        // throws.
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return (await h.Run("status", lic: Harness.License()), sw.ToString()); }
        finally { Console.SetOut(old); }
    }

    [Fact]
    public async Task StatusPrintsTopsTotalsLicenseAndRules()
    {
        using var h = new Harness();
        var (code, output) = await Status(h);
        Assert.Equal(0, code);
        // Before any inventory, status still exits 0 and prints a hint.
        Assert.Contains("No inventory yet: run 'lfexport inventory'", output);

        var ws = await Settled(h);
        // A rule from error_rules.json must be listed beside the built-in ones, with its file
        // named as the source.
        File.WriteAllText(Path.Combine(h.Dir, "error_rules.json"), """{ "Rules": [ { "Name": "scanner", "Phrases": [ "scanner ate" ] } ] }""");
        (code, output) = await Status(h);
        Assert.Equal(0, code);
        foreach (var t in ws.LoadTops()) Assert.Contains($"{t.Index:D3} {t.Name}", output);
        // Folders, Documents, Exported, Issues (the failed quarter) and To do (the quarter without a result).
        var docs = ws.LoadTops().SelectMany(t => ws.ReadInventory(t.Index)).Where(e => e.Kind == EntryKind.Document).ToList();
        long Quarter(int r) => docs.Count(e => e.Id % 4 == r);
        // The Documents column is one above the Document entries because of the added Unknown
        // entry; Quarter(2) are the issues and Quarter(0) the documents to do.
        Assert.Matches($@"Total\s+{ws.LoadTops().Sum(t => t.Folders):N0}\s+{docs.Count + 1:N0}\s+{Quarter(1):N0}\s+{Quarter(2):N0}\s+{Quarter(0):N0}\s", output);
        Assert.Contains("License: Valid, Test (T-1)", output);
        Assert.Matches(@"scanner\s+\w+\s+error_rules\.json", output);
        Assert.Matches(@"\n\s+access-denied\s+AccessDenied\s+built-in", output);
    }

    [Fact]
    public async Task RowsCountTheSameWithAndWithoutLookingUpEachDocument()
    {
        using var h = new Harness();
        var ws = await Settled(h);
        static string Show(List<StatusRow> rows) =>
            string.Join("\n", rows.Select(r => $"{r.Index} {r.Documents} {r.Exported} {r.Issues} {r.ToDo} {r.Bytes}"));
        // Counting with and without reading each inventory must give identical rows.
        var looked = StatusReport.Rows(ws, readInventory: true);
        Assert.Equal(Show(looked), Show(StatusReport.Rows(ws, readInventory: false)));
        Assert.True(looked.Sum(r => r.ToDo) > 0 && looked.Sum(r => r.Issues) > 0);
        // Bytes sum only over Exported results, 100 each; the bytes on Failed and Empty lines are
        // not counted.
        Assert.Equal(looked.Sum(r => r.Exported) * 100, looked.Sum(r => r.Bytes));
    }

    [Fact]
    public void CacheLoadsReplaysAndIsRefusedWhenItNoLongerMatches()
    {
        using var h = new Harness();
        var res = Path.Combine(h.Dir, "results.jsonl");
        var idx = Path.Combine(h.Dir, "results.idx");
        // Id 5 has two lines, and the later AccessDenied one replaces the Failed one.
        string[] lines = [
            """{"id":5,"top":1,"s":"Failed","err":"first try","n":1}""",
            """{"id":3,"top":2,"s":"Exported","ext":"pdf","b":42,"m":"2024-01-02T03:04:05Z"}""",
            """{"id":5,"top":1,"s":"AccessDenied","http":403,"rule":"denied","err":"no rights here"}""",
            """{"id":9,"top":1,"s":"Empty"}""",
        ];
        File.WriteAllLines(res, lines);
        // With no .idx yet, the index is rebuilt from the JSONL and the cache is written.
        Assert.Equal("rebuilt from results.jsonl", ResultIndex.Load(res, idx).LoadMode);
        Assert.True(File.Exists(idx));

        // Two lines are appended after the cache was written, one of them replacing id 9's Empty
        // result.
        File.AppendAllLines(res, ["""{"id":9,"top":1,"s":"Exported","ext":"tif","tiff":true,"b":7}""", """{"id":1,"top":3,"s":"NotFound","err":"gone"}"""]);
        var loaded = ResultIndex.Load(res, idx);
        Assert.Equal("loaded from results.idx + 2 newer line(s) replayed", loaded.LoadMode);
        SameAsRebuild(loaded);
        // Once saved, the cache covers every line and nothing is replayed.
        loaded.Save(idx);
        Assert.Equal("loaded from results.idx", SameAsRebuild(ResultIndex.Load(res, idx)).LoadMode);

        // Damaged (a flipped byte, a cut end), then results.jsonl replaced (same length) and truncated.
        var bytes = File.ReadAllBytes(idx);
        // A flipped first byte, and then a cut tail, must each be refused.
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(idx, bytes);
        Assert.Equal("rebuilt from results.jsonl", SameAsRebuild(ResultIndex.Load(res, idx)).LoadMode);
        File.WriteAllBytes(idx, File.ReadAllBytes(idx)[..^5]);
        Assert.Equal("rebuilt from results.jsonl", SameAsRebuild(ResultIndex.Load(res, idx)).LoadMode);
        // Reversed lines keep the file's length but not its content, and the cache must still be
        // refused.
        File.WriteAllLines(res, File.ReadAllLines(res).Reverse());
        Assert.Equal("rebuilt from results.jsonl", SameAsRebuild(ResultIndex.Load(res, idx)).LoadMode);
        // Truncating to two lines leaves the JSONL shorter than the part the cache covered.
        File.WriteAllLines(res, lines[..2]);
        Assert.Equal("rebuilt from results.jsonl", SameAsRebuild(ResultIndex.Load(res, idx)).LoadMode);

        // Compares an index with one rebuilt from scratch into a new .idx: count, totals, top 1
        // counts, and every field of ids 1, 3, 5 and 9.
        ResultIndex SameAsRebuild(ResultIndex x)
        {
            var fresh = ResultIndex.Load(res, Path.Combine(h.Dir, Guid.NewGuid() + ".idx"));
            Assert.Equal((fresh.Count, fresh.TotalCounts(), fresh.Counts(1)), (x.Count, x.TotalCounts(), x.Counts(1)));
            foreach (var id in new[] { 1, 3, 5, 9 })
                Assert.Equal(Show(fresh, id), Show(x, id));
            return x;
        }
        // An id with no result shows as none.
        static string Show(ResultIndex x, int id) => x.TryGetValue(id, out var r)
            ? $"{r.Status} {r.Part} {r.Top} {r.ModifiedTicks} {r.Bytes} {r.Ext} {r.Error} {r.Attempts} {r.TiffFallback} {r.Http} {r.Rule}"
            : "none";
    }
}
