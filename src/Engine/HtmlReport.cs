/*
 * Builds the reconciliation report as one self-contained HTML page and writes it to disk. Callers
 * first set the public count and flag fields and feed listed entries through the Add methods;
 * Write then reads all of that state once, in a fixed section order. Each Add method bumps a
 * running total on every call but keeps only the first MaxRows rows, so a table can say how many
 * rows it omits. Cell text is HTML-encoded only at write time, by the Kv, Td and ListTable
 * helpers, and numbers are formatted with thousands separators there.
 */
using System.Net;
using System.Text;

namespace LfExport.Engine;

/// <summary>The reconciliation report as one self-contained HTML file.</summary>
public sealed class HtmlReport
{
    /// <summary>Maximum data rows per table. The AccessDenied table can run to hundreds of
    /// thousands of rows and an unbounded table crashes or stalls a browser. Every table names
    /// the full CSV; the HTML carries the head of the list.</summary>
    public const int MaxRows = 300;

    /// <summary>Inline stylesheet.</summary>
    internal const string Css = """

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

        """;

    /// <summary>
    /// Set once, when the object is built. Write uses it in both the page title and the generated
    /// line, so both show the same time.
    /// </summary>
    public DateTime When = DateTime.Now;
    /// <summary>
    /// Shown as plain text in the header line and HTML-encoded there; Write does not read or check
    /// the folder.
    /// </summary>
    public string OutputRoot = "";
    /// <summary>True when files were verified on disk; false for the quick index check.</summary>
    public bool FilesVerified;
    /// <summary>
    /// Picks the wording of the scope line, the Missing on disk hint and the import map entry. It
    /// is read only where FilesVerified or ImportMapWritten is false.
    /// </summary>
    public bool Automatic;
    /// <summary>True when the import map was written this run; false when the reconcile ran
    /// without it (a quick check, --no-import-map, or the automatic reconcile).</summary>
    public bool ImportMapWritten;
    /// <summary>Rows per file in long_paths.csv / folder_aliases.csv; more rows are written as _part02.</summary>
    public int CsvRowsPerFile;
    /// <summary>
    /// One row each in the By top-level folder table. Its count is the Top-level folders figure in
    /// Totals.
    /// </summary>
    public readonly List<FolderRow> Folders = [];
    /// <summary>
    /// These totals fill both the Totals table and the TOTAL row. The TOTAL row shows these fields
    /// as they are and does not add up the rows in Folders.
    /// </summary>
    public long Documents, Exported, NoContent, AccessDenied, NotFound, Failed, MissingOnDisk;
    public long NotProcessed, Shortcuts, FoldersNotListable, LongPaths, Deleted, Bytes;
    /// <summary>Top-level folders that were never listed: every count under them is from a run that has not reached them yet.</summary>
    public int NotListed;
    /// <summary>Folders no longer requested: no longer in the Laserfiche path list, or removed in Administration. Separate from not-listed, because they are counted in no folder's to-do.</summary>
    public int Excluded;
    /// <summary>
    /// Shown only in the text of the What to do section, next to the rule file name.
    /// </summary>
    public int RuleCount;
    /// <summary>
    /// Set by the caller and shown as a count. It is separate from _aliasTotal, which counts
    /// AddAlias calls and decides which text the short names section shows.
    /// </summary>
    public long FolderAliases;
    /// <summary>Target paths still longer than the limit after folder shortening; they are marked
    /// in the Over limit column of the import map.</summary>
    public long OverLimit;
    /// <summary>
    /// TiffFallbacks appears only in Totals. ContentProblems and Unclassified also count toward
    /// AllComplete.
    /// </summary>
    public long ContentProblems, TiffFallbacks, Unclassified;
    /// <summary>The user's rule file this run classified against, or null for the built-in rules.</summary>
    public string? RulesOverrideFile;
    /// <summary>A hand-off pack was written; the report links to it.</summary>
    public bool HasAdminPack;
    /// <summary>Shortcut rows whose target is itself not exported: the copy is named from a file that does not exist, so there is nothing to copy.</summary>
    public long ShortcutTargetsMissing;
    /// <summary>Entries in the inventory that are neither document, shortcut nor folder.
    /// Nothing is exported for them.</summary>
    public long OtherEntries;
    /// <summary>Maximum length of a target path, in characters.</summary>
    public int PathLimit;
    /// <summary>Length of the configured target site URL; zero when none is set.</summary>
    public int BaseUrlLength;
    /// <summary>
    /// Count every Add call, including rows dropped past MaxRows. ListTable compares them with the
    /// kept rows to print "Showing the first 300 of N".
    /// </summary>
    private long _deniedTotal, _notExportedTotal, _contentTotal, _aliasTotal;

    /// <summary>One top-level Laserfiche folder and who resolves each of its outcomes. Failed and
    /// to-do are separate columns: a failure is a person's work now, untried documents are a
    /// script's work next, and a TOTAL that mixes them asks for the impossible.</summary>
    public sealed record FolderRow(int Index, string Name, string Inventory, long Folders, long Documents, long Exported,
        long NoContent, long AccessDenied, long NotFound, long ContentProblems, long Unclassified, long Failed, long MissingOnDisk, long NotProcessed, long Shortcuts, long FoldersNotListable, long Bytes, bool Complete);

    /// <summary>
    /// Each list holds rows of already-formatted cell strings, in insertion order. Columns must
    /// line up with the headers Write passes to ListTable for that section.
    /// </summary>
    private readonly List<string[]> _messages = [];
    private readonly List<string[]> _resolutions = [];
    private readonly List<string[]> _content = [];
    private readonly List<string[]> _aliases = [];
    private readonly List<string[]> _denied = [];
    private readonly List<string[]> _notExported = [];
    /// <summary>
    /// Per-status tally for the Not exported summary. Ordinal comparison sorts keys by code point,
    /// so uppercase statuses come before lowercase ones.
    /// </summary>
    private readonly SortedDictionary<string, long> _reasons = new(StringComparer.Ordinal);

    /// <summary>
    /// Rows beyond MaxRows are dropped without a counter. Write passes the kept count as the total,
    /// so this table never shows a truncation note.
    /// </summary>
    public void AddDistinctMessage(string status, long count, string pattern, int exampleId, string examplePath)
    {
        // The count is formatted here, so the row stays a plain string and Td does not format it
        // again.
        if (_messages.Count < MaxRows)
            _messages.Add([status, count.ToString("N0"), pattern, exampleId.ToString(), examplePath]);
    }

    /// <summary>
    /// Capped like AddDistinctMessage, with no running total, so the What to do table also shows no
    /// truncation note.
    /// </summary>
    public void AddResolution(string rule, long count, string kind, string resolvedBy, string resolution)
    {
        if (_resolutions.Count < MaxRows)
            _resolutions.Add([rule, count.ToString("N0"), kind, resolvedBy, resolution]);
    }

    /// <summary>
    /// Null volume or error becomes an empty cell.
    /// </summary>
    public void AddContentProblem(int id, string path, string? volume, string? error)
    {
        // Incremented before the cap check, so the total stays correct past MaxRows. Write shows
        // "None." only when this is zero.
        _contentTotal++;
        if (_content.Count < MaxRows) _content.Add([id.ToString(), path, volume ?? "", error ?? ""]);
    }

    /// <summary>
    /// These rows fill the short names table only when ImportMapWritten is true.
    /// </summary>
    public void AddAlias(string alias, string name, string path, long documents)
    {
        _aliasTotal++;
        if (_aliases.Count < MaxRows) _aliases.Add([alias, name, path, documents.ToString("N0")]);
    }

    /// <summary>An entry refused for access: a document, or a folder whose contents are not in
    /// the inventory.</summary>
    public void AddDenied(object id, string type, string path, string? error)
    {
        // Counts every call even when the row is dropped; Write uses this total to choose between
        // "None." and the list.
        _deniedTotal++;
        // The id is an object, so a null from ToString becomes an empty cell.
        if (_denied.Count < MaxRows) _denied.Add([id.ToString() ?? "", type, path, error ?? ""]);
    }

    /// <summary>A document without an exported file, counted by its status.</summary>
    public void AddNotExported(string status, object id, int top, string path, string? reason)
    {
        // Counted before the cap, like the other totals.
        _notExportedTotal++;
        // A status seen for the first time starts from 0. For example, three calls with "Failed"
        // leave _reasons["Failed"] at 3, even once the row list is full.
        _reasons[status] = _reasons.GetValueOrDefault(status) + 1;
        // The top-level index is stored as text, so ListTable shows it as it is, without
        // separators.
        if (_notExported.Count < MaxRows) _notExported.Add([id.ToString() ?? "", top.ToString(), status, path, reason ?? ""]);
    }

    /// <summary>True when every inventoried entry is counted: nothing in the inventory is still to do.</summary>
    public bool AllComplete => NotProcessed == 0 && Failed == 0 && MissingOnDisk == 0 && AccessDenied == 0
        && NotFound == 0 && FoldersNotListable == 0 && ContentProblems == 0 && Unclassified == 0;

    /// <summary>
    /// Builds the whole page in memory, then writes it in one call. Call it only after every field
    /// and Add call is done, because nothing is read later.
    /// </summary>
    public void Write(string path)
    {
        // A 64 KB starting size only cuts down on buffer growth; a larger report still grows the
        // builder.
        var sb = new StringBuilder(64 * 1024);
        // The title carries only the date and minute; the full weekday form is in the generated
        // line below.
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>LF Export reconciliation ")
          .Append(H(When.ToString("yyyy-MM-dd HH:mm"))).Append("</title>");
        // The stylesheet is inlined, so the page opens as a single file with no separate assets.
        sb.Append("<style>").Append(Css).Append("</style></head><body>");
        sb.Append("<h1>Laserfiche export: reconciliation report</h1>");
        sb.Append("<p class=\"meta\">Generated ").Append(H(When.ToString("dddd, d MMMM yyyy HH:mm")))
          .Append(" &middot; Output folder ").Append(H(OutputRoot)).Append("</p>");
        // Four texts are possible. Automatic uses only FilesVerified. Otherwise FilesVerified
        // picks the opening words and ImportMapWritten picks the import map clause.
        string scope = Automatic
            ? "Automatic reconcile at the end of the run: " +
              (FilesVerified ? "files verified on disk" : "files not verified on disk") +
              ", import map not written. Run lfexport reconcile for the full check and the import map."
            : (FilesVerified ? "Files verified on disk" : "Quick reconcile (--quick): files not verified on disk") +
              "; import map " + (ImportMapWritten ? "written" : "not written (--no-import-map)") + ".";
        // The scope text can contain a file name from RulesOverrideFile only further down; here it
        // is fixed text, but it is still encoded.
        sb.Append("<p class=\"meta\">").Append(H(scope)).Append("</p>");

        // NotListed is checked on top of AllComplete. For example, all counts zero but NotListed =
        // 3 still gives the second, not-yet-complete verdict, because unlisted folders hold
        // documents not yet counted.
        string verdict = AllComplete && NotListed == 0
            ? "<p class=\"verdict ok\">Complete: every inventoried document has been exported or has no content.</p>"
            : NotListed > 0
            ? $"<p class=\"verdict todo\">Not yet complete: {NotListed:N0} top-level folder(s) have not been listed yet (run the inventory), and some documents may still need attention.</p>"
            : "<p class=\"verdict todo\">Not yet complete: some documents still need attention. See the sections below for what to do.</p>";
        sb.Append(verdict);
        // The link is relative, so admin_pack.html must sit in the same folder as the file written
        // by Write.
        if (HasAdminPack)
            sb.Append("<p class=\"verdict todo\"><a href=\"admin_pack.html\">" +
                "Open the hand-off pack</a>: one file with everything a person must resolve, grouped by who " +
                "does it (the Laserfiche administrator first). Forward it, then Retry failed.</p>");

        // Kv formats numeric values with thousands separators and adds a note only when one is
        // given. Most notes here are passed only when their count is above zero.
        sb.Append("<h2>Totals</h2><table class=\"kv\">");
        // The note appears if either count is non-zero and then shows both counts.
        Kv(sb, "Top-level folders", Folders.Count, NotListed > 0 || Excluded > 0 ? $"{NotListed:N0} not listed yet, {Excluded:N0} excluded or no longer in Laserfiche" : null);
        Kv(sb, "Other entries (not documents, not exported)", OtherEntries, OtherEntries > 0 ? "unrecognised entry types; see other_entries.csv" : null);
        Kv(sb, "Documents in inventory", Documents);
        // A pre-built string is passed so the size can follow the count; strings are encoded, not
        // number-formatted.
        Kv(sb, "Exported", $"{Exported:N0} ({Size(Bytes)})");
        Kv(sb, "No content (no file and no pages)", NoContent);
        Kv(sb, "Access denied", AccessDenied, "grant the export account read rights, then run export --retry-failed");
        Kv(sb, "Not found (removed after listing)", NotFound);
        Kv(sb, "Unclassified errors", Unclassified, Unclassified > 0 ? "no rule matched the server's message; see Distinct error messages below" : null);
        Kv(sb, "Content problems", ContentProblems, ContentProblems > 0 ? "the document's own data is missing or unreadable in Laserfiche; see below" : null);
        Kv(sb, "Exported as TIFF after the PDF export failed", TiffFallbacks, TiffFallbacks > 0 ? "counted in Exported; the file is .tif instead of .pdf" : null);
        Kv(sb, "Failed after retries", Failed, "run export --retry-failed; the reason per document is listed below");
        // Missing on disk is a number only when files were checked; otherwise the cell reads "not
        // checked", with a hint that depends on Automatic.
        if (FilesVerified)
            Kv(sb, "Missing on disk", MissingOnDisk, MissingOnDisk > 0 ? "the file was not on disk or had the wrong size; recorded as failed, so export --retry-failed exports it again" : null);
        else
            Kv(sb, "Missing on disk", "not checked", Automatic
                ? "files not verified in this automatic reconcile; run lfexport reconcile for the full check and the import map"
                : "--quick; run lfexport reconcile without --quick to check every exported file");
        Kv(sb, "Not yet processed", NotProcessed, NotProcessed > 0 ? "run export to continue" : null);
        Kv(sb, "Folders that could not be listed", FoldersNotListable, "their contents are not in the inventory until rights are granted");
        Kv(sb, "Shortcuts not copied", Shortcuts, ShortcutTargetsMissing > 0
            ? $"the document is exported from its own folder; {ShortcutTargetsMissing:N0} shortcut(s) point at a document that is NOT exported (see shortcuts.csv)"
            : "the document is exported from its own folder");
        // The note is fixed text; it does not check whether the long paths were actually
        // shortened.
        Kv(sb, "Paths over 260 characters", LongPaths, "exported under short names, so no path errors");
        // The PathLimit note is given only when the import map was written, because only then were
        // target paths planned.
        Kv(sb, "Folders given short names for SharePoint", FolderAliases, ImportMapWritten ? $"so every target path fits {PathLimit:N0} characters; see below" : "in the alias index; folder_aliases.csv and the import map are written by lfexport reconcile");
        if (ImportMapWritten)
            Kv(sb, "Target paths still over the limit", OverLimit, OverLimit > 0 ? "see the Over limit column in the import map; shorten the target site URL or the file names" : null);
        else
            Kv(sb, "Target paths still over the limit", "not computed", "the import map was not written in this reconcile");
        Kv(sb, "Deleted in Laserfiche since the first run", Deleted, "exported copies are kept");
        // This formula is fixed text; Write does not add the figures to check it.
        sb.Append("</table><p class=\"note\">Every document in the inventory is counted exactly once: Documents = Exported + No content + Access denied + Not found + Content problems + Unclassified + Failed + Missing on disk + Not yet processed.</p>");

        sb.Append("<h2>By top-level folder</h2><table class=\"grid\"><thead><tr>");
        // The column order here must match the Td calls for each folder row and for the TOTAL row
        // below.
        foreach (string h in new[] { "#", "Top folder", "Inventory", "Documents", "Exported", "No content", "Access denied", "Not found", "Content", "Unclassified", "Failed", "Missing", "To do", "Shortcuts", "Folders not listable", "Size", "Complete" })
            sb.Append(h is "Top folder" || h is "Inventory" ? "<th class=\"l\">" : "<th>").Append(h).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var f in Folders)
        {
            sb.Append(f.Complete ? "<tr>" : "<tr class=\"todo\">");
            Td(sb, f.Index); Td(sb, f.Name, true); Td(sb, f.Inventory, true); Td(sb, f.Documents); Td(sb, f.Exported); Td(sb, f.NoContent);
            Td(sb, f.AccessDenied); Td(sb, f.NotFound); Td(sb, f.ContentProblems); Td(sb, f.Unclassified); Td(sb, f.Failed); Td(sb, f.MissingOnDisk); Td(sb, f.NotProcessed);
            Td(sb, f.Shortcuts); Td(sb, f.FoldersNotListable); Td(sb, Size(f.Bytes)); Td(sb, f.Complete ? "Yes" : "No");
            sb.Append("</tr>");
        }
        // Empty cells in the first and third columns keep the totals under their matching headers.
        sb.Append("<tr class=\"total\">");
        Td(sb, ""); Td(sb, "TOTAL", true); Td(sb, "", true); Td(sb, Documents); Td(sb, Exported); Td(sb, NoContent); Td(sb, AccessDenied);
        Td(sb, NotFound); Td(sb, ContentProblems); Td(sb, Unclassified); Td(sb, Failed); Td(sb, MissingOnDisk); Td(sb, NotProcessed); Td(sb, Shortcuts); Td(sb, FoldersNotListable); Td(sb, Size(Bytes)); Td(sb, AllComplete ? "Yes" : "No");
        sb.Append("</tr></tbody></table>");

        // Each list section shows "None." when its running total is zero, not when its kept list
        // is empty.
        sb.Append("<h2>Access denied</h2>");
        if (_deniedTotal == 0)
            sb.Append("<p>None.</p>");
        else
        {
            // The rights request link is relative and is shown only when something was refused.
            sb.Append("<p class=\"verdict todo\"><a href=\"rights_request.html\">" +
                "Open the rights request</a>: one document for the Laserfiche administrator with every item " +
                "below grouped by folder, the exact rights to grant and the account to grant them to.</p>");
            sb.Append("<p>The export account cannot read these. Ask the Laserfiche administrator to grant it Browse and Read rights on them (Bypass Browse avoids hidden folders), then run <code>lfexport export --retry-failed</code>. Folders listed here have contents that are not in the inventory yet; run <code>lfexport inventory --retry-failed</code> after rights are granted.</p>");
            // ListTable gets the full total, so more than 300 refused entries adds a note pointing
            // to the CSV.
            ListTable(sb, new[] { "Entry ID", "Type", "Laserfiche path", "Error" }, _denied, _deniedTotal, "access_denied.csv");
        }

        sb.Append("<h2>Content problems</h2>");
        if (_contentTotal == 0)
            sb.Append("<p>None.</p>");
        else
        {
            sb.Append("<p>For these documents the Laserfiche server reported that the document's own data could not be read: " +
                "a missing page file, an unreadable image, or a problem on the volume. Rights are not the issue, and retrying alone " +
                "will not help. Ask the Laserfiche administrator to run a volume verification in the Administration Console for the " +
                "volume named, repair or restore the files from a volume backup, then run " +
                "<code>lfexport export --retry-failed</code>. Documents whose PDF rendering failed but whose page images are intact " +
                "were already exported as TIFF and are not listed here.</p>");
            // The truncation note points to not_exported.csv, where these documents are also
            // listed.
            ListTable(sb, new[] { "Entry ID", "Laserfiche path", "Volume", "Server error" }, _content, _contentTotal, "not_exported.csv");
        }

        sb.Append("<h2>Not exported</h2>");
        if (_notExportedTotal == 0)
            sb.Append("<p>None.</p>");
        else
        {
            sb.Append("<table class=\"kv\">");
            // Each distinct status is one line with its full count, even when its rows were cut
            // from the list below.
            foreach (var r in _reasons) Kv(sb, r.Key, r.Value);
            sb.Append("</table>");
            ListTable(sb, new[] { "Entry ID", "Top #", "Status", "Laserfiche path", "Reason" }, _notExported, _notExportedTotal, "not_exported.csv");
        }

        sb.Append("<h2>Short folder names for SharePoint</h2>");
        // Three texts are possible. If the map was not written, only the FolderAliases count is
        // shown. Otherwise the text depends on whether any alias rows were added.
        if (!ImportMapWritten)
            sb.Append("<p>Not re-planned in this reconcile, because the import map was not " +
                "written. ").Append(FolderAliases.ToString("N0")).Append(" folder(s) have short names in the alias index (manifest\\folder_aliases.jsonl). " +
                "Run <code>lfexport reconcile</code> for folder_aliases.csv and the import map.</p>");
        else if (_aliasTotal == 0)
            sb.Append("<p>None needed: every target path fits within ").Append(PathLimit.ToString("N0"))
                .Append(" characters")
                .Append(BaseUrlLength > 0 ? " including the target site URL." : ". Set TargetBaseUrl to count the site and library URL as well.")
                .Append("</p>");
        else
        {
            sb.Append("<p>SharePoint Online rejects files whose full URL is longer than about 400 characters. ")
                .Append("These Laserfiche folders are too long for that, so the import map uses a short name for each of them, ")
                .Append("everywhere it appears. Create these folders in SharePoint under the short names (or let the migration ")
                .Append("tool create them from the import map); this list is the key from short name back to the original.</p>");
            ListTable(sb, new[] { "Short name", "Original folder name", "Original Laserfiche folder path", "Documents" }, _aliases, _aliasTotal, "folder_aliases.csv");
        }

        sb.Append("<h2>What to do, by whom</h2>");
        if (_resolutions.Count == 0)
            sb.Append("<p>Nothing outstanding that a rule explains.</p>");
        else
        {
            // A rule file name from the user is encoded before it goes into the page.
            sb.Append("<p>Every document that is not exported was classified by a rule in the error table (")
                .Append(RuleCount).Append(" rules").Append(RulesOverrideFile is null ? ", built-in" : ", including " + H(RulesOverrideFile)).Append("). This is the work list: ")
                .Append("how many documents each rule covers, who resolves it, and what to do.</p>");
            // The kept count is passed as the total, so no truncation note can appear here.
            ListTable(sb, new[] { "Rule", "Documents", "Kind", "Resolved by", "What to do" }, _resolutions, _resolutions.Count, "not_exported.csv");
        }

        sb.Append("<h2>Distinct error messages</h2>");
        if (_messages.Count == 0)
            sb.Append("<p>None: every failure was classified by a rule.</p>");
        else
        {
            // The path in the text below is written with a markup code tag, so it is literal HTML
            // and not encoded.
            sb.Append("<p>The server messages behind the Unclassified and Failed outcomes, grouped with numbers blanked out. <b>Unclassified</b> ")
                .Append("means no rule matched: add a rule for the message to <code>error_rules.json</code> next to <code>config.json</code> ")
                .Append("(the built-in rules show the format), run <code>lfexport reclassify</code>, then <code>reconcile</code>. Nothing is downloaded again; the recorded outcomes are re-read through the rules.</p>");
            ListTable(sb, new[] { "Status", "Documents", "Server message", "Example entry", "Example path" }, _messages, _messages.Count, "distinct_errors.csv");
        }

        // Fixed descriptions of the companion files; Write does not check that they exist.
        sb.Append("<h2>Files in this report folder</h2><table class=\"kv\">");
        Kv(sb, "reconcile_by_folder.csv", "the table above, for Excel");
        Kv(sb, "not_exported.csv", "every document without an exported file, with the reason");
        Kv(sb, "access_denied.csv", "documents and folders the export account cannot read");
        Kv(sb, "admin_pack.html", "the hand-off pack: everything a person must resolve, grouped by who (only when something needs a person)");
        Kv(sb, "rights_request.html / .csv", "the request for the Laserfiche administrator: items grouped by folder, rights to grant, account (only when something was refused)");
        Kv(sb, "long_paths.csv", "Laserfiche paths over 260 characters");
        Kv(sb, "folder_aliases.csv", "short SharePoint names for long folders, with the original path of each");
        Kv(sb, "distinct_errors.csv", "the server messages behind Unclassified and Failed outcomes, one line per distinct message");
        Kv(sb, "shortcuts.csv", "shortcuts not copied, with their target");
        Kv(sb, "deleted_in_laserfiche.csv", "entries removed in Laserfiche after an earlier run");
        // The import map entry depends on ImportMapWritten and then on Automatic, matching the
        // scope line.
        if (ImportMapWritten)
            Kv(sb, "import_map\\", "one CSV per top folder: exported file, SharePoint folder and file name, metadata; index.csv lists the files and their parts");
        else
            Kv(sb, "import_map\\", Automatic ? "not written by the automatic reconcile; run lfexport reconcile to write it" : "not written (--no-import-map)");
        sb.Append("</table>");
        // The split note appears only when a row limit per CSV was set above zero.
        if (CsvRowsPerFile > 0)
            sb.Append("<p class=\"note\">A list longer than ").Append(CsvRowsPerFile.ToString("N0"))
              .Append(" rows is split into _part01.csv, _part02.csv, ... (Excel opens at most 1,048,576 rows); the header is repeated in every part.</p>");
        // Closes the body and the document.
        sb.Append("<p class=\"foot\">LF Export Utility &middot; Northwind Data Services</p></body></html>");
        // Replaces any existing file. Writing UTF-8 with no byte-order mark matches the charset
        // declared in the head.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Every header and cell is left-aligned and HTML-encoded. The rows are strings, so Td never
    /// applies number formatting to them.
    /// </summary>
    private static void ListTable(StringBuilder sb, string[] headers, List<string[]> rows, long total, string csv)
    {
        sb.Append("<table class=\"grid list\"><thead><tr>");
        foreach (string h in headers) sb.Append("<th class=\"l\">").Append(H(h)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (string[] r in rows)
        {
            sb.Append("<tr>");
            foreach (string cell in r) Td(sb, cell, true);
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table>");
        // The note appears only when rows were dropped. For example, a total of 1,250 with 300
        // rows kept reads "Showing the first 300 of 1,250 rows."
        if (total > rows.Count)
            sb.Append("<p class=\"note\">Showing the first ").Append(rows.Count.ToString("N0")).Append(" of ")
              .Append(total.ToString("N0")).Append(" rows. The full list is in ").Append(H(csv)).Append(".</p>");
    }

    /// <summary>
    /// Writes one label-and-value row, with an optional hint after the value in the same cell.
    /// </summary>
    private static void Kv(StringBuilder sb, string key, object? value, string? note = null)
    {
        sb.Append("<tr><th>").Append(H(key)).Append("</th><td>");
        // Strings are not IFormattable, so they are encoded. Boxed numbers get "N0" in the current
        // culture, for example 1234567 gives "1,234,567", and their digits are not encoded.
        sb.Append(value is IFormattable f ? f.ToString("N0", null) : H(value?.ToString() ?? ""));
        if (note is not null) sb.Append("<span class=\"hint\">").Append(H(note)).Append("</span>");
        sb.Append("</td></tr>");
    }

    /// <summary>
    /// Writes one table cell; left selects the left-aligned class.
    /// </summary>
    private static void Td(StringBuilder sb, object? value, bool left = false)
    {
        sb.Append(left ? "<td class=\"l\">" : "<td>");
        // Strings are excluded explicitly, so text that looks numeric stays as it is. Other
        // formattable values are rounded to whole numbers with separators.
        sb.Append(value is not string and IFormattable f
            ? f.ToString("N0", null)
            : H(value?.ToString() ?? ""));
        sb.Append("</td>");
    }

    /// <summary>
    /// Encodes the markup characters such as &lt;, &gt; and &amp;, so names and server messages
    /// cannot change the page structure.
    /// </summary>
    private static string H(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// Uses 1024-based units with a precision that depends on the unit. For example, 5,000,000
    /// bytes is under 1 GiB and at least 1 MiB, so it gives 5000000/1048576 = 4.77, shown as "4.8
    /// MB". 3,221,225,472 bytes gives "3.00 GB", and anything under 1,048,576 bytes is shown as
    /// whole KB.
    /// </summary>
    public static string Size(long b) => b switch
    {
        < 1024L * 1024 * 1024 * 1024 => b switch
        {
            < 1024L * 1024 * 1024 => b switch
            {
                < 1048576L => $"{b / 1024.0:N0} KB",
                _ => $"{b / 1048576.0:N1} MB",
            },
            _ => $"{b / (1024.0 * 1024 * 1024):N2} GB",
        },
        _ => $"{b / (1024.0 * 1024 * 1024 * 1024):N2} TB",
    };
}
