using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LfExport.Engine;
using LfExport.Licensing;
using LfExport.Ops;
using LfExport.Util;

namespace LfExport.Ui;

/// <summary>
/// A local web dashboard: <c>lfexport ui</c> starts a tiny HTTP server bound to
/// <c>localhost</c> that serves one page (dashboard.html) and a small JSON API. Everything the
/// console shows is available from the page (log lines appear live, Ctrl+C becomes the Stop
/// button), plus a settings editor, report links and the scheduled-task controls.
/// <para>The server speaks plain HTTP on loopback only (no TLS: anything that is not a loopback
/// request is refused), every API call except the page itself requires the per-run secret printed
/// in the console banner, and only one command runs at a time, exactly as in the console.</para></summary>
public static partial class Dashboard
{
    private static readonly object Gate = new();
    /// <summary>
    /// Per-run secret, generated with a CSPRNG and embedded in the URL the console prints (and the
    /// one the command opens). Every request except the page itself must carry it (a query
    /// parameter, or the X-LfExport header the page's script adds), so a page on any other origin
    /// cannot drive the API.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    const long MaxBody = 64 * 1024;                      // requests are tiny; refuse more
    static Args _args = new([]);
    static string _configPath = "";
    static string? _password;                            // typed into the dashboard (memory only)
    static Task<int>? _job;
    static CancellationTokenSource? _jobCts;
    static string? _lastError;                           // why the last start was refused

    // Manifest-derived aggregates for the status panel. /api/state always answers from cache and
    // a background task refreshes the totals when they are marked stale or the results/tops
    // files changed.
    static List<StatusRow>? _overview;
    static DateTime _overviewUtc;
    static bool _overviewRefreshing;
    static bool _overviewStale = true;                   // start and job end always refresh
    static string? _overviewKey;                         // results/tops change-detection key
    static string? _lastSeenKey;                         // key at the last background pass
    static DateTime _keyCheckedUtc;
    static readonly TimeSpan KeyCheckInterval = TimeSpan.FromSeconds(5);

    // The currently configured schedule (null = not known yet, read lazily so the page is instant)
    static ScheduleInfo? _schedule;
    static DateTime _scheduleUtc;
    static bool _scheduleRefreshing;
    static int _scheduleGen;                             // bumps on every local schedule change

    // Slow-changing inputs for /api/state (config, license, last run, reports, password sources),
    // cached instead of being recomputed per poll.
    sealed class IdleViews
    {
        public AppConfig? Cfg;
        public string? CfgError;
        public object? License;                          // anonymous {state,message,canStart,path,licensee,project,expiresUtc,daysLeft}
        public RunSummary? LastRun;
        public RunState? State;
        public List<object> Reports = [];
        public string SavedPassword = "";
        public bool HasEnvPassword;
        public bool HasSavedPassword;
    }
    static readonly object ViewsGate = new();
    static IdleViews? _views;
    static DateTime _viewsUtc;
    static readonly TimeSpan ViewsTtl = TimeSpan.FromSeconds(10);

    private static string? _page;
    static string Page()
    {
        // Two first requests racing here both read the same resource, so whichever assignment
        // wins, the page is identical.
        if (_page != null) return _page;
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        using var stream = asm.GetManifestResourceStream("LfExport.dashboard.html")
            ?? throw new InvalidOperationException("dashboard.html is missing from the build.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return _page = reader.ReadToEnd();
    }

    /// <summary>Serve until cancelled (Ctrl+C), then shut down: a run started from here is asked
    /// to stop the same way the console's Ctrl+C asks it.</summary>
    public static async Task<int> RunAsync(string configPath, Args a, CancellationToken ct)
    {
        _args = a;
        // Without an explicit path, config.json is expected next to the executable.
        _configPath = configPath ?? Path.Combine(AppContext.BaseDirectory, "config.json");
        // Anything missing, non-numeric or outside 1..65535 falls back to 8765.
        var port = int.TryParse(a.Get("port"), out var p) && p is > 0 and < 65536 ? p : 8765;
        var prefix = $"http://localhost:{port}/";

        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        try { listener.Start(); }
        catch (HttpListenerException ex)
        {
            Log.Error($"The dashboard cannot listen on {prefix}: {ex.Message}. Try another port (--port 8766) or close the program using it.");
            return Exit.HardFailure;
        }

        var url = $"{prefix}?key={Key}";
        Log.Info($"LF Export Utility {Program.Version} dashboard: {url}");
        Log.Info("This machine only. Keep this window open while a run is in progress; closing it stops the run cleanly. To reopen the page, use the link above (the key is required).");
        if (!a.Has("no-browser"))
            OpenBrowser(url);

        // Stopping the listener is what unblocks the pending GetContextAsync when Ctrl+C arrives.
        using var reg = ct.Register(() => { try { listener.Stop(); } catch { } });
        try
        {
            var fails = 0;
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) when (ct.IsCancellationRequested) { break; }  // our Stop unblocked it
                catch (HttpListenerException ex)
                {
                    // Back off briefly and give up after repeated failures.
                    if (++fails >= 20) { Log.Error($"The dashboard listener keeps failing ({ex.Message}); closing."); break; }
                    await Task.Delay(250, ct);
                    continue;
                }
                catch (ObjectDisposedException) { break; }
                // Only consecutive failures count. Twenty in a row with 250 ms between them gives
                // up after about 5 s of continuous errors.
                fails = 0;
                // Each request is handled on its own task so a slow report download cannot hold up
                // the accept loop. HandleAsync catches all exceptions itself, so nothing is lost
                // unobserved.
                _ = Task.Run(() => HandleAsync(ctx));
            }
        }
        finally
        {
            // Copied once, so the completion check and the await refer to the same task.
            var running = _job;
            if (running is { IsCompleted: false })
            {
                // The process is closing: stop the run cleanly the same way Ctrl+C does, and wait
                // for it to finish saving its progress.
                Log.Warn("Dashboard closing: stopping the current run and saving progress...");
                _jobCts?.Cancel();
                // The listener is closed only after the run has finished saving its progress.
                // Exceptions from the run are swallowed because the dashboard is closing either
                // way.
                try { await running; } catch { }
            }
            try { listener.Close(); } catch { }
        }
        return Exit.Success;
    }

    static async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            // The listener is bound to localhost; this check refuses anything that still did not
            // come from the loopback interface.
            var remote = req.RemoteEndPoint;
            // Second check on top of the localhost binding. A request whose remote address is not
            // loopback gets 403 before the key is even looked at.
            if (remote != null && !IPAddress.IsLoopback(remote.Address))
            {
                await SendAsync(res, 403, "text/plain", "This dashboard is for the local machine only.");
                return;
            }

            var path = req.Url?.AbsolutePath ?? "/";

            // The page itself is served without the key; everything else is the authenticated API
            if (req.HttpMethod == "GET" && path == "/")
            {
                await SendAsync(res, 200, "text/html; charset=utf-8", Page());
                return;
            }
            // The header is preferred over the query string. A request with neither presents "",
            // which never equals the 32-character key.
            if (!KeyOk(req.Headers["X-LfExport"] ?? req.QueryString["key"] ?? ""))
            {
                await JsonAsync(res, 403, new { error = "This page was opened without its key. Use the link printed in the lfexport console window." });
                return;
            }
            if (req.HttpMethod == "GET" && path == "/api/state")
            {
                await JsonAsync(res, 200, State());
                return;
            }
            if (req.HttpMethod == "GET" && path == "/api/config")
            {
                await JsonAsync(res, 200, ConfigView());
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/reports/", StringComparison.Ordinal))
            {
                // Strips the 9-character "/reports/" prefix. For example, "/reports/a/report.html"
                // becomes "a/report.html".
                await ReportFileAsync(res, path[9..]);
                return;
            }

            if (req.HttpMethod == "POST")
            {
                if (req.ContentLength64 > MaxBody)
                {
                    await JsonAsync(res, 413, new { error = "Request too large." });
                    return;
                }
                using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
                // Read at most MaxBody+1 chars regardless of the declared length (Content-Length
                // can be absent or lie), then refuse anything over the limit.
                var buf = new char[MaxBody + 1];
                var got = 0;
                while (got < buf.Length)
                {
                    var n = await reader.ReadAsync(buf, got, buf.Length - got);
                    if (n == 0) break;
                    got += n;
                }
                if (got > MaxBody)
                {
                    await JsonAsync(res, 413, new { error = "Request too large." });
                    return;
                }
                var body = new string(buf, 0, got);
                switch (path)
                {
                    case "/api/start":
                        await JsonAsync(res, 200, Start(body));
                        return;
                    case "/api/stop":
                        await JsonAsync(res, 200, Stop());
                        return;
                    case "/api/config":
                        await JsonAsync(res, 200, SaveConfig(body));
                        return;
                    case "/api/password":
                        await JsonAsync(res, 200, SetPassword(body));
                        return;
                    case "/api/schedule":
                        await JsonAsync(res, 200, Schedule(body));
                        return;
                }
            }

            await SendAsync(res, 404, "text/plain", "Not found");
        }
        catch (Exception ex)
        {
            // The inner try covers a response that was already closed or partly sent before the
            // error.
            try { await JsonAsync(res, 500, new { error = ex.Message }); } catch { }
        }
    }

    /// <summary>Constant-time check of the presented secret.</summary>
    static bool KeyOk(string presented)
    {
        var a = Encoding.UTF8.GetBytes(presented);
        var b = Encoding.UTF8.GetBytes(Key);
        // The key length is fixed (32 characters), so the length test reveals nothing about its
        // content. FixedTimeEquals then compares every byte regardless of where the first
        // difference is.
        return a.Length == b.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
    }

    static object State()
    {
        var prog = RunProgress.Current.Snapshot();
        var v = Views();
        var cfg = v.Cfg;
        // Manifest totals come from memory; a stale cache is refreshed in the background
        var overview = cfg != null ? Overview(new Workspace(cfg.OutputRoot), prog.Running) : new OverviewView();
        var rows = overview.Rows;
        // Read directly rather than from the cached views, so a password typed in the dashboard
        // shows up on the next poll.
        var typedPassword = !string.IsNullOrEmpty(_password);
        var (logPath, logBytes, logLocked) = Log.FileState();
        return new
        {
            version = Program.Version,
            configPath = _configPath,
            configError = v.CfgError,
            config = cfg == null ? null : ConfigView(cfg),
            hasPassword = typedPassword || (cfg != null && (v.HasEnvPassword || v.HasSavedPassword)),
            passwordFrom = typedPassword ? "dashboard" : cfg != null && v.HasEnvPassword ? "environment variable " + cfg.Api.PasswordEnv
                         : cfg != null && v.HasSavedPassword ? "saved" : "none",
            passwordUsesSaved = cfg != null && v.HasSavedPassword,
            schedule = ScheduleView(),
            lastRun = v.LastRun,
            savedPassword = cfg == null ? "" : v.SavedPassword,
            key = Key,
            // License state for the bar: {state, message, canStart, path, licensee, project, expiresUtc, daysLeft}.
            license = v.License,
            progress = prog,
            overview = new
            {
                rows,
                documents = rows.Sum(r => r.Documents),
                exported = rows.Sum(r => r.Exported),
                issues = rows.Sum(r => r.Issues),
                toDo = rows.Sum(r => r.ToDo),
                bytes = rows.Sum(r => r.Bytes),
                lastCommand = v.State?.LastCommand,
                lastRunUtc = v.State?.LastRunUtc,
                source = v.State?.Source,
                asOf = overview.AsOf,
                pending = overview.Pending,
                loading = overview.Loading
            },
            reports = v.Reports,
            recent = Log.Recent(),
            log = new { path = logPath, bytes = logBytes, locked = logLocked },
            lastError = _lastError,
            machine = MachineIdentity.Get()
        };
    }

    /// <summary>Cached slow-changing inputs for the status poll: the config file, the license
    /// file, the last run, the reports list and the password sources. Kept for ViewsTtl and
    /// dropped when a config save, run end, password or schedule change alters them.</summary>
    static IdleViews Views()
    {
        lock (ViewsGate)
        {
            // Cached for at most ViewsTtl (10 s); DropViews empties the cache earlier.
            if (_views != null && DateTime.UtcNow - _viewsUtc < ViewsTtl)
                return _views;

            var v = new IdleViews();
            try
            {
                if (File.Exists(_configPath)) v.Cfg = AppConfig.Load(_configPath);
                else v.CfgError = "No config.json yet: fill in the settings and save.";
            }
            catch (ConfigException ex) { v.CfgError = ex.Message; }

            var c = v.Cfg;
            if (c != null)
            {
                try
                {
                    var lic = LicenseGate.Evaluate(Program.ResolveLicensePath(_args, c), c.OutputRoot);
                    v.License = new { state = lic.Status.ToString(), message = lic.Message, canStart = lic.CanStart, path = lic.Path, licensee = lic.Payload?.Licensee, project = lic.Payload?.Project, expiresUtc = lic.Payload?.ExpiresUtc, daysLeft = lic.Payload is null ? (int?)null : lic.DaysLeft };
                }
                catch (Exception ex) { v.License = new { state = "Error", message = ex.Message, canStart = false }; }
            }
            if (c != null)
            {
                var ws = new Workspace(c.OutputRoot);
                // An unreadable state file leaves State null; the overview then shows no last
                // command.
                try { v.State = ws.LoadState(); } catch { }
                v.LastRun = RunSummary.Read(ws);
                v.Reports = ReportList(ws);
                v.HasEnvPassword = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(c.Api.PasswordEnv));
                try
                {
                    v.HasSavedPassword = PasswordStore.Exists(c);
                    v.SavedPassword = PasswordStore.Describe(c);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            _views = v;
            _viewsUtc = DateTime.UtcNow;
            return v;
        }
    }

    /// <summary>Drop the cached idle views (config save, start/end, password, schedule changes).</summary>
    static void DropViews() { lock (ViewsGate) _views = null; }

    static List<object> ReportList(Workspace ws)
    {
        var list = new List<object>();
        try
        {
            if (Directory.Exists(ws.ReportsDir))
            {
                // Folders ending in ".tmp" are skipped. At most 20 are listed, in descending
                // ordinal order of their full path.
                foreach (var d in Directory.GetDirectories(ws.ReportsDir).Where(x => !x.EndsWith(".tmp", StringComparison.Ordinal)).OrderByDescending(x => x).Take(20))
                {
                    var name = Path.GetFileName(d);
                    var files = Directory.GetFiles(d).Select(Path.GetFileName).OrderBy(x => x!).ToList();
                    list.Add(new
                    {
                        name,
                        report = files.Contains("report.html") ? $"/reports/{name}/report.html?key={Key}" : null,
                        pack = files.Contains("rights_request.html") ? $"/reports/{name}/rights_request.html?key={Key}" : null,
                        admin = files.Contains("admin_pack.html") ? $"/reports/{name}/admin_pack.html?key={Key}" : null,
                        files
                    });
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return list;
    }

    /// <summary>Manifest totals for the status panel. Always answers immediately from cache; the
    /// manifest replay runs on a background task whenever the previous totals are marked stale,
    /// and is skipped while a run is in progress. ManifestKey cheaply spots external results/tops
    /// changes; a change seen on two checks in a row triggers a refresh, and a pending change is
    /// flagged to the page.</summary>
    static OverviewView Overview(Workspace ws, bool running)
    {
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            var stale = _overview == null || _overviewStale;
            // The stat check runs only when the cache is fresh, no run is active, no replay is in
            // flight and 5 s have passed since the last check. A poll every second therefore stats
            // the two files at most once per 5 s.
            if (!stale && !running && !_overviewRefreshing && now - _keyCheckedUtc >= KeyCheckInterval)
            {
                _keyCheckedUtc = now;
                var key = ManifestKey(ws);
                // Refresh only when the key differs from the cached totals and also equals what
                // the previous check saw. A results.jsonl that is still growing changes its size
                // between checks, so only a key that has held steady across two checks at least
                // KeyCheckInterval (5 s) apart starts a replay.
                if (key != _overviewKey && key == _lastSeenKey) stale = true;
                _lastSeenKey = key;
            }
            // At most one replay runs at a time (_overviewRefreshing is set under Gate), and none
            // runs during a run. A run marks the totals stale when it ends, so they are replayed
            // afterwards.
            if (stale && !running && !_overviewRefreshing)
            {
                _overviewRefreshing = true;
                _ = Task.Run(() => RefreshOverview(ws));
            }
            return new OverviewView
            {
                Rows = _overview ?? new List<StatusRow>(),
                AsOf = _overview == null ? null : _overviewUtc,
                Pending = _overview != null && _lastSeenKey != null && _lastSeenKey != _overviewKey,
                Loading = _overviewRefreshing
            };
        }
    }

    static void RefreshOverview(Workspace ws)
    {
        // The key is taken before the replay, not after. If results.jsonl is written while the
        // rows are read, the stored key is older than the file, and a later check sees the change
        // and refreshes again instead of missing it.
        var key = ManifestKey(ws);
        List<StatusRow>? rows = null;
        try { rows = StatusReport.Rows(ws, readInventory: false); }
        catch (Exception ex) { Log.Debug("The manifest totals could not be read: " + ex.Message); }
        lock (Gate)
        {
            if (rows != null)
            {
                _overview = rows;
                _overviewUtc = DateTime.UtcNow;
                _overviewKey = key;
                _lastSeenKey = key;
            }
            else
            {
                // A failed replay still leaves a list in place (empty the first time), so the page
                // stops showing "loading". A null _overviewKey differs from any real key, so a
                // later check whose key stays the same retries the replay.
                _overview ??= new List<StatusRow>();
                _overviewKey = null;
            }
            // Cleared on failure as well, otherwise every poll would start another replay straight
            // away.
            _overviewStale = false;
            _overviewRefreshing = false;
        }
    }

    /// <summary>Cheap change-detect key for the manifest inputs: results.jsonl size+ticks and
    /// tops.json ticks. A stat pair instead of a file read.</summary>
    static string ManifestKey(Workspace ws)
    {
        try
        {
            var results = new FileInfo(ws.ResultsPath);
            var tops = new FileInfo(Path.Combine(ws.ManifestDir, "tops.json"));
            return (results.Exists ? $"{results.Length}:{results.LastWriteTimeUtc.Ticks}" : "-")
                + "|" + (tops.Exists ? tops.LastWriteTimeUtc.Ticks.ToString() : "-");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "?" + DateTime.UtcNow.Ticks; }
    }

    sealed class OverviewView
    {
        public List<StatusRow> Rows = new();
        public DateTime? AsOf;
        public bool Pending;
        public bool Loading;
    }

    static object ConfigView()
    {
        try
        {
            // With no config file yet, defaults are shown so the form can be filled in.
            var c = File.Exists(_configPath) ? AppConfig.Load(_configPath) : new AppConfig();
            return ConfigView(c);
        }
        catch (ConfigException ex)
        {
            // An existing but invalid config keeps the form editable; the error explains it. Its raw
            // values fill the form, so a save does not write blanks over them.
            if (LoadWithoutValidation(_configPath) is not { } raw) return new { error = ex.Message };
            var view = JsonSerializer.SerializeToNode(ConfigView(raw), Json)!.AsObject();
            view["error"] = ex.Message;
            return view;
        }
    }

    static object ConfigView(AppConfig c) => new
    {
        source = c.Source,
        outputRoot = c.OutputRoot,
        licenseFile = c.LicenseFile,
        rootEntryId = c.RootEntryId,
        includeTopFolders = string.Join(", ", c.IncludeTopFolders),
        excludeTopFolders = string.Join(", ", c.ExcludeTopFolders),
        parallelism = c.Parallelism,
        listParallelism = c.ListParallelism,
        exportMode = c.ExportMode,
        imageFormat = c.ImageFormat,
        includeAnnotations = c.IncludeAnnotations,
        asyncPageThreshold = c.AsyncPageThreshold,
        includeMetadata = c.IncludeMetadata,
        minFreeSpaceGB = c.MinFreeSpaceGB,
        targetBaseUrl = c.TargetBaseUrl ?? "",
        targetPathLimit = c.TargetPathLimit,
        baseUrl = c.Api.BaseUrl,
        repositoryId = c.Api.RepositoryId,
        username = c.Api.Username,
        passwordEnv = c.Api.PasswordEnv,
        ignoreTlsErrors = c.Api.IgnoreTlsErrors
    };

    static object Start(string body)
    {
        var req = JsonSerializer.Deserialize<StartRequest>(body, Json) ?? new StartRequest();
        var cmd = req.Command.Trim().ToLowerInvariant();
        if (!Commands.All.Contains(cmd))
            return new { ok = false, error = $"Unknown command \"{cmd}\"." };

        // Everything below mutates shared state (_job, _jobCts, _overview*), so it runs under the
        // same lock Overview's refresh uses.
        lock (Gate)
        {
        // Checked under Gate, so two simultaneous start requests cannot both pass and launch two
        // jobs.
        if (_job is { IsCompleted: false })
            return new { ok = false, error = "A command is already running. Stop it first." };

        _lastError = null;
        AppConfig cfg;
        Workspace ws;
        LicenseState lic;
        try
        {
            cfg = AppConfig.Load(_configPath);
            Log.DebugToFile = cfg.LogDebugToFile;
            ws = new Workspace(cfg.OutputRoot);
            // The workspace folders are created before the log file is opened inside its LogsDir.
            ws.Ensure();
            Log.OpenFile(ws.LogsDir);
            lic = LicenseGate.Evaluate(Program.ResolveLicensePath(_args, cfg), ws.Root);
            Program.Banner(lic);
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            return new { ok = false, error = ex.Message };
        }

        CommandOptions o;
        try
        {
            o = new CommandOptions
            {
                RetryFailed = req.RetryFailed,
                Refresh = req.Refresh,
                DryRun = req.DryRun,
                OnlyTops = Commands.ParseTops(req.Tops)
            };
        }
        catch (ConfigException ex) { return new { ok = false, error = ex.Message }; }

        // The previous source is disposed only here, once its job is known to be complete (checked
        // above), so a running job never sees its token source disposed.
        _jobCts?.Dispose();
        var cts = new CancellationTokenSource();
        _jobCts = cts;
        _overviewStale = true;
        _job = Task.Run(async () =>
        {
            try
            {
                // The password is resolved only when the command asks for it. A password entered
                // after the start request, but before it is needed, is still picked up.
                return await Commands.ExecuteAsync(cmd, o, cfg, ws, lic, () => PasswordFor(cfg), cts.Token);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the totals and cached views
                // are always refreshed after a job ends.
                lock (Gate) _overviewStale = true;
                DropViews();
            }
        });
        return new { ok = true };
        }
    }

    static string PasswordFor(AppConfig cfg)
    {
        // Order of precedence: typed into the dashboard, then the environment variable, then the
        // remembered password. It matches the passwordFrom order reported by State.
        if (!string.IsNullOrEmpty(_password)) return _password!;
        var env = Environment.GetEnvironmentVariable(cfg.Api.PasswordEnv);
        if (!string.IsNullOrEmpty(env)) return env;
        // Remembered on this computer (saved by a previous dashboard visit)
        var stored = PasswordStore.Load(cfg);
        if (stored != null) return stored;
        throw new ConfigException(
            "No Laserfiche password: enter it in the dashboard (Settings) before starting. It is kept in memory only, unless you tick \"Remember on this computer\".");
    }

    static object Stop()
    {
        lock (Gate)
        {
            var running = _job;
            // This only requests cancellation. The job finishes its documents in progress and ends
            // by itself; the request does not wait for it.
            if (running is not { IsCompleted: false }) return new { ok = false, error = "Nothing is running." };
            Log.Warn("Stop requested from the dashboard: finishing the documents in progress and saving progress...");
            _jobCts?.Cancel();
            return new { ok = true };
        }
    }

    static object SetPassword(string body)
    {
        var req = JsonSerializer.Deserialize<PasswordRequest>(body, Json) ?? new PasswordRequest();

        // Where a remembered password lives: next to the config, for the account that owns it.
        // The config is loaded before anything is saved so a missing or broken config is
        // reported rather than guessed at.
        AppConfig? store = null;
        string? storeError = null;
        // The config is only needed to locate the store, so a plain in-memory password works
        // without a valid config.
        if (req.Forget == true || req.Remember == true)
        {
            try
            {
                store = File.Exists(_configPath) ? AppConfig.Load(_configPath) : null;
                if (store == null) storeError = "Save the settings first: the password is stored next to config.json, for the account it names.";
            }
            catch (ConfigException ex)
            {
                storeError = "The settings must be valid before a password can be saved: " + ex.Message;
            }
        }

        if (req.Forget == true)
        {
            if (store == null) return new { ok = false, error = storeError };
            PasswordStore.Delete(store);
            DropViews();
            Log.Info("Saved password removed (" + PasswordStore.PathFor(store) + ").");
            // After a forget, stored still reports a password typed in this session.
            return new { ok = true, stored = !string.IsNullOrEmpty(_password), saved = false };
        }

        if (string.IsNullOrEmpty(req.Password)) return new { ok = false, error = "The password is empty." };
        // Kept in memory before any attempt to remember it, so the password is still usable if
        // saving is refused. The cached views need no drop here because State reads _password
        // directly.
        _password = req.Password;
        if (req.Remember == true)
        {
            if (store == null) return new { ok = false, error = storeError };
            PasswordStore.Save(store, req.Password!);
            DropViews();   // hasSavedPassword changed
            Log.Info("Password saved on this computer (" + PasswordStore.PathFor(store) + "), readable by "
                     + (PasswordStore.MachineScope(store) ? "any account on this computer." : "this account only."));
            return new { ok = true, stored = true, saved = true, savedFile = PasswordStore.Describe(store) };
        }
        return new { ok = true, stored = true, saved = store != null && PasswordStore.Exists(store) };
    }

    // ---- schedule ------------------------------------------------------------------------

    static void SetSchedule(ScheduleInfo info)
    {
        lock (Gate) { _schedule = info; _scheduleUtc = DateTime.UtcNow; _scheduleGen++; }
        DropViews();
    }

    static object Schedule(string body)
    {
        var req = JsonSerializer.Deserialize<ScheduleRequest>(body, Json) ?? new ScheduleRequest();
        try
        {
            if (req.Action == "remove")
            {
                var removed = ScheduledTask.Remove();
                var none = new ScheduleInfo { Available = ScheduledTask.Available, Installed = false };
                SetSchedule(none);
                Log.Info(removed ? "Scheduled task removed from the dashboard." : "No scheduled task was installed.");
                return new { ok = true, removed, schedule = none };
            }
            if (req.Action != "install") return new { ok = false, error = "Unknown action." };

            AppConfig cfg;
            try
            {
                if (!File.Exists(_configPath)) throw new ConfigException("Save the settings first.");
                cfg = AppConfig.Load(_configPath);
            }
            catch (ConfigException ex) { return new { ok = false, error = "The settings must be valid before a task can be scheduled: " + ex.Message }; }

            // With no start time given, the task is scheduled at 22:00. With no command, it uses
            // "run".
            var at = ScheduledTask.ParseTime(string.IsNullOrWhiteSpace(req.At) ? "22:00" : req.At!, "Start time");
            TimeOnly? until = string.IsNullOrWhiteSpace(req.Until) ? null : ScheduledTask.ParseTime(req.Until!, "Stop time");
            // Any logon value other than "interactive" or "s4u" falls back to "password".
            var logon = req.Logon switch { "interactive" => "interactive", "s4u" => "s4u", _ => "password" };
            var info = ScheduledTask.Install(cfg, at, until, string.IsNullOrWhiteSpace(req.Command) ? "run" : req.Command!, req.User, logon,
                req.WindowsPassword, _args.Has("license") ? Program.ResolveLicensePath(_args, cfg) : null);
            SetSchedule(info);
            Log.Info("Scheduled task installed from the dashboard: " + info.Describe());
            return new { ok = true, schedule = info };
        }
        catch (ConfigException ex) { return new { ok = false, error = ex.Message }; }
    }

    static object SaveConfig(string body)
    {
        // Holds Gate for the whole save, so a run cannot start between the "nothing running" check
        // and the write.
        lock (Gate)
        {
            var running = _job;
            if (running is { IsCompleted: false })
                return new { ok = false, error = "Stop the running command before changing settings." };

            var req = JsonSerializer.Deserialize<ConfigRequest>(body, Json) ?? new ConfigRequest();
            AppConfig cfg;
            try { cfg = File.Exists(_configPath) ? AppConfig.Load(_configPath) : new AppConfig(); }
            catch (ConfigException ex)
            {
                // An existing file whose only problem is the missing output folder (and the form
                // supplies one) is salvaged from the raw JSON so the keys the dashboard does not
                // edit are not lost. Anything else is refused, which keeps a broken hand-written
                // file safe from an accidental save.
                if (ex.Message.Contains("OutputRoot is required", StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(req.OutputRoot))
                    cfg = LoadWithoutValidation(_configPath) ?? new AppConfig();
                else
                    return new { ok = false, error = "The existing config.json cannot be read, so it was not changed: " + ex.Message + " Fix the file by hand (or delete it to start again)." };
            }

            // A null field means the form did not send it, and the existing value is kept.
            // PasswordEnv is never changed from here.
            if (req.Source != null) cfg.Source = req.Source;
            if (req.OutputRoot != null) cfg.OutputRoot = req.OutputRoot.Trim();
            if (req.LicenseFile != null) cfg.LicenseFile = string.IsNullOrWhiteSpace(req.LicenseFile) ? null : req.LicenseFile.Trim();
            if (req.RootEntryId is { } root) cfg.RootEntryId = root;
            // A list sent back as the form showed it is kept, so a name holding a comma is not split.
            if (req.IncludeTopFolders != null && req.IncludeTopFolders != string.Join(", ", cfg.IncludeTopFolders)) cfg.IncludeTopFolders = SplitList(req.IncludeTopFolders);
            if (req.ExcludeTopFolders != null && req.ExcludeTopFolders != string.Join(", ", cfg.ExcludeTopFolders)) cfg.ExcludeTopFolders = SplitList(req.ExcludeTopFolders);
            // Worker counts are clamped to 1..32, so 0 becomes 1 and 50 becomes 32.
            if (req.Parallelism is { } par) cfg.Parallelism = Math.Clamp(par, 1, 32);
            if (req.ListParallelism is { } lp) cfg.ListParallelism = Math.Clamp(lp, 1, 32);
            if (req.ExportMode != null) cfg.ExportMode = req.ExportMode;
            if (req.ImageFormat != null) cfg.ImageFormat = req.ImageFormat;
            if (req.IncludeAnnotations is { } ann) cfg.IncludeAnnotations = ann;
            if (req.AsyncPageThreshold is { } at) cfg.AsyncPageThreshold = Math.Max(1, at);
            if (req.IncludeMetadata is { } md) cfg.IncludeMetadata = md;
            if (req.MinFreeSpaceGB is { } fs) cfg.MinFreeSpaceGB = Math.Max(0, fs);
            if (req.TargetBaseUrl != null) cfg.TargetBaseUrl = string.IsNullOrWhiteSpace(req.TargetBaseUrl) ? null : req.TargetBaseUrl.Trim();
            // Clamped to 60..1000. For example, 20 becomes 60.
            if (req.TargetPathLimit is { } tpl) cfg.TargetPathLimit = Math.Clamp(tpl, 60, 1000);
            if (req.BaseUrl != null) cfg.Api.BaseUrl = req.BaseUrl.Trim();
            if (req.RepositoryId != null) cfg.Api.RepositoryId = req.RepositoryId.Trim();
            if (req.Username != null) cfg.Api.Username = req.Username.Trim();
            if (req.IgnoreTlsErrors is { } tls) cfg.Api.IgnoreTlsErrors = tls;

            // Checked after merging, so an output folder already in the file satisfies it.
            if (string.IsNullOrWhiteSpace(cfg.OutputRoot))
                return new { ok = false, error = "Output folder is required." };
            try { cfg.Validate(); }
            catch (ConfigException ex) { return new { ok = false, error = ex.Message }; }

            var json = JsonSerializer.Serialize(cfg, JsonOpts.Pretty);
            // The full path, so a bare file name still has a folder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_configPath))!);
            // Written to a temporary file and then moved over the original, so an interrupted save
            // leaves the old config.json intact.
            var tmp = _configPath + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, _configPath, overwrite: true);

            _overviewStale = true;
            // The output root may have changed, so totals for the old workspace are discarded
            // rather than shown as current.
            _overview = null;
            _overviewKey = null;
            DropViews();
            Log.Info("Settings saved to " + _configPath + ".");
            return new { ok = true, path = _configPath };
        }
    }

    static AppConfig? LoadWithoutValidation(string path)
    {
        // Reads the raw JSON without Validate, so the keys the form does not edit survive the
        // salvage. Any failure yields null, and the caller then starts from defaults.
        try { return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOpts.Config); }
        catch { return null; }
    }

    static List<string> SplitList(string s)
        => s.Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    static async Task ReportFileAsync(HttpListenerResponse res, string rel)
    {
        // Only ever serves a file from inside this workspace's reports folder
        string? reportsDir = null;
        try
        {
            if (File.Exists(_configPath))
                reportsDir = new Workspace(AppConfig.Load(_configPath).OutputRoot).ReportsDir;
        }
        catch { }
        if (reportsDir == null)
        {
            await SendAsync(res, 404, "text/plain", "No reports folder."); return;
        }
        // Escapes are decoded and ".." segments resolved before the check. The prefix compare
        // includes a trailing separator, so a sibling folder such as "reports2" does not pass as
        // being inside "reports".
        var full = Path.GetFullPath(Path.Combine(reportsDir, Uri.UnescapeDataString(rel).Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(Path.GetFullPath(reportsDir) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
        {
            await SendAsync(res, 404, "text/plain", "Not found"); return;
        }
        var type = Path.GetExtension(full).ToLowerInvariant() switch { ".html" => "text/html; charset=utf-8", ".csv" => "text/csv; charset=utf-8", _ => "text/plain; charset=utf-8" };
        res.StatusCode = 200;
        res.ContentType = type;
        // CSV files are sent as downloads; HTML and text open in the browser.
        if (type.StartsWith("text/csv")) res.AddHeader("Content-Disposition", $"attachment; filename=\"{Path.GetFileName(full)}\"");
        // ReadWrite sharing lets a report be downloaded even while another process still has it
        // open for writing.
        await using var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        res.ContentLength64 = fs.Length;
        await fs.CopyToAsync(res.OutputStream);
        res.Close();
    }

    static Task JsonAsync(HttpListenerResponse res, int status, object value)
        => SendAsync(res, status, "application/json; charset=utf-8", JsonSerializer.Serialize(value, Json));

    static async Task SendAsync(HttpListenerResponse res, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        res.StatusCode = status;
        res.ContentType = type;
        res.ContentLength64 = bytes.Length;
        // Responses are never cached, because /api/state carries the key and the saved-password
        // description.
        res.AddHeader("Cache-Control", "no-store");
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }

    static void OpenBrowser(string url)
    {
        try
        {
            // On Windows the URL is opened through the shell; macOS uses open and other systems
            // xdg-open.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", url);
            else
                Process.Start("xdg-open", url);
        }
        catch
        {
            // If no browser can be launched, the link is logged for the user to open.
            Log.Info("Open " + url + " in a browser on this machine.");
        }
    }

    sealed class StartRequest
    {
        public string Command { get; set; } = "";
        public bool RetryFailed { get; set; }
        public bool Refresh { get; set; }
        public bool DryRun { get; set; }
        public string? Tops { get; set; }
    }

    sealed class ConfigRequest
    {
        public string? Source { get; set; }
        public string? OutputRoot { get; set; }
        public string? LicenseFile { get; set; }
        public int? RootEntryId { get; set; }
        public string? IncludeTopFolders { get; set; }
        public string? ExcludeTopFolders { get; set; }
        public int? Parallelism { get; set; }
        public int? ListParallelism { get; set; }
        public string? ExportMode { get; set; }
        public string? ImageFormat { get; set; }
        public bool? IncludeAnnotations { get; set; }
        public int? AsyncPageThreshold { get; set; }
        public bool? IncludeMetadata { get; set; }
        public int? MinFreeSpaceGB { get; set; }
        public string? TargetBaseUrl { get; set; }
        public int? TargetPathLimit { get; set; }
        public string? BaseUrl { get; set; }
        public string? RepositoryId { get; set; }
        public string? Username { get; set; }
        public bool? IgnoreTlsErrors { get; set; }
    }

    sealed class PasswordRequest
    {
        public string? Password { get; set; }
        /// <summary>Also save the password next to config.json.</summary>
        public bool? Remember { get; set; }
        /// <summary>Delete the saved password.</summary>
        public bool? Forget { get; set; }
    }

    sealed class ScheduleRequest
    {
        /// <summary>"install" or "remove".</summary>
        public string Action { get; set; } = "";
        public string? At { get; set; }
        public string? Until { get; set; }
        public string? Command { get; set; }
        public string? Logon { get; set; }
        public string? User { get; set; }
        public string? WindowsPassword { get; set; }
    }
}
