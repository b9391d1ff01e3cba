/*
 * Drives the inventory, probe and reclassify commands through Harness.Run against the harness's
 * mock repository, then checks the workspace files they leave. The inventory test follows one
 * workspace through four runs. The first lists every top and ends Partial. A plain rerun lists
 * nothing. RetryFailed lists only the tops that had errors, and Refresh lists all of them. File
 * write times show which tops were listed again.
 */
using System.Text.Json;
using LfExport.Engine;
using LfExport.Sources;
using LfExport.Util;
using Xunit;

namespace LfExport.Tests;

public class InventoryTests
{
    [Fact]
    public async Task InventoryListsEveryTopAndRecordsTheRestrictedFolder()
    {
        using var h = new Harness();
        // The run is Partial because the restricted folders are recorded as access-denied errors
        // rather than stopping it.
        Assert.Equal(Exit.Partial, await h.Run("inventory"));
        var ws = h.Ws;
        var tops = ws.LoadTops();
        Assert.Equal(3, tops.Count);
        Assert.All(tops, t => Assert.True(File.Exists(ws.InventoryFile(t.Index))));
        // The mock restricts one folder in every even-numbered top.
        var errors = tops.SelectMany(t => ws.ReadFolderErrors(t.Index)).ToList();
        Assert.Equal(2, errors.Count);
        Assert.All(errors, e => Assert.Equal(ErrorKind.AccessDenied, e.Kind));
        // The document totals saved with the tops must equal the documents actually in the
        // inventory files.
        Assert.Equal(tops.Sum(t => t.Documents), tops.Sum(t => ws.ReadInventory(t.Index).Count(e => e.Kind == EntryKind.Document)));

        var before = File.GetLastWriteTimeUtc(ws.InventoryFile(1));
        // A plain rerun leaves the existing inventories untouched and ends Success, even though
        // the earlier errors remain recorded.
        Assert.Equal(Exit.Success, await h.Run("inventory"));
        Assert.Equal(before, File.GetLastWriteTimeUtc(ws.InventoryFile(1)));
        // Only the tops listed with errors (1 and 3) are listed again.
        DateTime[] Written() => tops.Select(t => File.GetLastWriteTimeUtc(ws.InventoryFile(t.Index))).ToArray();
        var listed = Written();
        Assert.Equal(Exit.Partial, await h.Run("inventory", new CommandOptions { RetryFailed = true }));
        // Each new write time is compared with the one before, so the expected false means top 2
        // was not rewritten.
        Assert.Equal([true, false, true], Written().Zip(listed, (now, then) => now > then));

        // Refresh lists the error-free top 2 again as well, and it still ends Partial because the
        // restricted folders fail again.
        Assert.Equal(Exit.Partial, await h.Run("inventory", new CommandOptions { Refresh = true }));
        Assert.True(File.GetLastWriteTimeUtc(ws.InventoryFile(2)) > listed[1]);
    }

    [Fact]
    public async Task ProbeWritesTheSampleExport()
    {
        // The mock's first document has 150 pages: only the background export takes it.
        using var h = new Harness("\"AsyncPageThreshold\": 100");
        Assert.Equal(Exit.Success, await h.Run("probe"));
        var probe = Path.Combine(h.Ws.Root, "probe");
        Assert.True(File.Exists(Path.Combine(probe, "start_entry.json")));
        var sample = JsonSerializer.Deserialize<LfEntry>(File.ReadAllText(Path.Combine(probe, "sample_entry.json")), JsonOpts.Config)!;
        // Exactly one file named after the sample's id exists, whatever its extension, and the
        // next line checks that it is not empty.
        var exported = Directory.GetFiles(probe, sample.Id + ".*");
        Assert.Single(exported);
        Assert.True(new FileInfo(exported[0]).Length > 0);
    }

    [Fact]
    public async Task ReclassifyAppliesARuleAddedBesideConfig()
    {
        using var h = new Harness();
        var ws = h.Ws;
        // Before any export there is nothing to reclassify.
        Assert.Equal(Exit.Success, await h.Run("reclassify"));
        // The results are written straight into the file, so reclassify has an unclassified
        // failure with error text to work on.
        File.WriteAllLines(ws.ResultsPath, [
            """{"id":10,"top":1,"s":"Unclassified","err":"export 10: the scanner ate the page"}""",
            """{"id":11,"top":1,"s":"Exported","b":5}""",
        ]);
        // The expected rule is "scanner", which shows the first rule does not claim the line even
        // though its phrase, a single space, occurs in the error text.
        File.WriteAllText(Path.Combine(h.Dir, "error_rules.json"), """
            { "Rules": [ { "Name": "blank", "Status": [ 599 ], "Phrases": [ " " ] },
                         { "Name": "scanner", "Phrases": [ "scanner ate" ], "Kind": "Content", "ResolvedBy": "Laserfiche administrator" } ] }
            """);
        var before = File.ReadAllText(ws.ResultsPath);
        // A dry run must leave results.jsonl unchanged byte for byte.
        Assert.Equal(Exit.Success, await h.Run("reclassify", new CommandOptions { DryRun = true }));
        Assert.Equal(before, File.ReadAllText(ws.ResultsPath));

        Assert.Equal(Exit.Success, await h.Run("reclassify"));
        // Id 11 was the last line written, so id 10 being last shows its reclassified result ends
        // up at the end of the file.
        var last = Workspace.ReadJsonl<ExportResult>(ws.ResultsPath).Last();
        Assert.Equal((10, ResultStatus.ContentError, "scanner", true), (last.Id, last.Status, last.Rule, last.Reclassified));
    }
}
