// Stand-in for the Laserfiche Repository API Server, written from lfexport's calls
// (src/Sources/LfRestSource.cs), for tests and tries. It serves the repository described in a
// data file: sign-in, entries, paged listings, fields, tags, exports (direct and background
// task) and the v1 forms. Bound to 127.0.0.1 only.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

int port = 5099;
string dataPath = "repository.json";
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--data") dataPath = args[i + 1];
}
var repo = JsonSerializer.Deserialize<Repo>(File.ReadAllText(dataPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })!;
var entries = repo.Entries.ToDictionary(e => e.Id);
var tokens = new ConcurrentDictionary<string, DateTime>();          // token -> expiry (UTC)
var files = new ConcurrentDictionary<string, Rendition>();          // download key -> what to render
var tasks = new ConcurrentDictionary<string, ExportTask>();
const string Api = "/LFRepositoryAPI";

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

// Sign-in: form grant_type=password, username, password. A refusal is a 400 (not 404/405, which
// the client reads as "not the token endpoint").
app.MapPost(Api + "/v2/{repoId}/Token", SignIn);
app.MapPost(Api + "/v1/Repositories/{repoId}/Token", SignIn);

foreach (var v in new[] { "v1", "v2" })
{
    string root = $"{Api}/{v}/Repositories/{{repoId}}/Entries/{{id:int}}";
    app.MapGet(root, (HttpRequest r, string repoId, int id) =>
        Find(r, repoId, id) is var (err, e) && err != null ? err : Results.Json(EntryJson(e)));

    app.MapGet(root + (v == "v2" ? "/Folder/Children" : "/Laserfiche.Repository.Folder/children"), (HttpRequest r, string repoId, int id) =>
    {
        var (err, e) = Find(r, repoId, id);
        if (err != null) return err;
        if (e.Type != "Folder") return Error(400, $"Entry {id} is not a folder.");
        return Page(r, repo.Entries.Where(c => c.ParentId == id).Select(c => (object)EntryJson(c)).ToList());
    });

    // Route literals match case-insensitively, so v1's "fields" and "tags" land here too.
    app.MapGet(root + "/Fields", (HttpRequest r, string repoId, int id) =>
        Find(r, repoId, id) is var (err, e) && err != null ? err
            : Page(r, e.Fields.Select(f => (object)new { fieldName = f.Key, values = f.Value.Select((x, i) => new { value = x, position = i + 1 }) }).ToList()));

    app.MapGet(root + "/Tags", (HttpRequest r, string repoId, int id) =>
        Find(r, repoId, id) is var (err, e) && err != null ? err
            : Page(r, e.Tags.Select((t, i) => (object)new { id = i + 1, name = t }).ToList()));
}

// v1: the electronic document's bytes straight away.
app.MapGet(Api + "/v1/Repositories/{repoId}/Entries/{id:int}/Laserfiche.Repository.Document/edoc", (HttpRequest r, string repoId, int id) =>
{
    var (err, e) = Find(r, repoId, id);
    if (err != null) return err;
    if (e.Type != "Document" || e.Size <= 0) return Error(400, $"Entry {id} has no electronic document.");
    return Download(new Rendition(e, "Edoc", ""));
});

// v2: Export answers a link to the file; ExportAsync answers a task that later carries the link.
app.MapPost(Api + "/v2/Repositories/{repoId}/Entries/{id:int}/Export", async (HttpRequest r, string repoId, int id) =>
{
    var (err, key) = await StartExport(r, repoId, id);
    return err ?? Results.Json(new { value = Link(r, key) });
});

app.MapPost(Api + "/v2/Repositories/{repoId}/Entries/{id:int}/ExportAsync", async (HttpRequest r, string repoId, int id) =>
{
    var (err, key) = await StartExport(r, repoId, id);
    if (err != null) return err;
    // The "rendering" takes a second plus 10 ms per page, so a large document is polled a few times.
    var t = new ExportTask(Guid.NewGuid().ToString("N"), key, DateTime.UtcNow.AddMilliseconds(1000 + 10 * files[key].Entry.Pages));
    tasks[t.Id] = t;
    return Results.Json(new { taskId = t.Id }, statusCode: 202);
});

app.MapGet(Api + "/v2/Repositories/{repoId}/Tasks", (HttpRequest r, string repoId) =>
{
    if (Gate(r, repoId) is { } err) return err;
    var found = r.Query["taskIds"].ToString().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Where(tasks.ContainsKey).Select(id => tasks[id]).ToList();
    if (found.Count == 0) return Error(404, "Task not found.");
    return Results.Json(new
    {
        value = found.Select(t =>
        {
            string status = t.Cancelled ? "Cancelled" : DateTime.UtcNow >= t.Ready ? "Completed" : "InProgress";
            return new { id = t.Id, status, result = status == "Completed" ? new { uri = Link(r, t.Key) } : null };
        }),
    });
});

app.MapDelete(Api + "/v2/Repositories/{repoId}/Tasks/{taskId}", (HttpRequest r, string repoId, string taskId) =>
{
    if (Gate(r, repoId) is { } err) return err;
    if (!tasks.TryGetValue(taskId, out var t)) return Error(404, "Task not found.");
    t.Cancelled = true;
    return Results.NoContent();
});

// The link an export hands out; it needs the bearer token like every other call.
app.MapGet(Api + "/v2/Repositories/{repoId}/ExportedFiles/{key}", (HttpRequest r, string repoId, string key) =>
{
    if (Gate(r, repoId) is { } err) return err;
    return files.TryGetValue(key, out var f) ? Download(f) : Error(404, "Export not found.");
});

await app.StartAsync();
Console.WriteLine($"Laserfiche API stand-in listening on http://127.0.0.1:{port}{Api} (repository {repo.RepositoryId}, {entries.Count} entries, user {repo.Username})");
await app.WaitForShutdownAsync();

async Task<IResult> SignIn(HttpRequest r, string repoId)
{
    if (!repoId.Equals(repo.RepositoryId, StringComparison.OrdinalIgnoreCase))
        return Error(404, $"Repository {repoId} not found.");
    if (!r.HasFormContentType)
        return Results.Json(new { error = "invalid_request", error_description = "Expected a form body." }, statusCode: 400);
    var f = await r.ReadFormAsync();
    if (f["grant_type"] != "password")
        return Results.Json(new { error = "unsupported_grant_type", error_description = "Only grant_type=password is supported." }, statusCode: 400);
    if (!string.Equals(f["username"], repo.Username, StringComparison.OrdinalIgnoreCase) || f["password"] != repo.Password)
        return Results.Json(new { error = "invalid_grant", error_description = "The user name or password is incorrect." }, statusCode: 400);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = DateTime.UtcNow.AddSeconds(repo.TokenLifetimeSeconds);
    return Results.Json(new { access_token = token, expires_in = repo.TokenLifetimeSeconds, token_type = "bearer" });
}

// Token first (401), then the repository (404).
IResult? Gate(HttpRequest r, string repoId)
{
    string h = r.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !tokens.TryGetValue(h[7..].Trim(), out var exp) || exp < DateTime.UtcNow)
        return Error(401, "Missing, unknown or expired bearer token.");
    return repoId.Equals(repo.RepositoryId, StringComparison.OrdinalIgnoreCase) ? null : Error(404, $"Repository {repoId} not found.");
}

(IResult? Err, Entry E) Find(HttpRequest r, string repoId, int id)
{
    if (Gate(r, repoId) is { } err) return (err, null!);
    if (!entries.TryGetValue(id, out var e)) return (Error(404, $"Entry {id} not found."), null!);
    if (e.Refused) return (Error(403, $"Access denied: the user has no rights to entry {id}."), null!);
    return (null, e);
}

// Body: {"part":"Edoc"} or {"part":"Image","imageOptions":{"format":"PDF"|"MultiPageTIFF",...}}.
async Task<(IResult? Err, string Key)> StartExport(HttpRequest r, string repoId, int id)
{
    var (err, e) = Find(r, repoId, id);
    if (err != null) return (err, "");
    if (e.Type != "Document") return (Error(400, $"Entry {id} is not a document."), "");
    string part = "", format = "";
    try
    {
        using var doc = await JsonDocument.ParseAsync(r.Body);
        if (doc.RootElement.TryGetProperty("part", out var p)) part = p.GetString() ?? "";
        if (doc.RootElement.TryGetProperty("imageOptions", out var o) && o.TryGetProperty("format", out var fm)) format = fm.GetString() ?? "";
    }
    catch (JsonException)
    {
        return (Error(400, "The request body is not JSON."), "");
    }
    if (part.Equals("Edoc", StringComparison.OrdinalIgnoreCase))
    {
        if (e.Size <= 0) return (Error(400, $"Entry {id} has no electronic document."), "");
        part = "Edoc";
    }
    else if (part.Equals("Image", StringComparison.OrdinalIgnoreCase))
    {
        if (e.Pages <= 0) return (Error(400, $"Entry {id} has no pages."), "");
        if (format is not ("PDF" or "MultiPageTIFF")) return (Error(400, $"Unknown image format \"{format}\"."), "");
        part = "Image";
    }
    else
        return (Error(400, $"Unknown part \"{part}\"."), "");
    string key = Guid.NewGuid().ToString("N");
    files[key] = new Rendition(e, part, format);
    return (null, key);
}

string Link(HttpRequest r, string key) => $"{r.Scheme}://{r.Host}{Api}/v2/Repositories/{Uri.EscapeDataString(repo.RepositoryId)}/ExportedFiles/{key}";

// Paging by "Prefer: maxpagesize=N"; the rest is behind @odata.nextLink (?$skip=).
IResult Page(HttpRequest r, List<object> items)
{
    var m = Regex.Match(r.Headers["Prefer"].ToString(), @"maxpagesize=(\d+)");
    int size = Math.Max(1, m.Success ? int.Parse(m.Groups[1].Value) : items.Count);
    int skip = int.TryParse(r.Query["$skip"], out var s) ? Math.Max(0, s) : 0;
    var body = new Dictionary<string, object?> { ["value"] = items.Skip(skip).Take(size).ToList() };
    if (skip + size < items.Count)
        body["@odata.nextLink"] = $"{r.Scheme}://{r.Host}{r.Path}?$skip={skip + size}";
    return Results.Json(body);
}

static IResult Error(int status, string title) => Results.Json(new { title, status }, statusCode: status);

static Dictionary<string, object?> EntryJson(Entry e)
{
    var j = new Dictionary<string, object?>
    {
        ["@odata.type"] = "#Laserfiche.Repository." + e.Type,
        ["id"] = e.Id,
        ["parentId"] = e.ParentId,
        ["name"] = e.Name,
        ["entryType"] = e.Type,
        ["isContainer"] = e.Type == "Folder",
        ["creator"] = e.Creator,
        ["creationTime"] = e.Created,
        ["lastModifiedTime"] = e.Modified,
        ["templateName"] = e.Template,
        ["volumeName"] = e.Volume,
    };
    if (e.Type == "Document")
    {
        j["pageCount"] = e.Pages;
        j["isElectronicDocument"] = e.Size > 0;
        j["electronicDocumentSize"] = e.Size;
        j["extension"] = e.Extension;
        j["mimeType"] = e.MimeType;
        j["isCheckedOut"] = false;
    }
    if (e.Type == "Shortcut")
        j["targetId"] = e.TargetId;
    return j;
}

// Generated from the entry: the electronic document is exactly Size bytes of repeated text; an
// image export is a PDF or TIFF header and one block per page (no real rendering).
static IResult Download(Rendition f)
{
    var e = f.Entry;
    // The real server returns the stored electronic document. Here the bytes are generated: a line
    // of text repeated and cut off at exactly Size bytes. MimeType only labels them.
    if (f.Part == "Edoc")
    {
        byte[] line = Encoding.UTF8.GetBytes($"Entry {e.Id} \"{e.Name}\": electronic document (stand-in content).\n");
        var b = new byte[e.Size];
        for (long i = 0; i < b.Length; i++) b[i] = line[i % line.Length];
        return Results.Bytes(b, e.MimeType ?? "application/octet-stream");
    }
    // The real server renders the pages into a PDF or TIFF. Here the result is only a header plus
    // about 2 KB of text per page, not a valid image file. Any format other than PDF gets the TIFF
    // header, and no image option other than the format is used.
    bool pdf = f.Format == "PDF";
    var sb = new StringBuilder(pdf ? "%PDF-1.4\n" : "II*\0");
    for (int p = 1; p <= e.Pages; p++)
        sb.Append($"% entry {e.Id} page {p} of {e.Pages} (stand-in image)\n").Append('.', 2000).Append('\n');
    if (pdf) sb.Append("%%EOF\n");
    return Results.Bytes(Encoding.UTF8.GetBytes(sb.ToString()), pdf ? "application/pdf" : "image/tiff");
}

sealed class Repo
{
    public string RepositoryId { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public int TokenLifetimeSeconds { get; set; } = 900;
    public List<Entry> Entries { get; set; } = new();
}

sealed class Entry
{
    public int Id { get; set; }
    public int ParentId { get; set; }
    public string Type { get; set; } = "Document";      // Folder, Document or Shortcut
    public string Name { get; set; } = "";
    public string? Extension { get; set; }
    public string? MimeType { get; set; }
    public long Size { get; set; }                      // electronic document bytes, 0 = none
    public int Pages { get; set; }
    public string? Template { get; set; }
    public string? Volume { get; set; }
    public string? Creator { get; set; }
    public string? Created { get; set; }
    public string? Modified { get; set; }
    public int? TargetId { get; set; }                  // shortcuts only
    public bool Refused { get; set; }                   // every call on it answers 403
    public Dictionary<string, List<string>> Fields { get; set; } = new();
    public List<string> Tags { get; set; } = new();
}

sealed record Rendition(Entry Entry, string Part, string Format);

sealed class ExportTask(string id, string key, DateTime ready)
{
    public string Id = id, Key = key;
    public DateTime Ready = ready;
    public volatile bool Cancelled;
}
