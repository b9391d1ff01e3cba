/*
 * Builds an in-memory synthetic repository tree from one seeded Random and serves it through
 * ISource, raising simulated server failures along the way. The constructor fills _entries (id to
 * entry) and _children (parent id to child ids) through Folder, Doc and Add, drawing from the
 * Random in a fixed order, so equal settings give an equal tree; from generation 2, Mutate then
 * edits, deletes and adds documents. Read calls hand out clones and decide faults with Hash over
 * id, salt and seed, so a fault repeats on every run. Only the transient 503s change with retries,
 * through per-id attempt counters.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using LfExport.Util;

namespace LfExport.Sources;

/// <summary>
/// Deterministic synthetic repository shaped like a county records server: shortcuts, restricted
/// folders, special page counts, flaky and odd export failures, and two
/// generations for incremental-sync testing.
/// </summary>
public sealed class MockSource : ISource
{
    private static readonly DateTimeOffset Base = new(2015, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The first eight top folders take these names; any further ones become "Archive N".
    /// </summary>
    private static readonly string[] Tops = ["Administration", "Finance Records", "Projects and Programs", "Planning Documents", "Human Resources", "Legal and Contracts", "Engineering Plans", "Board Records"];
    /// <summary>
    /// Nested chains pick index (t + d) % 5, so each top folder's chain starts at a different name.
    /// </summary>
    private static readonly string[] Subs = ["Correspondence and Supporting Documentation Received for Review and Approval", "Fiscal Year 2018-2019 Archive of Approved Items, Attachments and Exhibits", "Contract Amendments, Exhibits, Insurance Certificates and Related Communications", "Scanned Records Received From External Agencies, Consultants and Partners", "Working Files"];
    private static readonly string[] DocWords = ["Agenda Packet", "Invoice", "Staff Report", "Memo", "Signed Agreement", "Meeting Minutes", "Plan Set", "Resolution", "Letter", "Report"];
    /// <summary>
    /// "pdf" appears twice, so it is drawn for two of five electronic files.
    /// </summary>
    private static readonly string[] Exts = ["pdf", "docx", "xlsx", "msg", "pdf"];
    private static readonly string[] Depts = ["Finance", "Planning", "Projects", "Administration", "Legal"];

    private readonly MockConfig _config;
    private readonly string _imageFormat;
    private readonly Dictionary<int, LfEntry> _entries = new();
    private readonly Dictionary<int, List<int>> _children = new();
    private readonly HashSet<int> _restricted = new();
    /// <summary>
    /// Export attempts per entry, counted only for entries picked for transient 503s; kept for the
    /// life of the instance.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _attempts = new();
    /// <summary>
    /// Paged-listing attempts per folder, counted only for folders picked for a mid-listing 503.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _listAttempts = new();
    /// <summary>
    /// Id 1 is the root, so generated ids start at 2.
    /// </summary>
    private int _next = 2;

    /// <summary>
    /// Image exports of documents with at least this many pages time out unless useAsync is set;
    /// the 150- and 500-page documents are past it.
    /// </summary>
    private const int TimeoutPages = 100;
    /// <summary>
    /// A listing of 60 children goes out as pages of 25, 25 and 10.
    /// </summary>
    private const int PageSize = 25;

    /// <summary>
    /// imageFormat is the default for exports that pass no format of their own.
    /// </summary>
    public MockSource(MockConfig config, string imageFormat = "PDF")
    {
        _imageFormat = imageFormat;
        _config = config;
        var rnd = new Random(config.Seed);
        // Add keeps the root out of _children, so it is nobody's child.
        Add(new LfEntry { Id = 1, Kind = EntryKind.Folder, Name = "", Created = Base, Modified = Base });
        var docs = new List<int>();

        for (var t = 0; t < config.TopFolders; t++)
        {
            var top = Folder(1, t < Tops.Length ? Tops[t] : $"Archive {t + 1}", rnd);
            var chain = new List<LfEntry> { top };
            var cur = top;
            // Builds Depth nested subfolders, then three Box folders directly under the top; chain
            // collects all of them so documents can land at any level.
            for (var d = 0; d < config.Depth; d++)
            {
                cur = Folder(cur.Id, Subs[(t + d) % Subs.Length], rnd);
                chain.Add(cur);
            }
            for (var b = 1; b <= 3; b++) chain.Add(Folder(top.Id, $"Box {b:D2}", rnd));
            // Case folders are added to chain, so later ones can nest under earlier ones.
            for (var x = 0; x < config.ExtraFoldersPerTop; x++) chain.Add(Folder(chain[rnd.Next(chain.Count)].Id, $"Case {x + 1:D5}", rnd));

            // Only even-indexed top folders get a Restricted folder; its one document still goes
            // into docs, so shortcuts elsewhere may point at it.
            if (t % 2 == 0)
            {
                var r = Folder(top.Id, "Restricted", rnd);
                _restricted.Add(r.Id);
                Doc(r.Id, rnd, docs);
            }

            for (var n = 0; n < config.DocsPerTop; n++)
            {
                var target = chain[rnd.Next(chain.Count)];
                // Shortcuts start only once more than 10 documents exist; they copy the target's
                // name and dates but carry no page count or electronic file.
                if (docs.Count > 10 && rnd.NextDouble() < config.ShortcutRate)
                {
                    var real = _entries[docs[rnd.Next(docs.Count)]];
                    Add(new LfEntry { Id = _next++, ParentId = target.Id, Kind = EntryKind.Shortcut, Name = real.Name, TargetId = real.Id, Created = real.Created, Modified = real.Modified });
                }
                else
                {
                    Doc(target.Id, rnd, docs);
                }
            }
        }

        // Mutate uses its own Random, so a generation 2 tree starts as the generation 1 tree
        // before the changes.
        if (config.Generation >= 2) Mutate(docs);
    }

    private LfEntry Folder(int parentId, string name, Random rnd)
    {
        var e = new LfEntry
        {
            Id = _next++,
            ParentId = parentId,
            Kind = EntryKind.Folder,
            Name = name,
            Created = Base.AddDays(rnd.Next(0, 1000))
        };
        e.Modified = e.Created;
        Add(e);
        return e;
    }

    private void Doc(int parentId, Random rnd, List<int> docs)
    {
        var e = new LfEntry
        {
            Id = _next++,
            ParentId = parentId,
            Kind = EntryKind.Document,
            Name = $"{DocWords[rnd.Next(DocWords.Length)]} {rnd.Next(1000, 99999)}",
            Template = rnd.NextDouble() < 0.7 ? "General Document" : "Contract",
            Volume = $"VOL{1 + rnd.Next(3)}",
            Creator = $"user{rnd.Next(1, 20):D2}",
            Created = Base.AddDays(rnd.Next(0, 3000))
        };
        // Modified falls 0 to 199 days after Created.
        e.Modified = e.Created!.Value.AddDays(rnd.Next(0, 200));

        // v below 0.35 gives 1 to 39 pages; 0.35 to 0.37 gives 500; 0.37 to 0.39 gives 150; 0.39
        // to 0.40 gives neither pages nor electronic file; from 0.40 an electronic file, a fifth
        // of those also with 1 to 9 pages.
        var v = rnd.NextDouble();
        if (v < 0.35) e.PageCount = rnd.Next(1, 40);
        else if (v < 0.37) e.PageCount = 500;
        else if (v < 0.39) e.PageCount = 150;
        else if (v >= 0.40)
        {
            e.Extension = Exts[rnd.Next(Exts.Length)];
            e.HasEdoc = true;
            e.EdocSize = rnd.Next(20_000, 4_000_000);
            if (rnd.NextDouble() < 0.2) e.PageCount = rnd.Next(1, 10);
        }

        Add(e);
        docs.Add(e.Id);
    }

    private void Mutate(List<int> docs)
    {
        var rnd = new Random(_config.Seed + 7919);
        // Parents are taken before any deletion, so new documents land in folders that held
        // generation 1 documents.
        var parents = docs.Select(d => _entries[d].ParentId).Distinct().ToList();
        foreach (var id in docs.ToList())
        {
            // About 3% of documents get Modified pushed 400 days later; the next 2% are removed
            // from both maps.
            var v = rnd.NextDouble();
            var e = _entries[id];
            if (v < 0.03) e.Modified = (e.Modified ?? Base).AddDays(400);
            else if (v < 0.05) { _children[e.ParentId].Remove(id); _entries.Remove(id); }
        }
        // At least 3 new documents, or one per 50 existing: 400 documents give 8. The throwaway
        // list keeps their ids out of docs.
        for (var i = 0; i < Math.Max(3, docs.Count / 50); i++) Doc(parents[rnd.Next(parents.Count)], rnd, new List<int>());
    }

    private void Add(LfEntry e)
    {
        _entries[e.Id] = e;
        if (e.Id == 1) return;
        if (!_children.TryGetValue(e.ParentId, out var list)) _children[e.ParentId] = list = new List<int>();
        list.Add(e.Id);
    }

    /// <summary>Deterministic [0,1) hash of (id, salt, seed) for fault patterns.</summary>
    private double Hash(int id, int salt)
    {
        // Mixes id, salt and seed by multiplications and xor-shifts; each fault type uses its own
        // salt (1 denied, 2 and 3 transient, 4 and 5 content, 6 odd, 8 listing), so one entry's
        // faults are drawn apart.
        uint h = (uint)(id * unchecked((int)0x9E3779B1) ^ (salt + _config.Seed) * 40503);
        h = (h ^ (h >> 16)) * 0x7FEB352D;
        h = (h ^ (h >> 15)) * 0x846CA68B;
        h ^= h >> 16;
        return h / 4294967295.0;
    }

    public string Describe => $"MOCK repository (synthetic test data, seed {_config.Seed}, generation {_config.Generation}, {_entries.Count:N0} entries)";

    /// <summary>
    /// Returns a clone so callers can set Path and Top without touching the stored entry; an
    /// unknown id throws at call time instead of returning a faulted task.
    /// </summary>
    public Task<LfEntry> GetEntryAsync(int id, CancellationToken ct)
        => _entries.TryGetValue(id, out var e) ? Task.FromResult(e.Clone()) : throw new SourceException(ErrorKind.NotFound, $"entry {id}: HTTP 404 Entry not found", 404);

    public async Task<string> GetEntryRawAsync(int id, CancellationToken ct)
        => JsonSerializer.Serialize(await GetEntryAsync(id, ct), JsonOpts.Pretty);

    public async Task<List<LfEntry>> ListChildrenAsync(int folderId, CancellationToken ct)
    {
        await Task.Delay(2, ct);
        if (_config.ListDelayMs > 0) await Task.Delay(_config.ListDelayMs, ct);
        // The restriction check comes before the existence check, so restricted folders always
        // answer 403.
        if (_restricted.Contains(folderId)) throw new SourceException(ErrorKind.AccessDenied, $"list folder {folderId}: HTTP 403 Access denied. [9013]", 403);
        if (!_entries.ContainsKey(folderId)) throw new SourceException(ErrorKind.NotFound, $"list folder {folderId}: HTTP 404 Entry not found", 404);
        // Children sort by name, ignoring case; an id with no children, a document included, gives
        // an empty list.
        return _children.TryGetValue(folderId, out var kids)
            ? kids.Select(i => _entries[i].Clone()).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList()
            : new();
    }

    /// <summary>Paged listing with intermittent mid-listing failures (no retries—must not duplicate pages).</summary>
    public async Task ListChildrenPagedAsync(int folderId, Func<IReadOnlyList<LfEntry>, CancellationToken, Task> onPage, CancellationToken ct)
    {
        // The whole listing is fetched first, so 403 and 404 arrive before any page.
        var all = await ListChildrenAsync(folderId, ct);
        for (var i = 0; i < all.Count;)
        {
            // Each page is awaited before the fault check, so a failing folder has handed over
            // page one when the 503 comes; a retry starts again at page one with the counter at 2
            // and runs through.
            await onPage(all.GetRange(i, Math.Min(PageSize, all.Count - i)), ct);
            // No fault follows the last page: with 60 children the loop stops at i = 50.
            if (i + PageSize >= all.Count) break;
            // ~10% chance (seeded) of a 503 after the first page of a listing, on the first attempt only.
            if (Hash(folderId, 8) < 0.10 && _listAttempts.AddOrUpdate(folderId, 1, (_, v) => v + 1) == 1)
                throw SourceException.FromRules(503, $"list folder {folderId}: HTTP 503 Service unavailable");
            await Task.Delay(1, ct);
            i += PageSize;
        }
    }

    public async Task<EntryMetadata> GetMetadataAsync(int id, CancellationToken ct)
    {
        await Task.Delay(1, ct);
        if (!_entries.TryGetValue(id, out var e)) throw new SourceException(ErrorKind.NotFound, $"fields of {id}: HTTP 404 Entry not found", 404);
        var year = (e.Created ?? Base).Year;
        var meta = new EntryMetadata { Id = id };
        var sp = e.Name.LastIndexOf(' ');
        meta.Fields["Document Type"] = new() { sp > 0 ? e.Name[..sp] : e.Name };
        // Created in 2019 gives "FY 2019-20".
        meta.Fields["Fiscal Year"] = new() { $"FY {year}-{(year + 1) % 100:D2}" };
        // Department cycles by id mod 5; every third id gets Keywords and every eleventh the
        // Confidential tag.
        meta.Fields["Department"] = new() { Depts[id % Depts.Length] };
        if (id % 3 == 0) meta.Fields["Keywords"] = new() { "archive", $"box {id % 17}" };
        meta.Tags.Add("Records");
        if (id % 11 == 0) meta.Tags.Add("Confidential");
        return meta;
    }

    public async Task ExportAsync(LfEntry entry, ExportPart part, bool useAsync, Stream dest, CancellationToken ct, string? imageFormat = null)
    {
        // Only entry.Id is used; the stored entry supplies every other field.
        if (!_entries.TryGetValue(entry.Id, out var e))
            throw new SourceException(ErrorKind.NotFound, $"export {entry.Id}: HTTP 404 Entry not found", 404);
        // Waits 1 to 5 ms by id, plus ExportDelayMs.
        await Task.Delay(1 + e.Id % 5 + _config.ExportDelayMs, ct);

        // Persistent access denials (odd rule fires before the blanket timeout so the rule name is visible).
        if (Hash(e.Id, 1) < _config.DeniedRate)
            throw SourceException.FromRules(403, $"export {e.Id}: HTTP 403 Access denied. [9013]");
        // Both odd faults share salt 6: with OddRate 0.02, a hash of 0.005 gives the 409 and 0.015
        // the form-submission error, which has no HTTP status.
        if (Hash(e.Id, 6) < _config.OddRate / 2)
            throw SourceException.FromRules(409, $"export {e.Id}: HTTP 409 The document is checked out by user user07 and cannot be exported.");
        if (Hash(e.Id, 6) < _config.OddRate)
            throw SourceException.FromRules(0, $"background export {e.Id} Failed: Entry {e.Id} is a form submission and has no exportable representation.");

        // Transient 503s: the first two attempts fail, a seeded share keeps failing.
        if (Hash(e.Id, 2) < _config.FailureRate)
        {
            // Entries already failed by the checks above never reach this counter. Attempts 1 and
            // 2 fail and attempt 3 succeeds, unless Hash(e.Id, 3) is below 0.2, which fails every
            // attempt.
            var n = _attempts.AddOrUpdate(e.Id, 1, (_, v) => v + 1);
            if (Hash(e.Id, 3) < 0.2 || n <= 2)
                throw SourceException.FromRules(503, $"export {e.Id}: HTTP 503 Service unavailable");
        }
        // Timeout: large page images exported without a background task.
        if (part == ExportPart.Image && e.PageCount >= TimeoutPages && !useAsync)
            throw SourceException.FromRules(408, $"export {e.Id}: HTTP 408 The operation timed out");

        // Content-specific failures for page images; they are seeded, so they reproduce on retry.
        // An unreadable page fails either format; corrupt image data only breaks PDF generation.
        if (part == ExportPart.Image && Hash(e.Id, 4) < _config.ContentRate)
        {
            // Half of the content faults are unreadable pages, which fail in any format; corrupt
            // image data fails only PDF, so TIFF falls through to a normal export.
            var corruptImage = Hash(e.Id, 5) < 0.5;
            var fmt = (imageFormat ?? _imageFormat).Equals("TIFF", StringComparison.OrdinalIgnoreCase)
                ? "TIFF" : "PDF";
            if (!corruptImage)
                throw SourceException.FromRules(500, $"export {e.Id}: HTTP 500 Page 2 of the document could not be read: page file not found on volume DEFAULT [6000:0x80004005]");
            if (fmt == "PDF")
                throw SourceException.FromRules(500, $"export {e.Id}: HTTP 500 Unable to generate PDF: image data on page 1 is corrupt [6000:0x80131600]");
        }

        // Any format other than TIFF, in any case, is treated as PDF.
        var format = (imageFormat ?? _imageFormat).Equals("TIFF", StringComparison.OrdinalIgnoreCase) ? "TIFF" : "PDF";
        // The electronic-file filler is EdocSize / 500 characters capped at 8192: 1,000,000 bytes
        // give 2000; a null size gives 2.
        byte[] bytes = part == ExportPart.Edoc
            ? Encoding.UTF8.GetBytes($"MOCK ELECTRONIC FILE\nentry={e.Id}\nname={e.Name}.{e.Extension}\n" + new string('x', (int)Math.Min(8192, (e.EdocSize ?? 1000) / 500)))
            : format == "PDF"
                ? Encoding.ASCII.GetBytes($"%PDF-1.4\n% mock page export of entry {e.Id}, {e.PageCount} pages{(useAsync ? ", background task" : "")}\n%%EOF\n")
                : Encoding.ASCII.GetBytes($"II*\0 mock multi-page TIFF export of entry {e.Id}, {e.PageCount} pages\n");
        // The stream is only written to; flushing and disposing stay with the caller.
        await dest.WriteAsync(bytes, ct);
    }
    public void Dispose() { }
}
