/*
 * Parses the command line, answers help and version first, then ties Ctrl+C and the POSIX stop
 * signals to one cancellation token before routing the command. The license, ui, password and
 * schedule commands are handled here, each with its own rule about config.json. Every other known
 * command needs config.json: it prepares the workspace and log, checks the optional run window and
 * evaluates the license, then hands off to Commands.ExecuteAsync with the token and a deferred
 * password reader. Exceptions are turned into exit codes in one place, and the log is closed on
 * every return.
 */
using System.Runtime.InteropServices;
using System.Text;
using LfExport.Licensing;
using LfExport.Ops;
using LfExport.Util;

namespace LfExport;

internal static class Program
{
    /// <summary>
    /// Assembly version cut to three parts, "0.0.0" when the assembly carries none; Help, Banner
    /// and the version command all read it.
    /// </summary>
    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Set once in Main before anything can prompt; ReadPassword and the schedule installer read it
    /// so they refuse to prompt rather than block.
    /// </summary>
    public static bool Unattended { get; private set; }

    private static async Task<int> Main(string[] argv)
    {
        // UTF-8 console so document names appear correctly regardless of the
        // machine's console code page.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }

        // Args lowercases the command and leaves it empty when only options are given, which sends
        // the run to the dashboard further down.
        var a   = new Args(argv);
        var cmd = a.Command;

        // Help and version are answered before signal handlers, config or logging are set up, so
        // they work with no config.json present.
        if (cmd is "help" or "-h" or "/?" || a.Has("help"))
        {
            Help();
            return Exit.Success;
        }

        if (cmd == "version" || a.Has("version"))
        {
            Console.WriteLine("lfexport " + Version);
            return Exit.Success;
        }

        // Ctrl+C stops nicely: the documents in progress finish and progress is
        // saved; a second Ctrl+C force-quits.
        using var cts = new CancellationTokenSource();
        // The first press sets e.Cancel so the process survives and the token is cancelled; a
        // second press returns early without setting e.Cancel, so the runtime's default
        // termination goes ahead.
        Console.CancelKeyPress += (_, e) =>
        {
            if (cts.IsCancellationRequested) return;
            e.Cancel = true;
            Log.Warn("Ctrl+C: stopping after the documents in progress and saving progress (press Ctrl+C again to force quit)...");
            cts.Cancel();
        };

        // The same nice stop when the OS asks the process to end (SIGTERM, SIGHUP,
        // SIGQUIT) where these signals are supported.
        var regs = new List<PosixSignalRegistration>();
        // Each signal is registered on its own, so a platform lacking one still gets the others;
        // unlike Ctrl+C, a repeated signal is still swallowed and does not end the process.
        foreach (var sig in new[] { PosixSignal.SIGTERM, PosixSignal.SIGHUP, PosixSignal.SIGQUIT })
        {
            try
            {
                regs.Add(PosixSignalRegistration.Create(sig, ctx =>
                {
                    ctx.Cancel = true; // do not let the runtime's default handling kill the process here
                    if (!cts.IsCancellationRequested)
                    {
                        Log.Warn($"{sig}: stopping after the documents in progress and saving progress...");
                        cts.Cancel();
                    }
                }));
            }
            catch (PlatformNotSupportedException) { }
        }
        // Declared after cts, so using-disposal in reverse order removes the signal handlers
        // before the token source is disposed.
        using var signalScope = new SignalScope(regs);

        try
        {
            Log.Verbose = a.Has("verbose");
            // Without an interactive session the run counts as unattended even without the flag,
            // so no later step waits on the keyboard.
            Unattended = a.Has("unattended") || !Environment.UserInteractive;

            // May be null; the license and ui commands accept that, while the other commands throw
            // a ConfigException further down.
            var configPath = ResolveConfigPath(a);

            // The license is shown even when config.json cannot be read.
            if (cmd == "license")
            {
                AppConfig? licenseCfg = null;
                try
                {
                    // An unreadable config only becomes a warning here so the license can still be
                    // shown; an absent file simply gives a null config.
                    licenseCfg = configPath is not null && File.Exists(configPath) ? AppConfig.Load(configPath) : null;
                }
                catch (ConfigException readError)
                {
                    Log.Warn("config.json could not be read (" + readError.Message + "); showing the license anyway.");
                }
                return LicenseCommand(a, licenseCfg);
            }

            // An empty command (no arguments, or options only) opens the dashboard, which gets the
            // possibly null config path and the token.
            if (cmd is "ui" or "")
                return await Ui.Dashboard.RunAsync(configPath, a, cts.Token);

            // The password is saved next to config.json, for the account it names.
            if (cmd == "password")
            {
                if (configPath is null)
                    throw new ConfigException("No config.json found: the password is saved next to it, for the account it names. "
                         + "Pass --config <file> or run from the folder that holds config.json.");
                return PasswordCommand(a, AppConfig.Load(configPath));
            }

            // The scheduled task runs with the configured account and config.json;
            // showing it also shows what the last run did.
            if (cmd == "schedule")
            {
                if (configPath is null)
                    throw new ConfigException("No config.json found: the scheduled task runs with a config.json. "
                         + "Pass --config <file> or run from the folder that holds config.json.");
                return ScheduleCommand(a, AppConfig.Load(configPath));
            }

            // Checked before the config lookup, so a mistyped command reports itself rather than a
            // missing config.json.
            if (!Commands.All.Contains(cmd))
            {
                Log.Error($"Unknown command \"{cmd}\". Run: lfexport help");
                return Exit.NoWork;
            }

            if (configPath is null)
                throw new ConfigException("No config.json found. Copy config.sample.json to config.json "
                     + "(next to lfexport.exe or in the current folder) or pass --config <file>.");

            // Order matters: DebugToFile is set before the log file opens, and Ensure creates the
            // workspace folders before OpenFile writes into LogsDir.
            var cfg = AppConfig.Load(configPath);
            Log.DebugToFile = cfg.LogDebugToFile;
            var workspace = new Engine.Workspace(cfg.OutputRoot);
            workspace.Ensure();
            Log.OpenFile(workspace.LogsDir);

            // "HH:mm" as the next occurrence of that time, used by --until (stop when reached).
            DateTime WindowTime(string option)
            {
                // Local function over the parsed arguments; ParseTime rejects a malformed value
                // under the option's name, and NextOccurrence turns the time of day into an
                // absolute deadline from now.
                var t = ScheduledTask.ParseTime(a.Get(option), "--" + option);
                return ScheduledTask.NextOccurrence(t, DateTime.Now);
            }

            // The scheduled task names its run window: a run it starts outside that
            // window (a missed start Task Scheduler catches up in the morning) does
            // nothing and changes nothing.
            if (a.Has("from"))
            {
                // The window check needs both ends, and it runs before the license is evaluated,
                // so a start outside the window returns Exit.Paused with no banner and no export
                // work.
                if (!a.Has("until"))
                    throw new ConfigException("--from=HH:mm only makes sense together with --until HH:mm (the run window).");
                var from  = ScheduledTask.ParseTime(a.Get("from"), "--from");
                var until = ScheduledTask.ParseTime(a.Get("until"), "--until");
                if (!ScheduledTask.InWindow(from, until, DateTime.Now))
                {
                    Log.Warn($"Outside the run window {from:HH\\:mm}-{until:HH\\:mm} (it is {DateTime.Now:HH:mm}): "
                         + $"nothing started, nothing changed. The scheduled task starts the next run at {from:HH\\:mm}; "
                         + $"to run now, start the command without --from.");
                    return Exit.Paused;
                }
            }

            // Resolved only after config loads, because config.json can name the license file.
            var licensePath = ResolveLicensePath(a, cfg);
            // The same evaluated state feeds the banner and is passed to ExecuteAsync, which
            // decides what that state allows.
            var license     = LicenseGate.Evaluate(licensePath, workspace.Root);
            Banner(license);

            // Each option maps straight from a flag; StopAt stays null unless --until was given,
            // and --top goes through Commands.ParseTops.
            var opts = new CommandOptions
            {
                RetryFailed = a.Has("retry-failed"),
                Refresh     = a.Has("refresh"),
                Quick       = a.Has("quick"),
                ForceAsync  = a.Has("async"),
                DryRun      = a.Has("dry-run"),
                OnlyTops    = Commands.ParseTops(a.Get("top")),
                Unattended  = Unattended,
                NoImportMap = a.Has("no-import-map"),
                StopAt      = a.Has("until") ? WindowTime("until") : null,
            };

            // The password is passed as a callback, so it is read, and possibly prompted for, only
            // if the command actually calls it.
            return await Commands.ExecuteAsync(cmd, opts, cfg, workspace, license, () => ReadPassword(cfg), cts.Token);
        }
        catch (ConfigException ex)
        {
            // Configuration problems end with Exit.NoWork, the same code an unknown command
            // returns.
            Log.Error(ex.Message);
            return Exit.NoWork;
        }
        catch (LicenseException ex)
        {
            Log.Error(ex.Message);
            return Exit.LicenseError;
        }
        catch (OperationCanceledException)
        {
            // A cancellation from either stop path that escapes the command ends here with
            // Exit.Cancelled.
            Log.Warn("Stopped.");
            return Exit.Cancelled;
        }
        catch (Exception ex)
        {
            Log.Error("Unexpected error: " + ex);
            return Exit.HardFailure;
        }
        finally
        {
            // Runs on every exit path, including paths where Log.OpenFile was never reached, such
            // as the license, password and schedule commands or an early config error.
            Log.Close();
        }
    }

    // ---------------------------------------------------------------- schedule

    private static int ScheduleCommand(Args a, AppConfig cfg)
    {
        // --remove is checked first and wins over --install; with neither flag the command only
        // reports the installed task and the last run.
        if (a.Has("remove"))
        {
            if (ScheduledTask.Remove())
                Log.Ok("Scheduled task \"LF Export Utility\" removed. Nothing already exported is affected.");
            else
                Log.Info("No scheduled task \"LF Export Utility\" was installed.");
            return Exit.Success;
        }

        if (a.Has("install"))
        {
            // Defaults are a 22:00 start, no end time and the run command; --until is passed to
            // Install as the window end, not used as a stop time for this process.
            var at    = ScheduledTask.ParseTime(a.Get("at") ?? "22:00", "--at");
            var until = a.Has("until") ? ScheduledTask.ParseTime(a.Get("until"), "--until") : (TimeOnly?)null;
            var cmd   = a.Get("command") ?? "run";
            // How the task logs on: only while the user is logged on, without a
            // stored Windows password (S4U), or with the Windows password that
            // Task Scheduler keeps.
            var logon = a.Has("when-logged-on") ? "interactive"
                : a.Has("no-windows-password") ? "s4u"
                : "password";
            var user  = a.Get("user") ?? ScheduledTask.CurrentUser();
            string? windowsPassword = null;
            // Only the password logon needs the Windows password; the other two modes install
            // without prompting.
            if (logon == "password")
            {
                // Refused up front with a message that names the alternatives, instead of reaching
                // ReadMasked's general no-console error.
                if (Unattended || Console.IsInputRedirected)
                    throw new ConfigException("The Windows account password is needed to install a task that runs whether "
                         + "anyone is logged on or not; run this in a console, or use --when-logged-on or --no-windows-password.");
                Console.Write("Windows password for " + user + " (kept by Windows Task Scheduler, not by lfexport): ");
                windowsPassword = ReadMasked();
            }
            // --license is forwarded as given, null when absent.
            var info  = ScheduledTask.Install(cfg, at, until, cmd, user, logon, windowsPassword, a.Get("license"));
            Log.Ok(info.Describe());
            Log.Info("It runs: " + info.Program + " " + info.Arguments);
            Log.Info("Each run writes reports\\last_run.txt; 'lfexport status' and the dashboard show the progress. "
                 + "Remove with: lfexport schedule --remove");
            // A mock config needs no saved password, so the warning is skipped for it.
            if (!PasswordStore.Exists(cfg) && !cfg.IsMock)
                Log.Warn("No Laserfiche password is saved on this computer: the task cannot sign in until you run: lfexport password --save");
            return Exit.Success;
        }

        var current = ScheduledTask.Query();
        Log.Info(current.Describe());
        if (current.Installed && current.Program is not null) Log.Info("It runs: " + current.Program + " " + current.Arguments);
        var last = RunSummary.Read(new Engine.Workspace(cfg.OutputRoot));
        // The last run's summary is printed only when Read returns one.
        if (last is not null) Console.WriteLine("\n" + last.Text());
        return Exit.Success;
    }

    // ---------------------------------------------------------------- password

    private static int PasswordCommand(Args a, AppConfig cfg)
    {
        // --clear is checked before --save, so passing both only deletes.
        if (a.Has("clear"))
        {
            if (PasswordStore.Delete(cfg)) Log.Ok("Saved password removed (" + PasswordStore.PathFor(cfg) + ").");
            else Log.Info("No password was saved on this computer.");
            return Exit.Success;
        }

        if (a.Has("save"))
        {
            // A mock config may save a password with no username set.
            if (string.IsNullOrWhiteSpace(cfg.Api.Username) && !cfg.IsMock)
                throw new ConfigException("Api.Username is empty in config.json: set the export account first, then save its password.");

            // The environment variable, when set, is taken instead of a prompt.
            string? fromEnv = Environment.GetEnvironmentVariable(cfg.Api.PasswordEnv);
            string pw;
            // The variable wins over a prompt, which also lets a run with redirected input save a
            // password when the variable is set.
            if (!string.IsNullOrEmpty(fromEnv))
            {
                pw = fromEnv;
                Log.Info("Taking the password from the " + cfg.Api.PasswordEnv + " environment variable.");
            }
            else
            {
                if (Console.IsInputRedirected)
                    throw new ConfigException("No password to save: run this in a console to type it, "
                         + "or set the " + cfg.Api.PasswordEnv + " environment variable first.");
                pw = Prompt(cfg.Api.Username);
            }
            // Only a typed empty line can reach this, since an empty variable falls through to the
            // prompt.
            if (pw.Length == 0) throw new ConfigException("Nothing saved: the password was empty.");

            PasswordStore.Save(cfg, pw);
            // The "readable by" wording follows MachineScope and, for per-account scope, the
            // platform.
            var scope = PasswordStore.MachineScope(cfg)
                ? "any account on this computer"
                : OperatingSystem.IsWindows() ? "this Windows account on this computer only" : "this account on this computer only";
            Log.Ok($"Password for {cfg.Api.Username} saved to {PasswordStore.PathFor(cfg)}, readable by {scope}. "
                 + $"Unattended runs no longer need the {cfg.Api.PasswordEnv} environment variable.");
            if (!OperatingSystem.IsWindows())
                Log.Warn("Not on Windows: the password is protected with a development stand-in for DPAPI, not with DPAPI.");
            return Exit.Success;
        }

        // With neither flag the command only describes what is saved.
        Log.Info(PasswordStore.Describe(cfg));
        return Exit.Success;
    }

    /// <summary>The config file to use: --config, else config.json in the current folder, else next to the executable.</summary>
    public static string? ResolveConfigPath(Args a)
    {
        // An explicit path is made absolute but not checked here; AppConfig.Load, or the license
        // command's File.Exists, handles a missing file. The current folder is tried before the
        // executable's folder, and null means neither has config.json.
        var explicitPath = a.Get("config");
        if (!string.IsNullOrEmpty(explicitPath)) return Path.GetFullPath(explicitPath);
        foreach (var c in new[] { Path.Combine(Environment.CurrentDirectory, "config.json"),
                                  Path.Combine(AppContext.BaseDirectory, "config.json") })
            if (File.Exists(c)) return c;
        return null;
    }

    public static string ResolveLicensePath(Args a, AppConfig? cfg)
    {
        // Unlike the config lookup, the executable's folder is searched before the current folder.
        var explicitPath = a.Get("license");
        if (!string.IsNullOrEmpty(explicitPath)) return Path.GetFullPath(explicitPath);
        if (!string.IsNullOrEmpty(cfg?.LicenseFile)) return cfg!.LicenseFile; // config.json already resolved it
        foreach (var c in new[] { Path.Combine(AppContext.BaseDirectory, "lfexport.lic"),
                                  Path.Combine(Environment.CurrentDirectory, "lfexport.lic") })
            if (File.Exists(c)) return c;
        // Returned even though no file exists there, so Evaluate always gets a concrete path to
        // report.
        return Path.Combine(AppContext.BaseDirectory, "lfexport.lic"); // the gate then reports "license not found here"
    }

    /// <summary>How the Laserfiche password is found: the environment variable, then the password saved on this computer, then an interactive prompt.</summary>
    public static string ReadPassword(AppConfig cfg)
    {
        // The variable is read on every call, so when set it overrides a saved password.
        var env = Environment.GetEnvironmentVariable(cfg.Api.PasswordEnv);
        if (!string.IsNullOrEmpty(env)) return env;
        var saved = PasswordStore.Load(cfg);
        if (saved is not null)
        {
            Log.Debug("Using the password saved on this computer (password.dat).");
            return saved;
        }
        // Only a prompt is left past this point, and it would fail without a console, so the
        // message names both ways to supply the password unattended.
        if (Unattended || Console.IsInputRedirected)
            throw new ConfigException("No password: set the " + cfg.Api.PasswordEnv + " environment variable, "
                 + "or save it once with 'lfexport password --save' for unattended runs.");
        return Prompt(cfg.Api.Username);
    }

    private static string Prompt(string username)
    {
        Console.Write("Laserfiche password for " + username + ": ");
        return ReadMasked();
    }

    /// <summary>
    /// A line read from the keyboard without echo. Without a usable console
    /// (redirected input, no interactive session, or ReadKey failing) it throws a
    /// ConfigException instead of waiting.
    /// </summary>
    private static string ReadMasked()
    {
        // Checked up front so a non-interactive process fails at once instead of inside ReadKey.
        if (!Environment.UserInteractive || Console.IsInputRedirected) throw NoConsole();

        var sb = new StringBuilder();
        try
        {
            while (true)
            {
                // intercept keeps the key off the screen, so nothing is echoed and no mask
                // characters are shown.
                var k = Console.ReadKey(intercept: true);
                if (k.Key == ConsoleKey.Enter) break;
                if (k.Key == ConsoleKey.Backspace)
                {
                    // Backspace on an empty buffer does nothing; for example, typing a, b,
                    // Backspace, c gives "ac".
                    if (sb.Length > 0) sb.Length--;
                    continue;
                }
                // Other control keys, such as Tab, Escape, or arrows whose KeyChar is '\0', are
                // dropped rather than stored.
                if (!char.IsControl(k.KeyChar)) sb.Append(k.KeyChar);
            }
        }
        catch (InvalidOperationException)
        {
            // ReadKey throws InvalidOperationException when the console cannot be read, which
            // becomes the same no-console message.
            throw NoConsole();
        }
        // Enter was intercepted too, so the line break is written by hand.
        Console.WriteLine();
        return sb.ToString();
    }

    private static ConfigException NoConsole() => new(
           "Nothing can be typed in: the program is running without a usable console window (for example from a scheduled task "
         + "or a service). Run it from a console window, or supply the password another way: the environment variable named in "
         + "Api.PasswordEnv, or once with 'lfexport password --save' for unattended runs.");

    // ---------------------------------------------------------------- license

    public static void Banner(LicenseState lic)
    {
        Log.Info("LF Export Utility " + Version + " - (c) 2026 Example Software Ltd. "
             + "Runs on this machine; connects only to the configured Laserfiche API Server.");
        // Every status other than Valid, ExpiringSoon and Expired falls to default, with the
        // status name and its message.
        switch (lic.Status)
        {
            case LicenseStatus.Valid:
                // Valid and ExpiringSoon are taken to always carry a Payload; the project part
                // appears only when it is non-empty.
                Log.Info($"Licensed to {lic.Payload!.Licensee}{(lic.Payload.Project is { Length: > 0 } p ? " for " + p : "")}; "
                     + $"valid until {lic.Payload.ExpiresUtc:yyyy-MM-dd} ({lic.DaysLeft} days).");
                break;
            case LicenseStatus.ExpiringSoon:
                Log.Warn($"License for {lic.Payload!.Licensee} expires {lic.Payload.ExpiresUtc:yyyy-MM-dd}: "
                     + $"{lic.DaysLeft} day(s) left. Contact Example Software Ltd to renew.");
                break;
            case LicenseStatus.Expired:
                Log.Warn("License expired: " + lic.Message);
                break;
            default:
                Log.Warn($"License {lic.Status}: {lic.Message} Status, reconcile and license still work.");
                break;
        }
    }

    private static int LicenseCommand(Args a, AppConfig? cfg)
    {
        var id = MachineIdentity.Get();
        // --machine-id prints only the identity and returns before any license file is read.
        if (a.Has("machine-id")) { Console.WriteLine(id); return 0; }

        // With no readable config, OutputRoot is null and the path comes from --license or the
        // default locations.
        var lic = LicenseGate.Evaluate(ResolveLicensePath(a, cfg), cfg?.OutputRoot);
        Console.WriteLine("LF Export Utility " + Version);
        Console.WriteLine("This machine : " + id);
        Console.WriteLine("License file : " + lic.Path);
        Console.WriteLine($"Status       : {lic.Status}");
        var p = lic.Payload;
        if (p is not null)
        {
            Console.WriteLine("Licensee     : " + p.Licensee);
            Console.WriteLine("Licensor     : " + p.Licensor);
            if (!string.IsNullOrEmpty(p.Project)) Console.WriteLine("Project      : " + p.Project);
            Console.WriteLine("License id   : " + p.LicenseId);
            Console.WriteLine($"Issued       : {p.IssuedUtc:yyyy-MM-dd}");
            Console.WriteLine($"Expires      : {p.ExpiresUtc:yyyy-MM-dd HH:mm} UTC");
            if (p.GraceDays > 0) Console.WriteLine($"Grace        : {p.GraceDays} day(s) for a run already in progress");
            // A payload machine id of "*" means no single machine and is shown as "any".
            Console.WriteLine("Machine      : " + (p.MachineId == "*" ? "any" : p.MachineId));
        }
        Console.WriteLine(lic.Message);
        // 0 when the license allows a start, 3 otherwise, whether or not a payload was found.
        return lic.CanStart ? 0 : 3;
    }

    /// <summary>
    /// One verbatim string with only the version spliced in, so the commands and options it lists
    /// are kept in step with Args and the handlers by hand.
    /// </summary>
    private static void Help() => Console.WriteLine(@"LF Export Utility " + Version + @" - (c) 2026 Example Software Ltd

Exports Laserfiche documents and metadata to a folder, resumably, with reconciliation reports.

Usage: lfexport <command> [--config config.json] [--license lfexport.lic] [--verbose]

  ui           Open the dashboard in the browser: settings, test connection, start/stop, live progress,
               reports [--port 8765] [--no-browser]. Starting lfexport with no command does the same.
  probe        Test the connection: sign in, list, read one document's fields, export it (use first)
  run          inventory + export + reconcile (resumes where it stopped)
  inventory    List the repository into the manifest (--refresh re-lists everything)
  export       Export documents not yet exported [--retry-failed] [--top 3,5]
  delta        Re-list, then export new and changed documents; reports deletions
  reconcile    Write the reports, check every exported file and write the import map [--quick skips the
               file check] [--no-import-map]. The reconcile at the end of 'run' is the quick form without the map.
  reclassify   Apply the error rules (built-in + error_rules.json) to recorded failures [--dry-run]
  status       Progress by top folder
  license      Show license status [--machine-id prints this machine's id]
  password     Show whether a password is saved on this computer [--save asks for it (or takes the environment
               variable) and saves it, protected by Windows DPAPI; --clear deletes it]
  schedule     Show the Windows scheduled task and the last run [--install [--at 22:00] [--until 06:00]
               [--command run|delta|export|inventory|reconcile] [--user DOMAIN\user] [--when-logged-on |
               --no-windows-password]; --remove]

Run options:  --until HH:mm  stop cleanly at that time of day (exit code 6; the next run continues)
              --from=HH:mm   with --until: do nothing (exit 6) when started outside the window, e.g. a missed start
                             that Task Scheduler catches up in the morning (the scheduled task passes this)
              --unattended   never wait for a prompt (what the scheduled task uses; also assumed without a console)
              --verbose      show DEBUG lines (retries, fallbacks) and write them to the log file (setting: LogDebugToFile)

Exit codes: 0 done, 4 done with documents not exported, 2 configuration, 3 license, 1 error, 6 paused at the end of
the time window, 130 stopped.

Password: the environment variable named in Api.PasswordEnv (default LFEXPORT_PASSWORD), else the password saved with
'lfexport password --save' (password.dat next to config.json), else typed when asked. It is never in config.json.");

    /// <summary>Disposes the signal registrations when Main returns, however it returns (stop, exception, or normally).</summary>
    private sealed class SignalScope : IDisposable
    {
        private readonly List<PosixSignalRegistration> _regs;
        public SignalScope(List<PosixSignalRegistration> regs) => _regs = regs;
        /// <summary>
        /// Disposing each registration removes its handler.
        /// </summary>
        public void Dispose() { foreach (var r in _regs) r.Dispose(); }
    }
}
