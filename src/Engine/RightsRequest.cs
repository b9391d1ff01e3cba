using System.Net;
using System.Text;

namespace LfExport.Engine;

/// <summary>
/// What the export account was refused: folders it could not list and documents it could not
/// read, grouped by folder, with the rights to grant. Written as rights_request.html and .csv for
/// the Laserfiche administrator, and rendered again as the first part of the hand-off pack.
/// </summary>
public sealed class RightsRequest
{
    private const string FolderRights = "Browse and Read on the folder, its subfolders and documents";
    private const string DocumentRights = "Read";

    private readonly List<(string Folder, int Id, string Type, string Path, string Error)> _items = [];

    public bool Any => DeniedFolders + DeniedDocuments > 0;
    public int DeniedFolders { get; private set; }
    public int DeniedDocuments { get; private set; }

    /// <summary>A folder that could not be listed: its contents are not in the inventory.</summary>
    public void AddFolder(int id, string path, string error)
    {
        DeniedFolders++;
        _items.Add((path, id, "Folder", path, error));
    }

    /// <summary>A document refused at export; it is listed under its folder.</summary>
    public void AddDocument(int id, string path, string? error)
    {
        DeniedDocuments++;
        var cut = path.LastIndexOf('\\');
        _items.Add((cut > 0 ? path[..cut] : "\\", id, "Document", path, error ?? ""));
    }

    private IEnumerable<(string Folder, int Id, string Type, string Path, string Error)> Ordered() =>
        _items.OrderBy(i => i.Folder, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Type == "Folder" ? 0 : 1)
              .ThenBy(i => i.Path, StringComparer.OrdinalIgnoreCase);

    /// <summary>The rights to grant and the items grouped by folder, under the caller's heading.</summary>
    public void RenderSections(StringBuilder sb, string account)
    {
        sb.Append("<p>The export account <b>").Append(H(account)).Append("</b> was refused ")
          .Append(DeniedFolders.ToString("N0")).Append(" folder(s) and ").Append(DeniedDocuments.ToString("N0"))
          .Append(" document(s). Please grant that account, in the Laserfiche Administration Console or the entry's Access Rights:</p><ul>")
          .Append("<li><b>Browse</b> and <b>Read</b> on each folder listed, applied to the folder, its subfolders and documents;</li>")
          .Append("<li><b>Read</b> on each document listed;</li>")
          .Append("<li><b>Bypass Browse</b> where a folder on the way is hidden from the account, so it reaches the items inside without browsing the folders above them.</li></ul>")
          .Append("<p>Then the operator runs <code>lfexport inventory --retry-failed</code> (for the folders) and <code>lfexport export --retry-failed</code>.</p>");
        // The HTML lists the head; the CSV has every item.
        var shown = 0;
        foreach (var g in Ordered().GroupBy(i => i.Folder, StringComparer.OrdinalIgnoreCase))
        {
            if (shown >= HtmlReport.MaxRows) break;
            sb.Append("<h2>").Append(H(g.Key)).Append("</h2><table class=\"grid list\"><thead><tr>");
            sb.Append("<th class=\"l\" style=\"width:90px\">Entry ID</th><th class=\"l\" style=\"width:90px\">Type</th><th class=\"l\">Name</th>")
              .Append("<th class=\"l\">Rights to grant</th><th class=\"l\" style=\"width:30%\">Server error</th>");
            sb.Append("</tr></thead><tbody>");
            foreach (var item in g.Take(HtmlReport.MaxRows - shown))
            {
                shown++;
                sb.Append("<tr>");
                // The heading names the folder; the row names the entry in it.
                foreach (var cell in new[] { item.Id.ToString(), item.Type, item.Path[(item.Path.LastIndexOf('\\') + 1)..], item.Type == "Folder" ? FolderRights : DocumentRights, item.Error })
                    sb.Append("<td class=\"l\">").Append(H(cell)).Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
        }
        if (_items.Count > shown)
            sb.Append("<p class=\"note\">Showing the first ").Append(shown.ToString("N0")).Append(" of ")
              .Append(_items.Count.ToString("N0")).Append(" items. The full list is in rights_request.csv.</p>");
    }

    /// <summary>rights_request.html and rights_request.csv in the report folder.</summary>
    public void Write(string dir, int rowsPerFile, string account, string repository, DateTime when)
    {
        var sb = new StringBuilder(64 * 1024);
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Rights request ")
          .Append(H(when.ToString("yyyy-MM-dd"))).Append("</title><style>").Append(HtmlReport.Css).Append("</style></head><body>");
        sb.Append("<h1>Laserfiche export: rights request</h1><p class=\"meta\">Generated ")
          .Append(H(when.ToString("dddd, d MMMM yyyy HH:mm"))).Append(" &middot; Repository ").Append(H(repository)).Append("</p>");
        RenderSections(sb, account);
        sb.Append("<p class=\"foot\">LF Export Utility &middot; rights_request.csv in the same folder lists every item.</p></body></html>");
        File.WriteAllText(Path.Combine(dir, "rights_request.html"), sb.ToString(), new UTF8Encoding(false));

        using var csv = new CsvFile(dir, "rights_request", rowsPerFile, "Folder", "Entry ID", "Type", "Laserfiche path", "Rights to grant", "Account", "Server error");
        foreach (var item in Ordered())
            csv.Row(item.Folder, item.Id, item.Type, item.Path, item.Type == "Folder" ? FolderRights : DocumentRights, account, item.Error);
    }

    private static string H(string s) => WebUtility.HtmlEncode(s);
}
