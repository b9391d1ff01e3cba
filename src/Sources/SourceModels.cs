using System.Text.Json.Serialization;
using LfExport.Engine;

namespace LfExport.Sources;

/// <summary>Normalized LF entry. <see cref="Path"/> is filled by traversal (forward slashes, no leading slash).</summary>
public sealed class LfEntry
{
    /// <summary>
    /// Serialized under these short keys; changing one stops earlier JSON from binding to that
    /// property.
    /// </summary>
    [JsonPropertyName("id")] public int Id { get; set; }
    /// <summary>
    /// 0 for the root.
    /// </summary>
    [JsonPropertyName("pid")] public int ParentId { get; set; }
    [JsonPropertyName("k")] public EntryKind Kind { get; set; }
    [JsonPropertyName("n")] public string Name { get; set; } = "";
    [JsonPropertyName("ext")] public string? Extension { get; set; }
    [JsonPropertyName("mime")] public string? MimeType { get; set; }
    [JsonPropertyName("pg")] public int PageCount { get; set; }
    [JsonPropertyName("ed")] public bool HasEdoc { get; set; }
    [JsonPropertyName("sz")] public long? EdocSize { get; set; }
    [JsonPropertyName("tpl")] public string? Template { get; set; }
    [JsonPropertyName("vol")] public string? Volume { get; set; }
    [JsonPropertyName("by")] public string? Creator { get; set; }
    [JsonPropertyName("c")] public DateTimeOffset? Created { get; set; }
    [JsonPropertyName("m")] public DateTimeOffset? Modified { get; set; }
    [JsonPropertyName("co")] public bool CheckedOut { get; set; }
    /// <summary>
    /// Set only for shortcuts.
    /// </summary>
    [JsonPropertyName("tgt")] public int? TargetId { get; set; }
    /// <summary>
    /// A fresh entry from a source has an empty path until traversal fills it in.
    /// </summary>
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("top")] public int Top { get; set; }

    /// <summary>
    /// A shallow copy is fully independent here because every property is a value type or a string.
    /// </summary>
    public LfEntry Clone() => (LfEntry)MemberwiseClone();
}

/// <summary>Searchable fields and tags of one entry.</summary>
public sealed class EntryMetadata
{
    [JsonPropertyName("id")] public int Id { get; set; }
    /// <summary>
    /// A field can hold several values, so each maps to a list.
    /// </summary>
    [JsonPropertyName("fields")] public Dictionary<string, List<string>> Fields { get; set; } = new();
    [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();
}

/// <summary>Typed failure from a source adapter. <see cref="Outage"/> means the whole server is unreachable, not this item.</summary>
public sealed class SourceException : Exception
{
    public ErrorKind Kind { get; }
    /// <summary>
    /// Null when there was no HTTP response.
    /// </summary>
    public int? HttpStatus { get; }
    /// <summary>Name of the error rule that classified this, when there is one.</summary>
    public string? RuleName { get; init; }
    public bool Outage { get; init; }

    public SourceException(ErrorKind kind, string message, int? httpStatus = null, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        HttpStatus = httpStatus;
    }

    /// <summary>The common case: build from a failed response and let the rules classify it.</summary>
    public static SourceException FromRules(int status, string message, string? body = null)
    {
        // Without a body, the message itself is classified.
        var (kind, rule) = ErrorRules.Current.Classify(status, body ?? message);
        // RuleName stays null when no rule matched.
        return new SourceException(kind, message, status > 0 ? status : null) { RuleName = rule?.Name };
    }
}

/// <summary>A local filesystem write failed; client-side, nothing to do with the server.</summary>
public sealed class LocalIOException : Exception
{
    public bool DiskFull { get; }
    public LocalIOException(IOException inner) : base(inner.Message, inner)
    {
        // Disk full on Windows (112 and 39) and ENOSPC on Unix (28). Only the low 16 bits of
        // HResult carry the code.
        const int ErrorDiskFull = 112, ErrorHandleDiskFull = 39, NoSpace = 28;
        DiskFull = (inner.HResult & 0xFFFF) is ErrorDiskFull or ErrorHandleDiskFull or NoSpace
            || inner.Message.Contains("space", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The source adapter abstraction: everything the phases need from a recordkeeping system.</summary>
public interface ISource : IDisposable
{
    string Describe { get; }
    Task<LfEntry> GetEntryAsync(int id, CancellationToken ct);
    Task<string> GetEntryRawAsync(int id, CancellationToken ct);
    /// <summary>Immediate children of a folder, all pages. <see cref="ListChildrenPagedAsync"/> is the incremental form.</summary>
    Task<List<LfEntry>> ListChildrenAsync(int folderId, CancellationToken ct);
    /// <summary>Lists a folder one page at a time so the caller can checkpoint without holding the
    /// whole folder. This default hands the whole listing over as a single page; adapters that can
    /// page override it.</summary>
    public async Task ListChildrenPagedAsync(int folderId, Func<IReadOnlyList<LfEntry>, CancellationToken, Task> onPage, CancellationToken ct)
    {
        // Even an empty folder produces one onPage call, with an empty list.
        var all = await ListChildrenAsync(folderId, ct);
        await onPage(all, ct);
    }
    Task<EntryMetadata> GetMetadataAsync(int id, CancellationToken ct);
    /// <summary>Streams the chosen part into <paramref name="destination"/>.</summary>
    Task ExportAsync(LfEntry entry, ExportPart part, bool useAsync, Stream destination, CancellationToken ct, string? imageFormat = null);
}
