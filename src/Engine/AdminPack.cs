/*
 * Collects failed documents into groups keyed by owner and rule, then writes them, together with a
 * rights request, as one self-contained HTML hand-off file. Add is called once per failed
 * document. It drops access-denied failures, which the rights request covers, and failures the
 * tool resolves itself. It counts unclassified failures and looks up the rule by name to find the
 * owner, outcome kind and resolution text. Write goes through Ordered twice, once for the contents
 * table and once for the sections, so item numbers in both places match.
 */
using System.Net;
using System.Text;

namespace LfExport.Engine;

/// <summary>
/// One accumulator for the whole hand-off: failures are gathered by owner and rule, then the
/// rights request and every per-owner section are written in one HTML file.
/// Every entry is counted even though only the first rows are listed, so the summary is
/// always exactly what the client must fix.
/// </summary>
public sealed class AdminPack
{
    /// <summary>
    /// Caps the sample rows kept per group, not the count. With 450 failures under one rule, Count
    /// reaches 450, Rows holds 300, and Write adds a "Showing the first 300 of 450" note.
    /// </summary>
    private const int MaxRows = 300;   // per-owner list cap; not_exported.csv has the rest

    /// <summary>Per repairable/content error: total documents, and one sample block per owner+rule.</summary>
    private sealed class Group
    {
        /// <summary>
        /// Total documents seen for this owner and rule, including those past MaxRows.
        /// </summary>
        public long Count;
        public string Owner = "";
        public string Rule = "";
        public string Kind = "";
        public string Resolution = "";
        /// <summary>
        /// Each row is four strings in the fixed order entry id, path, volume, server error; Write
        /// reads them by index 0 to 3.
        /// </summary>
        public readonly List<string[]> Rows = [];
    }

    // Groups keyed by owner+rule; Ordered() decides the order in the report.
    private readonly Dictionary<string, Group> _groups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Feeds Any only; Write takes the unclassified total as a parameter instead of reading this
    /// field.
    /// </summary>
    private long _unclassified;

    /// <summary>True once anything an administrator or Pi must fix was seen.</summary>
    public bool Any => _groups.Count > 0 || _unclassified > 0;

    /// <summary>
    /// Records a failure under the owner of its rule, or counts it as unclassified. AccessDenied is
    /// left out: it is in the rights request. Failures the tool itself resolves are skipped.
    /// </summary>
    public void Add(ResultStatus status, string ruleName, int id, string path, string volume, string error)
    {
        // Returns before anything is counted, so access-denied failures never make Any true on
        // their own.
        if (status is ResultStatus.AccessDenied)
        {
            return;
        }
        if (status is ResultStatus.Unclassified)
        {
            _unclassified++;
            return;
        }
        // A rule found by name decides the owner even for a ContentError; the built-in content
        // fallback applies only when the name matches no rule.
        var rule = ErrorRules.Current.ByName(ruleName);
        string owner;
        string ruleLabel;
        string kind;
        string resolution;
        if (rule is not null)
        {
            owner = rule.ResolvedBy;
            ruleLabel = rule.Name;
            kind = rule.Kind.ToString();
            resolution = rule.Resolution;
        }
        else if (status is ResultStatus.ContentError)
        {
            owner = "Laserfiche administrator";
            ruleLabel = "content-problem";
            kind = "Content";
            resolution = "The document's own data is missing or unreadable on the Laserfiche volume. " +
                         "Verify the volume, repair or restore the files, then the operator retries.";
        }
        else
        {
            // Any other status whose rule name is unknown is dropped without being counted.
            return;
        }
        // Case-insensitive, so a rule whose ResolvedBy is "The Tool" is skipped as well.
        if (owner.Equals("the tool", StringComparison.OrdinalIgnoreCase))
        {
            return;     // nothing a person does about it
        }

        // The dictionary ignores case, so "Admin|x" and "admin|X" share one group that keeps the
        // Owner, Kind and Resolution of the first failure seen.
        var key = owner + "|" + ruleLabel;
        if (!_groups.TryGetValue(key, out var group))
        {
            group = new Group { Owner = owner, Rule = ruleLabel, Kind = kind, Resolution = resolution };
            _groups[key] = group;
        }
        group.Count++;
        if (group.Rows.Count < MaxRows)
        {
            // Null volume and error become empty strings, so Write can test r[2].Length and encode
            // cells without null checks.
            group.Rows.Add([id.ToString(), path, volume ?? "", error ?? ""]);
        }
    }

    /// <summary>
    /// Writes the hand-off pack to <paramref name="path"/>: the rights request first, then one
    /// section per owner in administrator→client→Pi order, each naming what to do and listing the
    /// documents.
    /// </summary>
    public void Write(string path, RightsRequest rights, string account, string repository,
        DateTime when, long unclassifiedTotal)
    {
        // Starts at 64K characters to avoid repeated growth while large tables are appended.
        var sb = new StringBuilder(64 * 1024);
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">")
          .Append("<title>Export hand-off pack ").Append(H(when.ToString("yyyy-MM-dd"))).Append("</title>")
          .Append("<style>").Append("""

            body{font:11pt/1.4 Segoe UI,Arial,sans-serif;color:#222;margin:24px;max-width:1400px}
            h1{font-size:18pt;margin:0 0 4px}h2{font-size:13pt;margin:22px 0 6px;border-bottom:1px solid #999;padding-bottom:2px}
            p{margin:4px 0}.meta{color:#555}.note{color:#555;font-size:9.5pt}.foot{color:#777;font-size:9pt;margin-top:24px}
            .verdict{padding:8px 12px;border-radius:4px;margin:10px 0;font-weight:600}.verdict.ok{background:#e6f4e6;border:1px solid #6a6}.verdict.todo{background:#fff3e0;border:1px solid #d90}
            code{font-family:Consolas,monospace;background:#f2f2f2;padding:0 3px}
            table{border-collapse:collapse}table.kv th{text-align:left;font-weight:normal;padding:2px 14px 2px 0;white-space:nowrap}table.kv td{padding:2px 0}
            .hint{color:#666;font-size:9.5pt;margin-left:10px}
            table.grid{width:100%;font-size:9.5pt}table.grid th,table.grid td{border:1px solid #bbb;padding:3px 6px;text-align:right;white-space:nowrap}
            table.grid th{background:#eee}table.grid .l{text-align:left}table.grid tr.todo td{background:#fff8ec}table.grid tr.total td{font-weight:600;background:#f4f4f4}
            table.list td{white-space:normal;word-break:break-all}
            @media print{body{margin:0;font-size:9.5pt}h2{page-break-after:avoid}table{page-break-inside:auto}tr{page-break-inside:avoid}thead{display:table-header-group}.verdict{border-width:2px}}

            """).Append("</style></head><body>");

        sb.Append("<h1>Laserfiche export: hand-off pack</h1>");
        sb.Append("<p class=\"meta\">Generated ").Append(H(when.ToString("dddd, d MMMM yyyy HH:mm")))
          .Append(" &middot; Repository ").Append(H(repository))
          .Append(" &middot; Export account <b>").Append(H(account)).Append("</b></p>");
        sb.Append("<p>Everything in this file needs a person. The export tool has already retried what it " +
                  "could. Each part names who resolves it and what to do; the operator forwards the part to " +
                  "that person, then clicks <b>Retry failed</b> once it is done. Nothing already exported is " +
                  "touched by a retry.</p>");

        // Contents
        sb.Append("<h2>Contents</h2><table class=\"kv\">");
        // When rights are requested, they take item 1 in both the contents and the sections.
        if (rights.Any)
        {
            Kv(sb, "1. Laserfiche administrator: rights to grant",
                $"{rights.DeniedFolders:N0} folder(s) that could not be listed, {rights.DeniedDocuments:N0} document(s) refused");
        }
        // Example: a rights request plus three groups numbers the groups 2 to 4, and the
        // unclassified line becomes 5.
        var n = rights.Any ? 2 : 1;
        foreach (var g in Ordered())
        {
            Kv(sb, $"{n}. {g.Owner}: {g.Rule}", $"{g.Count:N0} document(s)");
            n++;
        }
        // Gated on the caller's unclassifiedTotal, the same test the unclassified section uses
        // further down.
        if (unclassifiedTotal > 0)
        {
            Kv(sb, $"{n}. LorroTro: unclassified errors", $"{unclassifiedTotal:N0} document(s), see distinct_errors.csv");
        }
        sb.Append("</table>");

        // Numbering restarts so the section headings repeat the contents numbers; both passes use
        // the same rights condition, the same Ordered sequence and the same unclassified test.
        n = 1;
        if (rights.Any)
        {
            sb.Append("<hr><h1>").Append(n++).Append(". Laserfiche administrator: rights to grant</h1>");
            rights.RenderSections(sb, account);
        }

        foreach (var g in Ordered())
        {
            sb.Append("<hr><h1>").Append(n++).Append(". ").Append(H(g.Owner)).Append(": ")
              .Append(H(g.Rule.Replace('-', ' '))).Append("</h1>");
            sb.Append("<p><b>What to do:</b> ").Append(H(g.Resolution)).Append("</p>");
            sb.Append("<p class=\"note\">").Append(g.Count.ToString("N0"))
              .Append(" document(s). Outcome kind: ").Append(H(g.Kind)).Append(".</p>");
            // The volume column appears only when at least one sampled row has a volume; the
            // header and every row test the same flag, so columns stay aligned.
            var volumes = g.Rows.Any(r => r[2].Length > 0);
            sb.Append("<table class=\"grid list\"><thead><tr>");
            sb.Append("<th class=\"l\" style=\"width:90px\">Entry ID</th><th class=\"l\">Laserfiche path</th>");
            if (volumes)
            {
                sb.Append("<th class=\"l\" style=\"width:120px\">Volume</th>");
            }
            sb.Append("<th class=\"l\" style=\"width:34%\">Server error</th></tr></thead><tbody>");
            foreach (var row in g.Rows)
            {
                sb.Append("<tr>"); Td(sb, row[0]); Td(sb, row[1]);
                if (volumes)
                {
                    Td(sb, row[2]);
                }
                Td(sb, row[3]); sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
            // True only when rows were capped by MaxRows, pointing the reader to the CSV for the
            // rest.
            if (g.Count > g.Rows.Count)
            {
                sb.Append("<p class=\"note\">Showing the first ").Append(g.Rows.Count.ToString("N0"))
                  .Append(" of ").Append(g.Count.ToString("N0"))
                  .Append("; the full list is in not_exported.csv.</p>");
            }
        }

        if (unclassifiedTotal > 0)
        {
            // n is not incremented because this is always the last numbered section.
            sb.Append("<hr><h1>").Append(n).Append(". LorroTro: unclassified errors</h1>");
            sb.Append("<p>").Append(unclassifiedTotal.ToString("N0"))
              .Append(" document(s) failed with a server message the tool has no rule for. Send " +
                      "<code>distinct_errors.csv</code> from this report folder to LorroTro: it lists each " +
                      "distinct message once with an example. A rule is then added to <code>error_rules.json</code>, " +
                      "the operator clicks <b>Reclassify</b> and then <b>Reconcile</b>, and the documents move to " +
                      "the right owner above.</p>");
        }

        sb.Append("<p class=\"foot\">LF Export Utility &middot; LorroTro, LLC &middot; ")
          .Append("report.html in the same folder has the totals; not_exported.csv has every document with its reason.</p>").Append("</body></html>");
        // UTF8Encoding(false) writes no byte-order mark; the meta charset tag declares UTF-8
        // instead.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>Administrator first, then the client's own owners (by name, then count), LorroTro last.</summary>
    private IEnumerable<Group> Ordered() =>
        _groups.Values
            .OrderBy(g => g.Owner.Contains("administrator", StringComparison.OrdinalIgnoreCase) ? 0
                       : g.Owner.StartsWith("LorroTro", StringComparison.OrdinalIgnoreCase) ? 2 : 1)
            .ThenBy(g => g.Owner, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(g => g.Count);

    private static void Kv(StringBuilder sb, string key, string value)
    {
        // Both key and value are encoded because keys include owner and rule names taken from rule
        // data.
        sb.Append("<tr><th>").Append(H(key)).Append("</th><td>").Append(H(value)).Append("</td></tr>");
    }
    private static void Td(StringBuilder sb, string s)
    {
        // A null cell is written as an empty cell.
        sb.Append("<td class=\"l\">").Append(H(s ?? "")).Append("</td>");
    }
    /// <summary>
    /// Every piece of text taken from rules, paths, server errors or the account goes through here,
    /// so any markup inside it shows as literal text.
    /// </summary>
    private static string H(string s) => WebUtility.HtmlEncode(s);
}
