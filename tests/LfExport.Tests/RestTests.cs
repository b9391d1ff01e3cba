/*
 * Runs the REST source against a stub API server, which is started as a separate dotnet process on
 * a free loopback port and shared by all RestTests as an xUnit class fixture. StubServer finds the
 * repository root by walking up from the test binaries. It then launches the stub with its JSON
 * repository data, waits for the first output line and kills the process tree on dispose. Each
 * test takes a fresh Harness whose config.json is the REST template pointed at this port. The test
 * then runs probe, inventory or export with the stub's password and checks the workspace files and
 * result records.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LfExport.Engine;
using LfExport.Sources;
using Xunit;

namespace LfExport.Tests;

/// <summary>The Laserfiche API stand-in (stubs/LfApiStub) on a loopback port, for the REST source.</summary>
public sealed class StubServer : IDisposable
{
    /// <summary>
    /// Set once, when the type is first used; FindRepo climbs toward the filesystem root and fails
    /// if no ancestor folder holds stubs.
    /// </summary>
    public static readonly string Repo = FindRepo();
    public int Port { get; }
    private readonly Process _p;

    public StubServer()
    {
        // Listening on port 0 lets the OS pick a free port; its number is read and the listener
        // stopped so the stub can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The stub must already be built for Debug and net10.0 at this fixed path.
        var dll = Path.Combine(Repo, "stubs/LfApiStub/bin/Debug/net10.0/LfApiStub.dll");
        _p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --data \"{Path.Combine(Repo, "stubs/LfApiStub/repository.json")}\"")
        { RedirectStandardOutput = true })!;
        // It prints one line once it listens.
        if (!_p.StandardOutput.ReadLineAsync().Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("The API stand-in did not start.");
    }

    /// <summary>A config.json for the stand-in (stubs/config.rest.json on this server's port) in the harness's folder.</summary>
    public Harness Harness(string? version = null)
    {
        var h = new Harness();
        // Every literal 5099 in the template becomes this server's port; a version swaps only the
        // exact text "Version": "v2", so that spacing must match in the template.
        var json = File.ReadAllText(Path.Combine(Repo, "stubs/config.rest.json")).Replace("5099", Port.ToString());
        if (version is not null) json = json.Replace("\"Version\": \"v2\"", $"\"Version\": \"{version}\"");
        File.WriteAllText(h.ConfigPath, json);
        return h;
    }

    private static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent!;
        return d.FullName;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not just the dotnet host.
        _p.Kill(true);
        _p.Dispose();
    }
}

/// <summary>
/// One StubServer serves every test in this class, while each test works in its own Harness
/// workspace.
/// </summary>
public class RestTests : IClassFixture<StubServer>
{
    private const string Password = "stub-pass-1";
    private readonly StubServer _stub;
    public RestTests(StubServer stub) => _stub = stub;

    [Fact]
    public async Task ProbeSignsInListsAndExportsTheSample()
    {
        using var h = _stub.Harness();
        Assert.Equal(Exit.Success, await h.Run("probe", password: Password));
        var probe = Path.Combine(h.Ws.Root, "probe");
        Assert.Contains("\"Repository\"", File.ReadAllText(Path.Combine(probe, "start_entry.json")));
        // The sample document 100 must arrive at its full 48,213 bytes.
        Assert.Equal(48_213, new FileInfo(Path.Combine(probe, "100.pdf")).Length);
    }

    [Fact]
    public async Task InventoryPagesThroughFoldersAndRecordsTheRefusedOne()
    {
        using var h = _stub.Harness();
        // Partial because one folder, HR, refuses access while the rest are listed.
        Assert.Equal(Exit.Partial, await h.Run("inventory", password: Password));
        var ws = h.Ws;
        var tops = ws.LoadTops();
        // Invoices holds 25 documents: three pages of ten.
        var invoices = tops.Single(t => t.Name == "Invoices");
        Assert.Equal(25, ws.ReadInventory(invoices.Index).Count(e => e.Kind == EntryKind.Document));
        var hr = tops.Single(t => t.Name == "HR");
        // HR's refusal is recorded once, as an AccessDenied folder error.
        Assert.Equal(ErrorKind.AccessDenied, Assert.Single(ws.ReadFolderErrors(hr.Index)).Kind);
    }

    [Fact]
    public async Task ExportTakesFilesPagesAndTheBackgroundTask()
    {
        using var h = _stub.Harness();
        Assert.Equal(Exit.Partial, await h.Run("inventory", password: Password));
        Assert.Equal(Exit.Partial, await h.Run("export", password: Password));
        var results = Workspace.ReadJsonl<ExportResult>(h.Ws.ResultsPath).ToDictionary(r => r.Id);
        // Document 100 exports its electronic file, 102 its pages as a pdf image, 103 through a
        // background task, and 401 is refused.
        Assert.Equal((ResultStatus.Exported, ExportPart.Edoc, 48_213L), (results[100].Status, results[100].Part, results[100].Bytes));
        Assert.Equal((ResultStatus.Exported, ExportPart.Image, "pdf"), (results[102].Status, results[102].Part, results[102].Ext));
        Assert.True(results[103].Async);
        Assert.Equal(ResultStatus.Exported, results[103].Status);
        Assert.Equal(ResultStatus.AccessDenied, results[401].Status);
    }

    [Fact]
    public async Task VersionOneExportsTheElectronicFile()
    {
        // Version v1 is written into the config; id 403 must still export its 777-byte electronic
        // file.
        using var h = _stub.Harness("v1");
        await h.Run("inventory", password: Password);
        await h.Run("export", password: Password);
        var r = Workspace.ReadJsonl<ExportResult>(h.Ws.ResultsPath).Single(x => x.Id == 403);
        Assert.Equal((ResultStatus.Exported, 777L), (r.Status, r.Bytes));
    }

    [Fact]
    public async Task AWrongPasswordIsASignInFailure()
    {
        using var h = _stub.Harness();
        // A rejected sign-in is a hard failure and leaves no probe output.
        Assert.Equal(Exit.HardFailure, await h.Run("probe", password: "wrong"));
        Assert.False(File.Exists(Path.Combine(h.Ws.Root, "probe", "start_entry.json")));
    }
}
