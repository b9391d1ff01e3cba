using LfExport.Util;

namespace LfExport.Engine;

/// <summary>
/// <para>
/// One enumeration of the output's files folder. It answers, per id, whether a file of the
/// expected size is there, and otherwise the length of a wrong-size file of the id's name.
/// </para>
/// <para>
/// Run rebuilds everything from the directories as they stand and never writes. It is
/// cancellable.
/// </para>
/// </summary>
public sealed class FileCheck
{
    private readonly IdSet _ok = new(1 << 20);
    private readonly Dictionary<int, long> _wrongSize = new();

    /// <summary>Files under <c>files/</c> whose names parse to an id.</summary>
    public long FilesSeen { get; private set; }

    /// <summary>Distinct exported ids with at least one file of the expected size.</summary>
    public long Verified => _ok.Count;

    /// <summary>Wall-clock time the scan took.</summary>
    public TimeSpan Elapsed { get; private set; }

    private FileCheck()
    {
    }

    public bool Ok(int id) => _ok.Contains(id);

    /// <summary>
    /// The length the id's wrong-size file has, when the id has one and no file of the
    /// expected size.
    /// </summary>
    public bool WrongSize(int id, out long length) => _wrongSize.TryGetValue(id, out length);

    public static FileCheck Run(string root, int top, ResultIndex index, int parallelism, CancellationToken ct)
    {
        var check = new FileCheck();
        var started = DateTime.UtcNow;
        var files = Path.Combine(root, "files");
        // The top number is zero-padded to three digits, e.g. 7 becomes "007".
        var topDir = Path.Combine(files, top.ToString("D3"));
        if (!Directory.Exists(files))
        {
            throw new ConfigException(
                "The exported files folder " + files + " is missing. If the output is on a " +
                "network share, check that it is connected, then run reconcile again. " +
                "Nothing was changed.");
        }

        if (!Directory.Exists(topDir))
        {
            // Nothing has been downloaded here yet: every exported id stays not verified,
            // which is true and not an error.
            check.Elapsed = DateTime.UtcNow - started;
            return check;
        }

        string[] buckets;
        try
        {
            buckets = Directory.GetDirectories(topDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw ListingFailed(topDir, ex);
        }

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(parallelism, 1, 16),
            CancellationToken = ct
        };
        var gate = new object();
        // IgnoreInaccessible is false so an unreadable bucket throws and becomes a configuration
        // error instead of silently making its ids look unverified.
        var eo = new EnumerationOptions
        {
            IgnoreInaccessible = false,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.Directory,
            BufferSize = 1 << 16
        };
        try
        {
            Parallel.ForEach(buckets, parallelOptions, bucket =>
            {
                var seenHere = new List<(int Id, string Ext, long Length)>(1024);
                foreach (var fileInfo in new DirectoryInfo(bucket).EnumerateFiles("*", eo))
                {
                    // The id is the name's text up to the first dot.
                    var name = fileInfo.Name;
                    var dot = name.IndexOf('.');
                    // Names with no dot, or starting with one, carry no id.
                    if (dot <= 0)
                    {
                        continue;
                    }

                    // Partial downloads ending in ".part" never count, even when their prefix
                    // parses as an id.
                    if (!int.TryParse(name.AsSpan(0, dot), out var id)
                        || name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    seenHere.Add((id, name[(dot + 1)..], fileInfo.Length));
                }

                // Each bucket gathers its files without locking, then merges them here, so the
                // lock is taken once per bucket.
                lock (gate)
                {
                    // Counts every file with a parseable id, exported or not.
                    check.FilesSeen += seenHere.Count;
                    foreach (var (id, ext, length) in seenHere)
                    {
                        if (!index.TryGetValue(id, out var info) || info.Status != ResultStatus.Exported)
                        {
                            continue;
                        }

                        // A missing Ext counts as "bin", so a file whose extension differs from
                        // the recorded one (case-insensitive) is ignored rather than counted as
                        // wrong-size.
                        if (!string.Equals(info.Ext ?? "bin", ext, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (info.Bytes == length)
                        {
                            check._ok.Add(id);
                            // A file of the expected size outweighs any wrong-size one.
                            check._wrongSize.Remove(id);
                        }
                        else if (!check._ok.Contains(id))
                        {
                            // Only kept while the id has no expected-size file; with several
                            // wrong-size files, the last one merged wins, and bucket order is not
                            // fixed.
                            check._wrongSize[id] = length;
                        }
                    }
                }
            });
        }
        catch (AggregateException ex) when (ex.Flatten().InnerExceptions
            .Any(inner => inner is IOException or UnauthorizedAccessException))
        {
            var cause = ex.Flatten().InnerExceptions
                .First(inner => inner is IOException or UnauthorizedAccessException);
            throw ListingFailed(topDir, cause);
        }

        check.Elapsed = DateTime.UtcNow - started;
        return check;
    }

    private static ConfigException ListingFailed(string dir, Exception ex) =>
        new(
            $"The exported files under {dir} could not be listed: {ex.Message}. Check the output folder " +
            "(if it is a network share, that it is connected), then run reconcile again. Nothing was changed.");
}
