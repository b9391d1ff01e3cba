using System.Diagnostics;
using LfExport.Engine;
using LfExport.Licensing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LfExport.Tests;

/// <summary>A temporary folder with a config.json on the mock source, and ways to run commands in it.</summary>
public sealed class Harness : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("lfexport-test-").FullName;
    public string ConfigPath => Path.Combine(Dir, "config.json");

    /// <summary><paramref name="extra"/> is more top-level JSON settings, e.g. "\"IncludeMetadata\": false".</summary>
    public Harness(string extra = "", string mock = "")
    {
        File.WriteAllText(ConfigPath, $$"""
            { "Source": "mock", "OutputRoot": "output", "MinFreeSpaceGB": 0, "RetryBaseDelayMs": 1, "Parallelism": 2,
              "Mock": { "TopFolders": 3, "DocsPerTop": 40, "Depth": 2 {{(mock == "" ? "" : ", " + mock)}} }
              {{(extra == "" ? "" : ", " + extra)}} }
            """);
    }

    public AppConfig Cfg => AppConfig.Load(ConfigPath);
    public Workspace Ws => new(Cfg.OutputRoot);

    /// <summary>A license the test builds itself, so the licensed commands start behind the check.</summary>
    public static LicenseState License(int daysLeft = 30, int graceDays = 0) => new()
    {
        Status = daysLeft > 0 ? LicenseStatus.Valid : LicenseStatus.Expired,
        Path = "",
        Payload = new LicensePayload { Licensee = "Test", LicenseId = "T-1", ExpiresUtc = DateTime.UtcNow.AddDays(daysLeft), GraceDays = graceDays },
    };

    /// <summary>Runs a command as Program hands it on, behind the license check.</summary>
    public Task<int> Run(string cmd, CommandOptions? o = null, LicenseState? lic = null, CancellationToken ct = default, string password = "secret")
    {
        var cfg = Cfg;
        var ws = new Workspace(cfg.OutputRoot);
        ws.Ensure();
        return Commands.ExecuteAsync(cmd, o ?? new CommandOptions(), cfg, ws, lic ?? License(), () => password, ct);
    }

    /// <summary>Runs the program itself as a user does; returns its exit code and what it printed.</summary>
    public (int Code, string Output) Cli(string args, Dictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "lfexport.dll")}\" {args}")
        {
            WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        foreach (var (k, v) in env ?? new()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output.Result + error);
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
