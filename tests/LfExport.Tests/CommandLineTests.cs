/*
 * Runs the lfexport program through Harness.Cli and checks the exit codes and printed text of the
 * commands that work without a license. Between them the tests pin down these codes: 0 for help,
 * version, the machine id, the password commands and schedule; 2 for usage mistakes; 3 when a
 * valid license is needed; 6 when a run falls outside its window. Each test uses its own Harness,
 * disposed at the end.
 */
using LfExport.Engine;
using Xunit;

namespace LfExport.Tests;

/// <summary>The commands a user runs without a license, through the program itself.</summary>
public class CommandLineTests
{
    [Fact]
    public void HelpAndVersion()
    {
        using var h = new Harness();
        var help = h.Cli("help");
        Assert.Equal(0, help.Code);
        Assert.Contains("Usage: lfexport <command>", help.Output);
        Assert.Equal(0, h.Cli("--help").Code);
        var version = h.Cli("version");
        Assert.Equal(0, version.Code);
        Assert.Matches(@"^lfexport \d+\.\d+\.\d+", version.Output);
    }

    [Fact]
    public void LicenseWithoutKeyInBuild()
    {
        using var h = new Harness();
        var lic = h.Cli("license --config config.json");
        Assert.Equal(3, lic.Code);
        Assert.Contains("Status       : NoKeyInBuild", lic.Output);
        var id = h.Cli("license --machine-id");
        Assert.Equal(0, id.Code);
        // The machine id is two or more groups of four uppercase hex digits joined by dashes.
        Assert.Matches(@"^[0-9A-F]{4}(-[0-9A-F]{4})+", id.Output.Trim());
    }

    [Fact]
    public void PasswordSaveShowClear()
    {
        using var h = new Harness();
        Assert.Contains("No password is saved", h.Cli("password --config config.json").Output);
        // The password arrives through the LFEXPORT_PASSWORD environment variable, and the next
        // assertion checks that it is not stored as plain text.
        var save = h.Cli("password --save --config config.json", new() { ["LFEXPORT_PASSWORD"] = "pw-1" });
        Assert.Equal(0, save.Code);
        Assert.True(File.Exists(Path.Combine(h.Dir, "password.dat")));
        Assert.DoesNotContain("pw-1", File.ReadAllText(Path.Combine(h.Dir, "password.dat")));
        Assert.DoesNotContain("No password is saved", h.Cli("password --config config.json").Output);
        Assert.Contains("Saved password removed", h.Cli("password --clear --config config.json").Output);
        Assert.False(File.Exists(Path.Combine(h.Dir, "password.dat")));
    }

    [Fact]
    public void RunIsRefusedWithoutLicenseAndScheduleShowsIt()
    {
        using var h = new Harness();
        var run = h.Cli("run --config config.json");
        Assert.Equal(3, run.Code);
        Assert.Contains("needs a valid license", run.Output);
        var schedule = h.Cli("schedule --config config.json");
        Assert.Equal(0, schedule.Code);
        Assert.Contains("this is not Windows", schedule.Output);
        // Besides refusing on this platform, schedule reports the exit code a run would end with.
        Assert.Contains("exit code 3", schedule.Output, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void MistakesEndWithExitTwo()
    {
        using var h = new Harness();
        var unknown = h.Cli("exprot --config config.json");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Unknown command \"exprot\"", unknown.Output);
        var missing = h.Cli("status --config nowhere.json");
        Assert.Equal(2, missing.Code);
        Assert.Contains("Config file not found", missing.Output);
        // --from given without --until is a usage mistake.
        var fromAlone = h.Cli("run --from=01:00 --config config.json");
        Assert.Equal(2, fromAlone.Code);
    }

    [Fact]
    public void OutsideTheRunWindowNothingChanges()
    {
        using var h = new Harness();
        var now = DateTime.Now;
        // The window starts two hours from now, so now is always outside it. Even near midnight it
        // holds: at 22:30 the window is 00:30 to 01:30.
        var r = h.Cli($"run --from={now.AddHours(2):HH:mm} --until {now.AddHours(3):HH:mm} --config config.json");
        Assert.Equal(6, r.Code);
        Assert.Contains("Outside the run window", r.Output);
        // No state.json shows the run stopped before writing anything to the manifest.
        Assert.False(File.Exists(Path.Combine(h.Ws.ManifestDir, "state.json")));
    }
}
