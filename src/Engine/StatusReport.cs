using LfExport.Licensing;
using LfExport.Sources;

namespace LfExport.Engine;

/// <summary>One top folder's line in status and the dashboard's overview.</summary>
public sealed class StatusRow
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public TopStatus Inventory { get; set; }
    public int Folders { get; set; }
    public long Documents { get; set; }
    public long Exported { get; set; }
    public long Issues { get; set; }
    public long ToDo { get; set; }
    public long Bytes { get; set; }
}

/// <summary>Progress by top folder: the status command and the dashboard's overview.</summary>
public static class StatusReport
{
    /// <summary>One row per top folder. With <paramref name="readInventory"/> every inventoried document is looked up
    /// in the result index; without it (the dashboard's poll) the counts in tops.json and the index are used.</summary>
    public static List<StatusRow> Rows(Workspace ws, bool readInventory)
    {
        var tops = ws.LoadTops();
        var rows = new List<StatusRow>();
        if (tops.Count == 0) return rows;
        var index = ResultIndex.Load(ws.ResultsPath, ws.ResultIndexPath);
        foreach (var t in tops)
        {
            var row = new StatusRow { Index = t.Index, Name = t.Name, Inventory = t.Status, Folders = t.Folders };
            if (!readInventory)
            {
                var c = index.Counts(t.Index);
                row.Documents = t.Documents;
                row.Exported = c.Exported;
                row.Issues = c.Issues;
                row.Bytes = c.Bytes;
                // Every entry but a folder gets a result (shortcuts and other entries Skipped), so each is to do until then.
                row.ToDo = Math.Max(0, t.Documents + t.Shortcuts - c.WithResult);
            }
            else
                foreach (var e in ws.ReadInventory(t.Index))
                {
                    if (e.Kind == EntryKind.Folder) continue;
                    if (e.Kind != EntryKind.Shortcut) row.Documents++;
                    if (!index.TryGetValue(e.Id, out var r)) row.ToDo++;
                    else if (r.Status == ResultStatus.Exported) { row.Exported++; row.Bytes += r.Bytes; }
                    else if (Reclassifier.IsFailure(r.Status)) row.Issues++;
                    else if (r.Status is not (ResultStatus.Empty or ResultStatus.Skipped)) row.ToDo++;
                }
            rows.Add(row);
        }
        return rows;
    }

    public static int Run(Workspace ws, LicenseState license)
    {
        var rows = Rows(ws, readInventory: true);
        Console.WriteLine("Output folder: " + ws.Root);
        if (rows.Count == 0)
            Console.WriteLine("No inventory yet: run 'lfexport inventory' (or 'lfexport run') first.");
        else
        {
            const string F = "{0,4} {1,-30} {2,-14} {3,9} {4,11} {5,11} {6,9} {7,11} {8,10}";
            Console.WriteLine(string.Format(F, "#", "Top folder", "Inventory", "Folders", "Documents", "Exported", "Issues", "To do", "GB"));
            foreach (var r in rows)
                Console.WriteLine(string.Format(F, r.Index.ToString("D3"), r.Name.Length > 30 ? r.Name[..29] + "~" : r.Name,
                    r.Inventory, r.Folders.ToString("N0"), r.Documents.ToString("N0"), r.Exported.ToString("N0"),
                    r.Issues.ToString("N0"), r.ToDo.ToString("N0"), Gb(r.Bytes)));
            Console.WriteLine(string.Format(F, "", "Total", "", rows.Sum(r => r.Folders).ToString("N0"),
                rows.Sum(r => r.Documents).ToString("N0"), rows.Sum(r => r.Exported).ToString("N0"),
                rows.Sum(r => r.Issues).ToString("N0"), rows.Sum(r => r.ToDo).ToString("N0"), Gb(rows.Sum(r => r.Bytes))));
        }

        Console.WriteLine();
        var p = license.Payload;
        Console.WriteLine($"License: {license.Status}" + (p is null ? "" : $", {p.Licensee} ({p.LicenseId}), expires {p.ExpiresUtc:yyyy-MM-dd}"));
        if (!string.IsNullOrEmpty(license.Message)) Console.WriteLine("  " + license.Message);

        Console.WriteLine();
        var rules = ErrorRules.Current.Rules;
        Console.WriteLine($"Error rules in force: {rules.Count}");
        foreach (var rule in rules)
            Console.WriteLine($"  {rule.Name,-28} {rule.Kind,-14} {rule.Source}");
        return Exit.Success;
    }

    // Bytes are divided by 2^30, as in the run summary.
    private static string Gb(long bytes) => (bytes / (double)(1 << 30)).ToString("N2");
}
