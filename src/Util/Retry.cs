using LfExport.Sources;

namespace LfExport.Util;

public static class Retry
{
    /// <summary>
    /// Runs <paramref name="action"/>, trying a transient failure again up to MaxRetries times with a
    /// doubling wait. An outage is not retried: the source has already waited it out.
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<Task<T>> action, AppConfig cfg, string what, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await action();
            }
            catch (SourceException ex) when (!ex.Outage && attempt < cfg.MaxRetries
                                             && ex.Kind is ErrorKind.Transient or ErrorKind.Timeout or ErrorKind.Unreachable)
            {
                var wait = TimeSpan.FromMilliseconds(cfg.RetryBaseDelayMs * Math.Pow(2, attempt));
                Log.Debug($"Retry {attempt + 1}/{cfg.MaxRetries} to {what} in {wait.TotalSeconds:N1}s: {ex.Message}");
                await Task.Delay(wait, ct);
            }
        }
    }
}

/// <summary>A set of non-negative ints held as a bitmap in chunks, for millions of entry ids.</summary>
public sealed class IdSet
{
    private readonly int _chunkBits;
    private readonly List<ulong[]?> _chunks = new();

    public IdSet(int capacity) => _chunkBits = Math.Max(64, capacity);

    public int Count { get; private set; }

    /// <summary>True when <paramref name="id"/> was not in the set yet.</summary>
    public bool Add(int id)
    {
        var c = id / _chunkBits;
        while (_chunks.Count <= c) _chunks.Add(null);
        var chunk = _chunks[c] ??= new ulong[(_chunkBits + 63) / 64];
        var bit = id % _chunkBits;
        var mask = 1UL << (bit & 63);
        if ((chunk[bit >> 6] & mask) != 0) return false;
        chunk[bit >> 6] |= mask;
        Count++;
        return true;
    }

    public bool Contains(int id)
    {
        var c = id / _chunkBits;
        if (id < 0 || c >= _chunks.Count || _chunks[c] is not { } chunk) return false;
        var bit = id % _chunkBits;
        return (chunk[bit >> 6] & (1UL << (bit & 63))) != 0;
    }

    public void Clear()
    {
        _chunks.Clear();
        Count = 0;
    }

    public IEnumerable<int> Ascending()
    {
        for (var c = 0; c < _chunks.Count; c++)
        {
            if (_chunks[c] is not { } chunk) continue;
            for (var w = 0; w < chunk.Length; w++)
                for (var b = 0; b < 64; b++)
                    if ((chunk[w] & (1UL << b)) != 0) yield return c * _chunkBits + w * 64 + b;
        }
    }
}

public static class SpName
{
    private const string Refused = "\"*:<>?/\\|";

    /// <summary>One folder or file name made safe for SharePoint; the length is left to TargetPaths.</summary>
    public static string Segment(string name)
    {
        var chars = name.Select(ch => char.IsControl(ch) || Refused.Contains(ch) ? '_' : ch).ToArray();
        var s = new string(chars).TrimStart(' ').TrimEnd(' ', '.');
        return s.Length == 0 ? "_" : s;
    }
}
