/*
 * Keeps a binary snapshot of the result index beside results.jsonl, so the index can be reloaded
 * without rebuilding it. LoadCache checks the header against the current results file: the format,
 * the covered length and the 8 bytes just before that length. It then reads the ids, the chunked
 * records, both string tables and the error texts. The ids, records and count take effect only
 * after the trailer and the exact end of the file match. Save runs under _gate and merges the
 * sorted ids with the pending delta. It writes everything to a .tmp file, moves that file over the
 * cache, and records _savedCovered so that a later Save with nothing new returns early.
 */
using System.Runtime.InteropServices;

namespace LfExport.Engine;

/// <summary>The binary cache beside results.jsonl: header (magic, version, record size, covered length, the 8 bytes
/// before it, count), sorted ids, packed records, the extension and rule tables, error texts, trailer.</summary>
public sealed partial class ResultIndex
{
    private bool LoadCache(string cachePath, string resultsPath, out string why)
    {
        using var fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var br = new BinaryReader(fs);
        // A file shorter than the header plus the trailer cannot hold even an empty index.
        if (fs.Length < HeaderSize + Trailer.Length) { why = "too short"; return false; }
        if (!br.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic)) { why = "not a result index cache"; return false; }
        if (br.ReadInt32() != FormatVersion || br.ReadInt32() != RecordSize) { why = "another format version"; return false; }
        var covered = br.ReadInt64();
        // A results file longer than covered is accepted, because the cache only vouches for the
        // bytes up to covered.
        if (covered < 0 || new FileInfo(resultsPath).Length < covered) { why = "results.jsonl is shorter than the cache covers"; return false; }
        Span<byte> sample = stackalloc byte[8];
        SampleBefore(resultsPath, covered, sample);
        // Same length but other bytes before the covered end: the file was replaced, not appended to.
        if (!br.ReadBytes(8).AsSpan().SequenceEqual(sample)) { why = "results.jsonl was replaced since the cache was saved"; return false; }
        var n = br.ReadInt32();
        // Each record takes a 4-byte id plus RecordSize bytes, so a count that cannot fit in the
        // rest of the file is refused before any array is allocated. The long cast keeps the
        // product from overflowing an int.
        if (n < 0 || (long)n * (4 + RecordSize) > fs.Length - HeaderSize) throw new InvalidDataException("bad record count");

        // Save pads the header with zeros up to HeaderSize, so the ids always start at that
        // offset.
        fs.Seek(HeaderSize, SeekOrigin.Begin);
        var ids = new int[n];
        ReadInts(fs, ids);
        // Rounds n up to whole chunks, and only the last chunk is short: with chunks of 1024, n =
        // 2500 gives three arrays, the last of 452.
        var recs = new Packed[(n + ChunkSize - 1) >> ChunkShift][];
        for (var c = 0; c < recs.Length; c++)
        {
            recs[c] = new Packed[Math.Min(ChunkSize, n - (c << ChunkShift))];
            // Records are read as raw bytes, so the in-memory layout of Packed is the file layout.
            // ReadExactly throws if the file ends early.
            fs.ReadExactly(MemoryMarshal.AsBytes(recs[c].AsSpan()));
        }
        ReadTable(br, _ext, _extId);
        ReadTable(br, _rules, _ruleId);
        var errors = br.ReadInt32();
        // There is at most one error text per record, so the count is capped at n. A repeated id
        // overwrites the earlier text.
        if (errors < 0 || errors > n) throw new InvalidDataException("bad error count");
        for (var i = 0; i < errors; i++) { var id = br.ReadInt32(); _errors[id] = ReadString(br); }
        // Any bytes after the trailer count as damage too.
        if (!br.ReadBytes(Trailer.Length).AsSpan().SequenceEqual(Trailer) || fs.Position != fs.Length)
        { why = "the cache is cut off or damaged"; return false; }

        _ids = ids; _recs = recs; _n = n;
        Covered = covered;
        _savedCovered = covered;
        RecountAll();
        why = "";
        return true;
    }

    /// <summary>
    /// Ids are positions in the table, and the stored slots start at 1 because WriteTable omits the
    /// blank slot 0. The table must therefore already hold slot 0 before this runs. The cap at
    /// ushort.MaxValue keeps every position inside a ushort id.
    /// </summary>
    private static void ReadTable(BinaryReader br, List<string> table, Dictionary<string, ushort> ids)
    {
        var count = br.ReadInt32();
        if (count < 0 || count > ushort.MaxValue) throw new InvalidDataException("bad table size");
        for (var i = 0; i < count; i++)
        {
            var s = ReadString(br);
            table.Add(s);
            ids[s] = (ushort)(table.Count - 1);
        }
    }

    private static void WriteTable(BinaryWriter bw, List<string> table)
    {
        // Slot 0 is the blank entry every index starts with, so it is not written.
        bw.Write(table.Count - 1);
        for (var i = 1; i < table.Count; i++) WriteString(bw, table[i]);
    }

    /// <summary>Writes the merged view (sorted ids and the delta) through a temp file and a move.</summary>
    public void Save(string cachePath)
    {
        lock (_gate)
        {
            // Nothing changed since this very cache was read or written.
            if (_savedCovered == Covered && _delta.Count == 0 && File.Exists(cachePath)) return;
            // The delta keys are sorted so that Merge can produce the ids in the sorted order the
            // cache stores.
            var deltaKeys = _delta.Keys.ToArray();
            Array.Sort(deltaKeys);
            var tmp = cachePath + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            using (var bw = new BinaryWriter(fs))
            {
                bw.Write(Magic);
                bw.Write(FormatVersion);
                bw.Write(RecordSize);
                bw.Write(Covered);
                Span<byte> sample = stackalloc byte[8];
                // The sample is taken at save time, so a results.jsonl replaced later fails the
                // check in LoadCache.
                SampleBefore(_resultsPath, Covered, sample);
                bw.Write(sample);
                bw.Write(Count);
                // Zero padding up to HeaderSize matches the Seek in LoadCache.
                bw.Write(new byte[HeaderSize - fs.Position]);
                // The id pass and the record pass both walk the same sorted keys, so the i-th id
                // belongs to the i-th record. The one-element array is reused for every record.
                Merge(deltaKeys, (id, _) => bw.Write(id));
                var one = new Packed[1];
                Merge(deltaKeys, (_, p) => { one[0] = p; bw.Write(MemoryMarshal.AsBytes(one.AsSpan())); });
                WriteTable(bw, _ext);
                WriteTable(bw, _rules);
                bw.Write(_errors.Count);
                foreach (var (id, e) in _errors) { bw.Write(id); WriteString(bw, e); }
                bw.Write(Trailer);
            }
            // The cache path only ever receives a file whose writer has finished and closed it.
            File.Move(tmp, cachePath, true);
            // This is set only after the move, so a Save that throws is retried in full next time.
            _savedCovered = Covered;
        }
    }
}
