using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LfExport.Licensing;

/// <summary>
/// A record of the last time this tool believed the clock was correct, stored outside the work folder
/// (on Windows %ProgramData%\LorroTro\LfExport\clock.dat and the same path under Local Application
/// Data; elsewhere ~/.lfexport/clock.dat), tied to the machine by the same identifier the licence uses,
/// and written with a keyed hash so that an edited or planted copy is ignored. The concern it answers is
/// simple: somebody can set the clock back so a lapsed licence looks fresh. An accidental wrong clock
/// (a dead battery followed by a real date) is refused too, with a plain message about how to let it
/// through once the clock is correct.
///
/// Besides the record, the check also looks at files this tool already wrote: results.jsonl, tops.json
/// and state.json in the manifest folder of the output folder (skipped for a network folder), so a user
/// who sets the date back cannot get past it simply by deleting the record.
/// One day of tolerance covers ordinary drift and a clock that has just changed time zone.
/// </summary>
public static class ClockGuard
{
    public readonly record struct Result(bool Ok, string Message);

    /// <summary>
    /// For example, with a record at 10:00 on day 2, 11:00 on day 1 passes (23 hours behind) and
    /// 09:00 on day 1 fails (25 hours behind).
    /// </summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromHours(24);

    /// <summary>
    /// The salt is part of the hash key. Changing it makes every existing record fail its check,
    /// and such a record is then treated as no reading.
    /// </summary>
    private static readonly byte[] Salt =
        Encoding.UTF8.GetBytes("REPLACE_WITH_CLOCK_SALT");

    /// <summary>
    /// This keeps the read, compare and write in Check together across threads. _lastWritten
    /// applies to the whole process.
    /// </summary>
    private static readonly object Gate = new();
    private static DateTime _lastWritten = DateTime.MinValue;

    /// <summary>Machine-wide location and the per-user one on Windows; the per-user file elsewhere.</summary>
    private static IEnumerable<string> StateFiles()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LorroTro", "LfExport", "clock.dat");
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LorroTro", "LfExport", "clock.dat");
        }
        else
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".lfexport", "clock.dat");
        }
    }

    /// <summary>The key for the record's hash: the salt and this machine's identity.</summary>
    private static byte[] Key() =>
        SHA256.HashData(Salt.Concat(Encoding.UTF8.GetBytes(MachineIdentity.Get())).ToArray());

    /// <summary>
    /// A record is "ticks|HEX". The key includes the machine identity, so a record copied from
    /// another machine fails this check.
    /// </summary>
    private static string Mac(string ticks)
        => Convert.ToHexString(HMACSHA256.HashData(Key(), Encoding.UTF8.GetBytes(ticks)));

    /// <summary>The latest time any of the records this tool wrote says the clock was true. Files that
    /// do not exist, cannot be read by this user, or fail their check count as no reading.</summary>
    private static DateTime ReadLastSeen(out string file)
    {
        var best = DateTime.MinValue;
        file = "";
        foreach (var candidate in StateFiles())
        {
            try
            {
                if (!File.Exists(candidate)) continue;
                var parts = File.ReadAllText(candidate).Trim().Split('|');
                // NumberStyles.None accepts digits only, with no sign or spaces.
                if (parts.Length != 2 || !long.TryParse(parts[0],
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var ticks))
                    continue;
                // The stored hex must match exactly, including its upper case.
                if (!CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(Mac(parts[0])), Encoding.ASCII.GetBytes(parts[1])))
                    continue;
                // The DateTime constructor throws outside this range.
                if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) continue;
                var seen = new DateTime(ticks, DateTimeKind.Utc);
                if (seen > best) { best = seen; file = candidate; }
            }
            catch { /* unreadable record; try the next location */ }
        }
        return best;
    }

    private static void WriteLastSeen(DateTime nowUtc)
    {
        var ticks = nowUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var line = ticks + "|" + Mac(ticks);
        // Each location is written on its own, so a refused one does not stop the next.
        foreach (var candidate in StateFiles())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(candidate)!);
                File.WriteAllText(candidate, line);
            }
            catch { /* refused or read-only; the next location may still take it */ }
        }
    }

    /// <summary>The newest write time of this tool's manifest files in the output folder; none for a network folder.</summary>
    private static DateTime NewestOutputWrite(string root, out string file)
    {
        file = "";
        if (string.IsNullOrEmpty(root)) return DateTime.MinValue;
        try
        {
            var drive = Path.GetPathRoot(root);
            // UNC paths and mapped network drives are skipped, since their times may come from
            // another machine's clock.
            if (root.StartsWith(@"\\", StringComparison.Ordinal)
                || (!string.IsNullOrEmpty(drive) && new DriveInfo(drive).DriveType == DriveType.Network))
                return DateTime.MinValue;
        }
        catch { /* unknown volume type: read the files anyway */ }
        var best = DateTime.MinValue;
        foreach (var name in new[] { "results.jsonl", "tops.json", "state.json" })
        {
            try
            {
                var fi = new FileInfo(Path.Combine(root, "manifest", name));
                if (fi.Exists && fi.LastWriteTimeUtc > best) { best = fi.LastWriteTimeUtc; file = fi.FullName; }
            }
            catch { /* unreadable; ignore */ }
        }
        return best;
    }

    /// <summary>
    /// Returns Ok unless the clock is behind the last recorded time by more than a day, or the
    /// output folder already holds a file this tool wrote more than a day later than now. In both cases
    /// the fix is the same: put the clock right, and the run goes ahead. Moving the output folder
    /// (backup disk, another machine or a fresh checkout) therefore still needs a correct clock.
    /// </summary>
    public static Result Check(string outputRoot, DateTime nowUtc)
    {
        lock (Gate)
        {
            var last = ReadLastSeen(out var lastFile);
            // This applies only when a valid record exists. MinValue means there is nothing to
            // compare against.
            if (last > DateTime.MinValue && nowUtc < last - Tolerance)
                return new Result(false,
                    $"The system clock ({nowUtc:yyyy-MM-dd HH:mm} UTC) is behind the last time this tool ran " +
                    $"({last:yyyy-MM-dd HH:mm} UTC, recorded in {lastFile}). " +
                    $"If the clock is now correct, the earlier run happened with a wrong clock. " +
                    $"To reset: close lfexport, delete {string.Join(" and ", StateFiles())}, then start again. " +
                    $"Exported files, the manifest and the reports are not affected. " +
                    $"LorroTro, LLC can help if the message comes back.");

            var res = NewestOutputWrite(outputRoot, out var resFile);
            if (res > DateTime.MinValue && nowUtc < res - Tolerance)
                return new Result(false,
                    $"The system clock ({nowUtc:yyyy-MM-dd HH:mm} UTC) is behind a file this tool already " +
                    $"wrote ({resFile}, {res:yyyy-MM-dd HH:mm} UTC). Correct the clock, or if the output " +
                    $"folder was copied from another machine, check that machine's clock.");

            // Only a forward move is recorded, so a clock slightly behind never lowers the record.
            // The one-minute gap limits writes within one process.
            if (nowUtc > last && nowUtc - _lastWritten > TimeSpan.FromMinutes(1))
            {
                WriteLastSeen(nowUtc);
                _lastWritten = nowUtc;
            }
            return new Result(true, "");
        }
    }
}
