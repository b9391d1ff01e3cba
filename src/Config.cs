using System.Text.Json;
using System.Text.Json.Serialization;
using LfExport.Util;

namespace LfExport;

/// <summary>A problem with the configuration file: always stops the run with code 2.</summary>
public sealed class ConfigException : Exception
{
    public ConfigException(string message) : base(message) { }
}

/// <summary>The Laserfiche source: the Self-Hosted REST API (HTTPS + credentials).</summary>
public sealed class ApiConfig
{
    /// <summary>API Server address. Ends with /LFRepositoryAPI. https is required outside a test.</summary>
    public string BaseUrl { get; set; } = "";
    /// <summary>REST version folder.</summary>
    public string Version { get; set; } = "v2";
    /// <summary>Repository name (non-blank).</summary>
    public string RepositoryId { get; set; } = "";
    /// <summary>User name, typically DOMAIN\user or a Laserfiche username.</summary>
    public string Username { get; set; } = "";
    /// <summary>Name of the environment variable holding the password.</summary>
    public string PasswordEnv { get; set; } = "LFEXPORT_PASSWORD";
    /// <summary>Where the operator's saved password lives: Machine or User.</summary>
    public string PasswordScope { get; set; } = "User";

    /// <summary>Where the saved server token is kept.</summary>
    public string? TokenPath { get; set; }
    /// <summary>Documents per metadata page while listing.</summary>
    public int PageSize { get; set; } = 1000;
    /// <summary>Timeout for a normal request, in seconds.</summary>
    public int TimeoutSeconds { get; set; } = 300;
    /// <summary>Timeout for one document download, in minutes.</summary>
    public int DownloadTimeoutMinutes { get; set; } = 60;
    /// <summary>Timeout for an asynchronous rendition job, in minutes.</summary>
    public int AsyncTimeoutMinutes { get; set; } = 120;
    /// <summary>How long to wait for the server to come back after an outage (0 = give up at once).</summary>
    public int OutageWaitMinutes { get; set; } = 60;
    /// <summary>Give up on a connection that stops making progress for this long (minimum 1).</summary>
    public int InactivityTimeoutMinutes { get; set; } = 5;
    /// <summary>Development only: accept any server certificate. Never in production.</summary>
    public bool IgnoreTlsErrors { get; set; }
    /// <summary>Allow plain http:// (a test server without TLS). Off for production.</summary>
    public bool AllowHttp { get; set; }
    /// <summary>Use the workstation's web proxy. Off keeps direct connections.</summary>
    public bool UseSystemProxy { get; set; }
}

/// <summary>The synthetic (mock) source: same behaviours, generated locally.</summary>
public sealed class MockConfig
{
    /// <summary>Seed for deterministic generation.</summary>
    public int Seed { get; set; } = 42;
    /// <summary>How many top folders to generate.</summary>
    public int TopFolders { get; set; } = 4;
    /// <summary>Documents per top folder (the total is TopFolders x DocsPerTop).</summary>
    public int DocsPerTop { get; set; } = 150;
    /// <summary>How deep the generated tree goes.</summary>
    public int Depth { get; set; } = 6;
    /// <summary>Extra empty folders generated per top folder.</summary>
    public int ExtraFoldersPerTop { get; set; }
    /// <summary>Chance of each document failing to convert.</summary>
    public double FailureRate { get; set; } = 0.05;
    /// <summary>Chance of each document being restricted (no permission).</summary>
    public double DeniedRate { get; set; } = 0.02;
    /// <summary>Rate of shortcut entries.</summary>
    public double ShortcutRate { get; set; } = 0.05;
    /// <summary>Generation of the synthetic data.</summary>
    public int Generation { get; set; } = 1;
    /// <summary>Chance of each document having no content item.</summary>
    public double ContentRate { get; set; } = 0.02;
    /// <summary>Chance of giving a document an unusual item type.</summary>
    public double OddRate { get; set; } = 0.01;
    /// <summary>How long each mock export takes, in milliseconds (stress tests).</summary>
    public int ExportDelayMs { get; set; }
    /// <summary>How long each mock listing call takes, in milliseconds.</summary>
    public int ListDelayMs { get; set; }
}

/// <summary>
/// The configuration file: where to export from and to, and how.
/// </summary>
public sealed class AppConfig
{
    /// <summary>Laserfiche Self-Hosted REST API: 'rest' (production) | 'mock' (testing).</summary>
    public string Source { get; set; } = "rest";

    /// <summary>The folder for exported files, manifest, logs and reports.</summary>
    public string OutputRoot { get; set; } = "";

    /// <summary>Entry id of the folder to export from. 1 = the whole repository.</summary>
    public int RootEntryId { get; set; } = 1;

    /// <summary>Limit the run to these top-folder numbers or exact top-folder names. Empty = all.</summary>
    public List<string> IncludeTopFolders { get; set; } = new();
    /// <summary>Skip these top-folder numbers or exact names.</summary>
    public List<string> ExcludeTopFolders { get; set; } = new();

    /// <summary>Documents exported in parallel.</summary>
    public int Parallelism { get; set; } = 4;
    /// <summary>Folders the inventory lists in parallel.</summary>
    public int ListParallelism { get; set; } = 8;
    /// <summary>Retries of a transient failure before giving up and moving on.</summary>
    public int MaxRetries { get; set; } = 4;
    /// <summary>First retry wait in ms.</summary>
    public int RetryBaseDelayMs { get; set; } = 2000;

    /// <summary>Export mode: Auto or PreferImage.</summary>
    public string ExportMode { get; set; } = "Auto";
    /// <summary>Format of image renditions: PDF or TIFF.</summary>
    public string ImageFormat { get; set; } = "PDF";
    /// <summary>Asynchronous renditions: run when a document has at least this many pages.</summary>
    public int AsyncPageThreshold { get; set; } = 200;
    /// <summary>Also write each document's Laserfiche fields and tags next to it.</summary>
    public bool IncludeMetadata { get; set; } = true;

    /// <summary>Minimum free disk space (GB).</summary>
    public int MinFreeSpaceGB { get; set; } = 50;
    /// <summary>Limit on the length of target paths.</summary>
    public int TargetPathLimit { get; set; } = 400;
    /// <summary>How many old reports of each kind to keep (0 = keep all).</summary>
    public int ReportsKeep { get; set; } = 10;
    /// <summary>Rows per CSV file; bigger inventories are split into part files.</summary>
    public int CsvRowsPerFile { get; set; } = 1_000_000;
    /// <summary>An inventory snapshot older than this is not resumed; the run starts fresh.</summary>
    public int InventoryResumeMaxDays { get; set; } = 60;

    /// <summary>Laserfiche Self-Hosted REST API settings.</summary>
    public ApiConfig Api { get; set; } = new();
    /// <summary>Settings of the synthetic (mock) source.</summary>
    public MockConfig Mock { get; set; } = new();

    /// <summary>Location of the license token file.</summary>
    public string? LicenseFile { get; set; }
    /// <summary>Also include each document's annotations.</summary>
    public bool IncludeAnnotations { get; set; }
    /// <summary>Optional base address of the export target.</summary>
    public string? TargetBaseUrl { get; set; }
    /// <summary>Error-classification rules file for this install.</summary>
    public string? ErrorRulesFile { get; set; }
    /// <summary>Optional. Also write the debug log to a file. Off by default.</summary>
    public bool LogDebugToFile { get; set; }
    /// <summary>Optional. Off by default. When on, the reconcile after a run also refreshes the online counts.</summary>
    public bool VerifyFilesOnRun { get; set; }

    /// <summary>Config file the settings were read from (so other locations can resolve relative to it).</summary>
    [JsonIgnore]
    public string ConfigPath { get; private set; } = "";

    /// <summary>True for the synthetic (mock) source.</summary>
    public bool IsMock => Source.Trim().Equals("mock", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads, fixes up and clamps the settings. The returned object is what the run uses.</summary>
    public static AppConfig Load(string path)
    {
        // A missing file is reported as a config problem instead of an IO error.
        if (!File.Exists(path))
            throw new ConfigException($"Config file not found: {path}. Copy config.sample.json to config.json and edit it.");

        AppConfig cfg;
        try
        {
            var text = File.ReadAllText(path);
            // Deserialize returns null for a file holding the JSON literal null. An empty file
            // throws JsonException and is reported as invalid JSON.
            cfg = JsonSerializer.Deserialize<AppConfig>(text, JsonOpts.Config)
                  ?? throw new ConfigException($"Config file {path} is empty.");
        }
        catch (JsonException je)
        {
            // Only JSON errors become ConfigException. Read errors from ReadAllText pass through
            // unchanged.
            throw new ConfigException($"Config file {path} is not valid JSON: {je.Message}");
        }

        // The stored path is absolute, so relative settings resolve the same way whatever the
        // current directory is.
        cfg.ConfigPath = Path.GetFullPath(path);
        var configDir = Path.GetDirectoryName(cfg.ConfigPath)!;

        // OutputRoot is checked before it is resolved, so a blank value is never turned into the
        // config folder.
        if (string.IsNullOrWhiteSpace(cfg.OutputRoot))
            throw new ConfigException("OutputRoot is required (the folder for exported files, manifest, logs and reports).");

        // Relative paths resolve next to the config file, not the current directory.
        if (!Path.IsPathRooted(cfg.OutputRoot))
            cfg.OutputRoot = Path.GetFullPath(Path.Combine(configDir, cfg.OutputRoot));
        // LicenseFile is resolved the same way, but only when set. TokenPath and ErrorRulesFile
        // are left as written here.
        if (!String.IsNullOrWhiteSpace(cfg.LicenseFile) && !Path.IsPathRooted(cfg.LicenseFile))
            cfg.LicenseFile = Path.GetFullPath(Path.Combine(configDir, cfg.LicenseFile));

        // Clamp numbers that drive resource use.
        cfg.Parallelism = Math.Clamp(cfg.Parallelism, 1, 32);
        // PasswordScope is the one setting here that fails instead of being clamped. It is
        // compared trimmed and case-insensitively, but the stored value is left as written.
        if (!cfg.Api.PasswordScope.Trim().Equals("User", StringComparison.OrdinalIgnoreCase)
            && !cfg.Api.PasswordScope.Trim().Equals("Machine", StringComparison.OrdinalIgnoreCase))
            throw new ConfigException("Api.PasswordScope must be \"User\" or \"Machine\" (it is \"" + cfg.Api.PasswordScope + "\").");
        cfg.ListParallelism = Math.Clamp(cfg.ListParallelism, 1, 32);
        // The lower bound is 0 because 0 means keep all reports.
        cfg.ReportsKeep = Math.Clamp(cfg.ReportsKeep, 0, 10000);
        // Values below 1000 are raised to 1000, so a small setting cannot split the inventory into
        // very many part files.
        cfg.CsvRowsPerFile = Math.Clamp(cfg.CsvRowsPerFile, 1000, 50_000_000);
        cfg.InventoryResumeMaxDays = Math.Clamp(cfg.InventoryResumeMaxDays, 1, 3650);
        // A value of 0 is allowed and means no retries.
        cfg.MaxRetries = Math.Clamp(cfg.MaxRetries, 0, 10);
        // The delay is kept at 1 ms or more.
        cfg.RetryBaseDelayMs = Math.Clamp(cfg.RetryBaseDelayMs, 1, 60_000);
        // AsyncPageThreshold has only a lower bound, so a very large value keeps the asynchronous
        // path from ever being chosen by page count.
        cfg.AsyncPageThreshold = Math.Max(1, cfg.AsyncPageThreshold);
        // Negative values become 0, which turns the free-space minimum off. There is no upper
        // bound.
        cfg.MinFreeSpaceGB = Math.Max(0, cfg.MinFreeSpaceGB);
        cfg.TargetPathLimit = Math.Clamp(cfg.TargetPathLimit, 60, 1000);

        cfg.Api.PageSize = Math.Clamp(cfg.Api.PageSize, 10, 5000);
        cfg.Api.TimeoutSeconds = Math.Clamp(cfg.Api.TimeoutSeconds, 10, 3600);
        cfg.Api.DownloadTimeoutMinutes = Math.Clamp(cfg.Api.DownloadTimeoutMinutes, 1, 1440);
        cfg.Api.AsyncTimeoutMinutes = Math.Clamp(cfg.Api.AsyncTimeoutMinutes, 1, 1440);
        // A value of 0 is allowed and means give up at once after an outage.
        cfg.Api.OutageWaitMinutes = Math.Clamp(cfg.Api.OutageWaitMinutes, 0, 1440);
        // The minimum is 1, so an inactivity limit is always in force.
        cfg.Api.InactivityTimeoutMinutes = Math.Clamp(cfg.Api.InactivityTimeoutMinutes, 1, 120);

        // The rates are chances and are held to 0..1. The mock seed, counts and delays are not
        // clamped.
        cfg.Mock.FailureRate = Math.Clamp(cfg.Mock.FailureRate, 0, 1);
        cfg.Mock.DeniedRate = Math.Clamp(cfg.Mock.DeniedRate, 0, 1);
        cfg.Mock.ContentRate = Math.Clamp(cfg.Mock.ContentRate, 0, 1);
        cfg.Mock.OddRate = Math.Clamp(cfg.Mock.OddRate, 0, 1);
        cfg.Mock.ShortcutRate = Math.Clamp(cfg.Mock.ShortcutRate, 0, 1);

        return cfg;
    }

    /// <summary>Rejects bad choices and missing connection details before real work starts.</summary>
    public void Validate()
    {
        // Validate runs only for commands that reach the source, so status, reconcile and
        // reclassify accept any ImageFormat or ExportMode. Unlike Source, these values are not
        // trimmed, so " PDF" is rejected.
        if (!ImageFormat.Equals("PDF", StringComparison.OrdinalIgnoreCase) &&
            !ImageFormat.Equals("TIFF", StringComparison.OrdinalIgnoreCase))
            throw new ConfigException("ImageFormat must be PDF or TIFF.");

        if (!ExportMode.Equals("Auto", StringComparison.OrdinalIgnoreCase) && !ExportMode.Equals("PreferImage", StringComparison.OrdinalIgnoreCase))
            throw new ConfigException("ExportMode must be Auto or PreferImage.");

        // The mock source returns early, after the format and mode checks but before the API
        // checks, so it needs no address or credentials.
        var src = Source.Trim().ToLowerInvariant();
        if (src == "mock") return; // synthetic data for testing
        if (src != "rest")
            throw new ConfigException("Source must be \"rest\" or \"mock\" (found \"" + Source + "\").");

        // The address must be an absolute URI. A relative path or a bare host name fails here.
        if (string.IsNullOrWhiteSpace(Api.BaseUrl) || !Uri.TryCreate(Api.BaseUrl, UriKind.Absolute, out var url))
            throw new ConfigException("Api.BaseUrl must be the API Server address, e.g. https://lfapi.example.local/LFRepositoryAPI");
        // Without AllowHttp only https passes. The scheme check is case-insensitive.
        if (!url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && !Api.AllowHttp)
            throw new ConfigException("Api.BaseUrl must use https (the password is sent at sign-in). Set Api.AllowHttp to true only for a test server.");
        if (string.IsNullOrWhiteSpace(Api.RepositoryId))
            throw new ConfigException("Api.RepositoryId is required (the repository name).");
        if (string.IsNullOrWhiteSpace(Api.Username))
            throw new ConfigException("Api.Username is required.");
    }
}
