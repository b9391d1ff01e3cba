using System.Security.Cryptography;
using System.Text.Json;
using LfExport.Engine;
using LfExport.Licensing;
using LfExport.Sources;
using Xunit;

namespace LfExport.Tests;

public class ExportTests
{
    // Seed 1 with these rates gives every outcome: refusals, 503s that never heal, checked-out and form
    // entries, unreadable pages, corrupt PDFs, 150-page documents, an empty document and shortcuts.
    private const string Faults = "\"Seed\": 1, \"FailureRate\": 0.2, \"DeniedRate\": 0.05, \"ContentRate\": 0.3, \"OddRate\": 0.05";

    private static List<ExportResult> Results(Workspace ws) => Workspace.ReadJsonl<ExportResult>(ws.ResultsPath).ToList();

    private static Dictionary<int, LfEntry> Entries(Workspace ws) =>
        ws.LoadTops().SelectMany(t => ws.ReadInventory(t.Index)).Where(e => e.Kind != EntryKind.Folder).ToDictionary(e => e.Id);

    [Fact]
    public async Task ExportRecordsEveryDocumentWithItsOutcome()
    {
        using var h = new Harness(mock: Faults);
        await h.Run("inventory");
        Assert.Equal(Exit.Partial, await h.Run("export"));
        var ws = h.Ws;
        var entries = Entries(ws);
        var results = Results(ws);
        Assert.Equal(entries.Keys.Order(), results.Select(r => r.Id).Order());
        foreach (var r in results.Where(r => r.Status == ResultStatus.Exported))
        {
            var file = Directory.GetFiles(ws.FilesDir, $"{r.Id}.{r.Ext}", SearchOption.AllDirectories).Single();
            var bytes = File.ReadAllBytes(file);
            Assert.Equal((r.Bytes, r.Sha256), (bytes.LongLength, Convert.ToHexStringLower(SHA256.HashData(bytes))));
            var meta = JsonDocument.Parse(File.ReadAllText(Path.ChangeExtension(file, "metadata.json"))).RootElement;
            Assert.True(meta.GetProperty("fields").TryGetProperty("Document Type", out _));
            Assert.Equal("Records", meta.GetProperty("tags")[0].GetString());
        }
        Assert.Empty(Directory.GetFiles(ws.FilesDir, "*.part", SearchOption.AllDirectories));
        Assert.All(results.Where(r => entries[r.Id].Kind == EntryKind.Shortcut), r => Assert.Equal(ResultStatus.Skipped, r.Status));
        Assert.Contains(results, r => r.Status == ResultStatus.Empty);
        Assert.Contains(results, r => r is { Status: ResultStatus.AccessDenied, Rule: "access-denied", HttpStatus: 403 });
        Assert.Contains(results, r => r is { Status: ResultStatus.Failed, Rule: "server-busy", HttpStatus: 503 });
        Assert.Contains(results, r => r is { Status: ResultStatus.Failed, Rule: "checked-out" });
        Assert.Contains(results, r => r is { Status: ResultStatus.ContentError, Rule: "unreadable-page" });
        // Corrupt image data breaks only the PDF: the page export comes out as TIFF.
        Assert.Contains(results, r => r is { Status: ResultStatus.Exported, TiffFallback: true, Ext: "tif" });
        // 150 pages time out in the mock yet are under AsyncPageThreshold: the background export takes them.
        Assert.Contains(results, r => r is { Status: ResultStatus.Exported, Async: true } && entries[r.Id].PageCount == 150);
    }

    [Fact]
    public async Task ExportAgainTouchesOnlyWhatIsAsked()
    {
        using var h = new Harness(mock: Faults);
        Assert.Equal(Exit.NoWork, await h.Run("export"));
        await h.Run("inventory");
        var ws = h.Ws;
        await h.Run("export", new CommandOptions { OnlyTops = [2] });
        Assert.Equal(Entries(ws).Values.Count(e => e.Top == 2), Results(ws).Count(r => r.Top == 2));
        Assert.All(Results(ws), r => Assert.Equal(2, r.Top));

        Assert.Equal(Exit.Partial, await h.Run("export"));
        var first = Results(ws);
        Assert.Equal(first.Count, first.DistinctBy(r => r.Id).Count());
        Assert.Equal(Exit.Partial, await h.Run("export"));
        Assert.Equal(first.Count, Results(ws).Count);

        // The mock's 503s that never heal keep failing, so failures remain.
        Assert.Equal(Exit.Partial, await h.Run("export", new CommandOptions { RetryFailed = true }));
        var failed = first.Where(r => Reclassifier.IsFailure(r.Status)).Select(r => r.Id).Order();
        Assert.Equal(failed, Results(ws).Skip(first.Count).Select(r => r.Id).Order());
    }

    [Fact]
    public async Task CancelledExportResumesWithoutExportingTwice()
    {
        using var h = new Harness(mock: "\"ExportDelayMs\": 40");
        await h.Run("inventory");
        var ws = h.Ws;
        using (var cts = new CancellationTokenSource(400))
            Assert.Equal(Exit.Cancelled, await h.Run("export", ct: cts.Token));
        Assert.InRange(Results(ws).Count, 1, Entries(ws).Count - 1);

        // A kill leaves a partial named in the in-flight journal: the next start removes it.
        var stale = Path.Combine(ws.FilesDir, "001", "000", "99999.pdf.part");
        Directory.CreateDirectory(Path.GetDirectoryName(stale)!);
        File.WriteAllText(stale, "x");
        File.AppendAllText(ws.InflightPath, Path.GetRelativePath(ws.Root, stale) + "\n");
        // The kill also cut off the last result line, and left no results.idx to load instead.
        var cut = Entries(ws).Keys.First(id => Results(ws).All(r => r.Id != id));
        File.AppendAllText(ws.ResultsPath, $"{{\"id\":{cut},\"top\":1,\"s\":\"Exp");
        File.Delete(ws.ResultIndexPath);
        await h.Run("export");
        Assert.False(File.Exists(stale));
        // The journal a previous run left is emptied: at the start, and again at the clean end.
        Assert.Equal(0, new FileInfo(ws.InflightPath).Length);
        Assert.Equal(Entries(ws).Keys.Order(), Results(ws).Select(r => r.Id).Order());
    }

    [Fact]
    public async Task RunUntilPausesAtTheEndOfTheWindowAndTheNextRunContinues()
    {
        using var h = new Harness(mock: "\"ExportDelayMs\": 40");
        await h.Run("inventory");
        var ws = h.Ws;
        Assert.Equal(Exit.Paused, await h.Run("run", new CommandOptions { StopAt = DateTime.Now.AddMilliseconds(400) }));
        Assert.InRange(Results(ws).Count, 1, Entries(ws).Count - 1);
        await h.Run("run");
        Assert.Equal(Entries(ws).Keys.Order(), Results(ws).Select(r => r.Id).Order());
    }

    [Fact]
    public async Task ExportRefusesToStartPastTheLicenseOrWithoutSpace()
    {
        using var h = new Harness();
        // Valid at the start check, but its grace period has ended: only the running check catches it.
        var lapsed = new LicenseState { Status = LicenseStatus.Valid, Path = "", Payload = Harness.License(-5).Payload };
        await h.Run("inventory", lic: lapsed);
        Assert.Equal(Exit.LicenseError, await h.Run("export", lic: lapsed));
        Assert.False(File.Exists(h.Ws.ResultsPath));
        File.WriteAllText(h.ConfigPath, File.ReadAllText(h.ConfigPath).Replace("\"MinFreeSpaceGB\": 0", "\"MinFreeSpaceGB\": 1000000000"));
        Assert.Equal(Exit.NoWork, await h.Run("export"));
        Assert.False(File.Exists(h.Ws.ResultsPath));
    }

    [Fact]
    public async Task DeltaExportsChangedAndNewDocumentsAndRecordsDeletions()
    {
        using var h = new Harness(mock: "\"Seed\": 3, \"Generation\": 1");
        await h.Run("inventory");
        await h.Run("export");
        var ws = h.Ws;
        var first = Results(ws).ToDictionary(r => r.Id);
        File.WriteAllText(h.ConfigPath, File.ReadAllText(h.ConfigPath).Replace("\"Generation\": 1", "\"Generation\": 2"));
        // Its exit code also carries the automatic reconcile, which is not this job's.
        await h.Run("delta");
        var again = Results(ws).Skip(first.Count).ToList();
        Assert.Contains(again, r => !first.ContainsKey(r.Id));
        Assert.Contains(again, r => first.ContainsKey(r.Id));
        Assert.All(again, r => Assert.True(!first.TryGetValue(r.Id, out var f) || f.Modified != r.Modified));
        var deleted = Workspace.ReadJsonl<DeletedRecord>(ws.DeletedPath).Select(d => d.Id.ToString()).Order().ToList();
        Assert.NotEmpty(deleted);
        Assert.Equal(deleted, ReconcileTests.Csv(Path.Combine(ReconcileTests.Latest(ws), "deleted_in_laserfiche.csv")).Select(r => r[0]).Order());
    }
}
