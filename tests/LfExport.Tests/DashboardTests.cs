using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LfExport.Ui;
using LfExport.Util;
using Xunit;

namespace LfExport.Tests;

/// <summary>The dashboard's API over HTTP on a loopback port, as the page drives it.</summary>
public class DashboardTests
{
    [Fact]
    public async Task ApiNeedsKeySavesSettingsAndRunsStatus()
    {
        using var h = new Harness("\"ExcludeTopFolders\": [ \"Smith, John\" ]");
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var cts = new CancellationTokenSource();
        var server = Dashboard.RunAsync(h.ConfigPath, new Args(["ui", "--no-browser", "--port", port.ToString()]), cts.Token);
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };

        // The page needs no key; the key is in the link the dashboard prints.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/")).StatusCode);
        var key = Regex.Matches(JsonSerializer.Serialize(Log.Recent()), @"\?key=([\w-]+)").Last().Groups[1].Value;
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/api/state")).StatusCode);
        http.DefaultRequestHeaders.Add("X-LfExport", key);

        var state = await http.GetStringAsync("/api/state");
        Assert.Contains("\"license\":{\"state\":", state);
        Assert.Contains("\"config\":{\"source\":\"mock\"", state);

        async Task<string> Post(string path, string json) =>
            await (await http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
        Assert.Contains("\"ok\":true", await Post("/api/config", "{\"parallelism\":3}"));
        Assert.Contains("\"Parallelism\": 3", File.ReadAllText(h.ConfigPath));
        // The page sends each list back as it showed it: a name holding a comma stays whole.
        Assert.Contains("\"ok\":true", await Post("/api/config", "{\"excludeTopFolders\":\"Smith, John\"}"));
        Assert.Equal(["Smith, John"], h.Cfg.ExcludeTopFolders);

        Assert.Contains("\"ok\":true", await Post("/api/start", "{\"command\":\"status\"}"));
        JsonElement p;
        var deadline = DateTime.UtcNow.AddSeconds(30);
        do
        {
            Assert.True(DateTime.UtcNow < deadline, "status did not finish");
            await Task.Delay(100);
            p = JsonDocument.Parse(await http.GetStringAsync("/api/state")).RootElement.GetProperty("progress");
        } while (p.GetProperty("running").GetBoolean() || p.GetProperty("command").GetString() != "status");
        Assert.Equal(0, p.GetProperty("exitCode").GetInt32());

        // Without an output folder the config does not load, yet the form shows what the file holds.
        File.WriteAllText(h.ConfigPath, File.ReadAllText(h.ConfigPath).Replace("\"OutputRoot\"", "\"Unused\""));
        Assert.Contains("\"excludeTopFolders\":\"Smith, John\"", await http.GetStringAsync("/api/config"));

        cts.Cancel();
        Assert.Equal(0, await server);
    }
}
