using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LfExport.Engine;

namespace LfExport.Util;

/// <summary>
/// What the last run did, written where a person will find it: <c>manifest/last_run.json</c> for the dashboard and
/// <c>reports/last_run.txt</c> for a person opening the folder. Without it, a finished run left the program's
/// own files and no way to read what happened; the result said only what failed, never how much ran. Written at
/// the end of every run that reaches a documented outcome.
/// </summary>
public sealed class RunSummary
{
    [JsonPropertyName("command")] public string Command { get; set; } = "";
    /// <summary>
    /// Null when the snapshot had no start; Text then shows a blank start and a zero duration.
    /// </summary>
    [JsonPropertyName("startedUtc")] public DateTime? StartedUtc { get; set; }
    [JsonPropertyName("finishedUtc")] public DateTime FinishedUtc { get; set; }
    /// <summary>
    /// -1 when the snapshot carried no exit code; Text shows the generic error line for it.
    /// </summary>
    [JsonPropertyName("exitCode")] public int ExitCode { get; set; }
    [JsonPropertyName("phase")] public string Phase { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("processed")] public long Processed { get; set; }
    [JsonPropertyName("exported")] public long Exported { get; set; }
    /// <summary>
    /// Sum of denied, failed, not-found, content and unclassified documents from the snapshot.
    /// </summary>
    [JsonPropertyName("issues")] public long Issues { get; set; }
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("inventoryFolders")] public long InventoryFolders { get; set; }
    [JsonPropertyName("inventoryDocuments")] public long InventoryDocuments { get; set; }
    [JsonPropertyName("unattended")] public bool Unattended { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("machine")] public string Machine { get; set; } = "";

    public static string JsonPath(Workspace ws) => Path.Combine(ws.ManifestDir, "last_run.json");
    public static string TextPath(Workspace ws) => Path.Combine(ws.ReportsDir, "last_run.txt");

    /// <summary>Builds the summary from the progress counters and the finish reason.</summary>
    public static RunSummary From(ProgressSnapshot s, bool unattended) => new()
    {
        Command = s.Command, StartedUtc = s.StartedUtc, FinishedUtc = DateTime.UtcNow,
        ExitCode = s.ExitCode ?? -1, Phase = s.Phase, Message = s.Message,
        Processed = s.Processed, Exported = s.Exported,
        Issues = s.Denied + s.Failed + s.NotFound + s.Content + s.Unclassified,
        Bytes = s.Bytes, InventoryFolders = s.InventoryFolders, InventoryDocuments = s.InventoryDocuments,
        Unattended = unattended, Version = AppInfo.Version, Machine = Environment.MachineName,
    };

    /// <summary>Writes both files atomically. Best effort: a failure is logged and never changes a run's outcome.</summary>
    public static void Write(Workspace ws, RunSummary s)
    {
        try
        {
            Directory.CreateDirectory(ws.ManifestDir);
            Directory.CreateDirectory(ws.ReportsDir);
            // Temp file and move, so the dashboard never reads half-written JSON.
            string tmp = JsonPath(ws) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, JsonOpts.Pretty));
            File.Move(tmp, JsonPath(ws), overwrite: true);
            // Written without a byte-order mark and not through a temp file.
            File.WriteAllText(TextPath(ws), s.Text(), new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("The run summary could not be written: " + e.Message); }
    }

    /// <summary>The last summary, or <c>null</c> when no run has finished yet.</summary>
    public static RunSummary? Read(Workspace ws)
    {
        // A missing, unreadable or malformed file all give null, so the caller cannot tell them
        // apart.
        try { return File.Exists(JsonPath(ws)) ? JsonSerializer.Deserialize<RunSummary>(File.ReadAllText(JsonPath(ws)), JsonOpts.Config) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>The plain text a person reads: what ran, when, how long, what it did, what to do next.</summary>
    public string Text()
    {
        var sb = new StringBuilder();
        TimeSpan dur = StartedUtc is DateTime st ? FinishedUtc - st : TimeSpan.Zero;
        sb.AppendLine($"LF Export Utility {Version}: last run on {Machine}");
        sb.AppendLine($"Command:   {Command}{(Unattended ? " (unattended)" : "")}");
        // Hours are not capped at 24: a run of 26 hours 5 minutes shows "26h 05m". Times are shown
        // in local time.
        sb.AppendLine($"Started:   {StartedUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}   Finished: {FinishedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}   Duration: {(int)dur.TotalHours}h {dur.Minutes:D2}m");
        sb.AppendLine($"Outcome:   {Phase} (exit code {ExitCode}). {Message}");
        // The inventory line appears only when an inventory counted something.
        if (InventoryFolders > 0 || InventoryDocuments > 0)
            sb.AppendLine($"Inventory: {InventoryFolders:N0} folders, {InventoryDocuments:N0} documents listed");
        // Bytes are divided by 2^30: 3,221,225,472 bytes shows as 3.00 GB.
        sb.AppendLine($"Export:    {Processed:N0} documents processed, {Exported:N0} exported ({Bytes / (double)(1 << 30):N2} GB), {Issues:N0} with issues");
        sb.AppendLine();
        // Codes not listed, including -1, fall to the generic error line.
        sb.AppendLine(ExitCode switch
        {
            Exit.Success => "Everything that was due has been done.",
            Exit.Partial => "Some documents were not exported: open the latest report for the list and what to do.",
            Exit.Paused => "Stopped at the end of the time window; the next scheduled run continues where this one stopped.",
            Exit.Cancelled => "Stopped by the operator; the next run continues where this one stopped.",
            Exit.LicenseError => "Stopped by the license: contact Contoso Services.",
            Exit.NoWork => "A configuration problem stopped the run: see the log.",
            _ => "The run ended with an error: see the log.",
        });
        return sb.ToString();
    }
}
