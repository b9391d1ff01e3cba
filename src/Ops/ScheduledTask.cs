using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LfExport.Util;

namespace LfExport.Ops;

/// <summary>
/// Installs, inspects and removes a Windows Task Scheduler task that runs lfexport unattended every day at a time of day. The task is
/// not a new mechanism: it starts the same executable with one of the commands (`run`, `delta`, `export`, `inventory` or `reconcile`)
/// and --unattended, so everything that protects a manual run protects a scheduled one.
///
/// A scheduled run needs the stored password to sign in with nobody present (the dashboard Remember box, or `lfexport password --save`);
/// when the task runs without the Windows account password, that stored password must be saved with the machine scope. `--until HH:mm`
/// is handed to the scheduled run as its stop time.
///
/// Files touched: the task in Task Scheduler (created or deleted) and a temporary task definition in the temp folder, deleted after use.
/// Data touched: nothing. Windows only; on other platforms there is nothing to install.
/// </summary>
public static class ScheduledTask
{
    public const string TaskName = "LF Export Utility";

    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// This is null off Windows. Run dereferences it, so every public entry point checks Available
    /// first.
    /// </summary>
    private static string? Tool => OperatingSystem.IsWindows() ? "schtasks.exe" : null;

    public static bool Available => Tool is not null;

    public static readonly string[] Commands = ["run", "delta", "export", "inventory", "reconcile"];

    /// <summary>Parses a 24-hour time of day (HH:mm, H:mm, HH:mm:ss or H:mm:ss).</summary>
    public static TimeOnly ParseTime(string? text, string option)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ConfigException($"{option} needs a time of day like 22:00.");
        if (TimeOnly.TryParseExact(text.Trim(), ["HH:mm", "H:mm", "HH:mm:ss", "H:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return t;
        throw new ConfigException($"{option} \"{text}\" is not a time of day; use 24-hour HH:mm, e.g. 22:00.");
    }

    /// <summary>The next occurrence of the time of day after now (today if it is still ahead, otherwise tomorrow).</summary>
    public static DateTime NextOccurrence(TimeOnly t, DateTime now)
    {
        var today = now.Date.Add(t.ToTimeSpan());
        // The comparison is strict. With now at 21:30 and t at 22:00 this gives today 22:00, but
        // with now at exactly 22:00 it gives tomorrow 22:00.
        return today > now ? today : today.AddDays(1);
    }

    /// <summary>True while the time of day is at or past from and before until (handles a window that crosses midnight).</summary>
    public static bool InWindow(TimeOnly from, TimeOnly until, DateTime now)
    {
        var t = TimeOnly.FromDateTime(now);
        // For a window that crosses midnight, from 22:00 until 06:00 takes in 23:00 and 05:59 but
        // not 06:00 or 12:00. Equal ends count as the whole day.
        return from < until ? t >= from && t < until : t >= from || t < until;
    }

    /// <summary>The installed task, or a report that there is none. Never throws (a malformed answer is surfaced in Error).</summary>
    public static ScheduleInfo Query()
    {
        var info = new ScheduleInfo { Available = Available };
        if (!Available) return info;
        try
        {
            // Any non-zero exit counts as not installed, not only a missing task.
            var (code, output) = Run("/Query", "/TN", TaskName, "/XML");
            if (code != 0) { info.Installed = false; return info; }
            info.Installed = true;
            var xml = output;
            // Anything printed before the first '<' is dropped so XDocument.Parse sees only the
            // XML. A start of 0 or -1 leaves the text as it is.
            var start = output.IndexOf('<');
            if (start > 0) xml = output[start..];
            var doc = XDocument.Parse(xml);
            // RoundtripKind keeps the written wall-clock hour, so StartTime shows the hour that
            // was installed.
            if (doc.Descendants(Ns + "StartBoundary").FirstOrDefault()?.Value is { } startBoundary
                && DateTime.TryParse(startBoundary, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var startAt))
                info.StartTime = startAt.ToString("HH:mm");
            info.User = doc.Descendants(Ns + "UserId").FirstOrDefault()?.Value;
            // A logon type not listed here is passed through unchanged.
            info.LogonMode = doc.Descendants(Ns + "LogonType").FirstOrDefault()?.Value switch
            { "Password" => "password", "S4U" => "s4u", "InteractiveToken" => "interactive", var x => x };
            info.Program = doc.Descendants(Ns + "Command").FirstOrDefault()?.Value;
            info.Arguments = doc.Descendants(Ns + "Arguments").FirstOrDefault()?.Value;
            if (info.Arguments is not null)
            {
                var parts = SplitArgs(info.Arguments);
                // The command is the first token that equals a command name in any case, so the
                // dll or config path are passed over unless one is exactly such a name.
                var commandIndex = parts.FindIndex(p => Commands.Contains(p, StringComparer.OrdinalIgnoreCase));
                info.Command = commandIndex >= 0 ? parts[commandIndex].ToLowerInvariant() : null;
                var untilIndex = parts.FindIndex(p => p.Equals("--until", StringComparison.OrdinalIgnoreCase));
                // --until is read only when a value follows it. --from= is a single token and
                // never matches here.
                if (untilIndex >= 0 && untilIndex + 1 < parts.Count) info.Until = parts[untilIndex + 1];
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or XmlException or IOException or InvalidOperationException or ConfigException)
        {
            info.Error = ex.Message;
        }
        return info;
    }

    /// <summary>Installs the daily task. Requires the stored password (the scheduled process cannot show a prompt) unless the command
    /// is reconcile or the configuration is a mock. Returns the task that was actually written, as Task Scheduler now reports it.</summary>
    /// <param name="cfg">The applied configuration; the scheduled executable and its configuration are the installing ones.</param>
    /// <param name="at">The time of day the task starts.</param>
    /// <param name="until">A cooperative stop time, or null for none (the task then simply waits for the next day).</param>
    /// <param name="command">The scheduled command (<see cref="Commands"/>).</param>
    /// <param name="user">The Windows account the task runs as; a domain account is written as DOMAIN\\name. Null is the current user.</param>
    /// <param name="logon">How Task Scheduler logs the account on: "password" (the account's password is stored by Windows and the task
    /// runs whether anyone is logged on or not), "s4u" (no stored Windows password; the saved sign-in password must then have the
    /// machine scope), or "interactive" (only while the named user is signed in).</param>
    /// <param name="windowsPassword">The Windows account's own password, required and stored by Task Scheduler for the password logon.</param>
    /// <param name="licensePath">The key passed to the scheduled run with --license, or null for none.</param>
    public static ScheduleInfo Install(AppConfig cfg, TimeOnly at, TimeOnly? until, string command, string? user, string logon, string? windowsPassword, string? licensePath)
    {
        if (!Available) throw new ConfigException("Scheduled runs are set up with Windows Task Scheduler; this is not Windows.");
        // This is normalised before the Commands check and the "reconcile" comparison below.
        command = command.Trim().ToLowerInvariant();
        if (!Commands.Contains(command))
            throw new ConfigException($"--command must be one of {string.Join(", ", Commands)} (got \"{command}\").");
        // A null until never equals at, so only an explicit stop time can trip this.
        if (until == at) throw new ConfigException("--until must differ from --at.");
        user = string.IsNullOrWhiteSpace(user) ? CurrentUser() : user.Trim();
        if (!cfg.IsMock && command != "reconcile")
        {
            if (!PasswordStore.Exists(cfg))
                throw new ConfigException("Save the Laserfiche password first, so the scheduled run can sign in with nobody present: lfexport password --save (or tick \"Remember\" in the dashboard). Then install the task again.");
            // A missing scope fails this check just as a per-user scope does.
            if (logon == "s4u" && !string.Equals(PasswordStore.SavedScope(cfg), "Machine", StringComparison.OrdinalIgnoreCase))
                throw new ConfigException("Without the Windows account password (--no-windows-password), Windows does not load the account's profile for the task, so a password saved for that account only cannot be read. Set \"PasswordScope\": \"Machine\" in the Api section of config.json, run lfexport password --save again, then install the task again. Or install with the Windows account password instead.");
        }
        // This check applies to mock configurations too.
        if (logon == "password" && string.IsNullOrEmpty(windowsPassword))
            throw new ConfigException("The Windows account password is needed so the task runs whether anyone is logged on or not (it is kept by Windows, not by lfexport). Or use --when-logged-on or --no-windows-password.");

        var (program, arguments, workDir) = Action(cfg, command, until, licensePath, at);
        var doc = BuildXml(at, user, logon, program, arguments, workDir, command, until);
        // A unique name keeps concurrent installs from sharing a file. It is deleted in the
        // finally block below.
        var file = Path.Combine(Path.GetTempPath(), $"lfexport-task-{Guid.NewGuid():N}.xml");
        try
        {
            // UTF-16 little-endian with a byte order mark, matching the UTF-16 declaration written
            // by BuildXml.
            var settings = new XmlWriterSettings { Encoding = new UnicodeEncoding(false, true), Indent = true };
            using (var writer = XmlWriter.Create(file, settings))
                doc.Save(writer);
            // /F replaces a task of the same name, so installing again overwrites the earlier
            // task.
            var args = new List<string> { "/Create", "/TN", TaskName, "/XML", file, "/F" };
            // The Windows password goes only on the command line, never into the temp file. The
            // interactive mode passes no /RU, so the account comes from the XML UserId.
            if (logon == "password") args.AddRange(["/RU", user, "/RP", windowsPassword!]);
            else if (logon == "s4u") args.AddRange(["/RU", user, "/NP"]);
            var (code, output) = Run(args.ToArray());
            if (code != 0)
                throw new ConfigException("Task Scheduler refused the task: " + Clean(output) + " (The account needs the right \"Log on as a batch job\" for unattended runs; an administrator grants it in Local Security Policy, or installs the task.)");
        }
        finally
        {
            try { File.Delete(file); } catch { /* temp file already gone */ }
        }

        // The task is read back so the caller sees what Task Scheduler stored. If it cannot be
        // seen, the requested values are reported instead.
        var info = Query();
        if (!info.Installed)
            info = new ScheduleInfo
            {
                Available = true,
                Installed = true,
                StartTime = at.ToString("HH:mm"),
                Until = until?.ToString("HH:mm"),
                Command = command,
                User = user,
                LogonMode = logon,
                Program = program,
                Arguments = arguments,
            };
        return info;
    }

    /// <summary>Builds the command Task Scheduler runs every day: this executable (or dotnet + lfexport.dll when launched that way, so a
    /// scheduled run reads the same tool and configuration as this setup), the command, --config, the key, --unattended, --until and --from.
    /// Returns the program, the argument list and the working directory (the configuration's folder).</summary>
    /// <param name="cfg">The applied configuration; its configuration path is the scheduled run's.</param>
    /// <param name="command">The scheduled command (<see cref="Commands"/>).</param>
    /// <param name="until">A cooperative stop time, or null for none.</param>
    /// <param name="licensePath">The key, or null for none.</param>
    /// <param name="from">The task's start time, passed along with --until (omitted when either is null).</param>
    public static (string Program, string Arguments, string WorkDir) Action(
        AppConfig cfg, string command, TimeOnly? until, string? licensePath, TimeOnly? from = null)
    {
        var program = Environment.ProcessPath ?? "lfexport.exe";
        var argv = new List<string>();
        // When hosted by dotnet, the dll path must come first in the arguments.
        if (Path.GetFileNameWithoutExtension(program).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            argv.Add(Path.Combine(AppContext.BaseDirectory, "lfexport.dll"));
        argv.Add(command);
        argv.AddRange(["--config", cfg.ConfigPath]);
        if (!string.IsNullOrEmpty(licensePath)) argv.AddRange(["--license", licensePath]);
        argv.Add("--unattended");
        if (until is { } u) argv.AddRange(["--until", u.ToString("HH:mm")]);
        // --from is written only together with --until, as one token (--from=22:00), while --until
        // takes two.
        if (until is not null && from is not null) argv.Add("--from=" + from.Value.ToString("HH:mm"));
        // The scheduled run starts in the configuration's folder.
        var workDir = Path.GetDirectoryName(cfg.ConfigPath) ?? AppContext.BaseDirectory;
        return (program, string.Join(' ', argv.Select(Quote)), workDir);
    }

    /// <summary>Removes the task. Returns true if one was removed, false if there was none.</summary>
    public static bool Remove()
    {
        if (!Available) throw new ConfigException("Scheduled runs are set up with Windows Task Scheduler; this is not Windows.");
        var (code, output) = Run("/Delete", "/TN", TaskName, "/F");
        if (code == 0) return true;
        // Absence is recognised only by these phrases in the output. Every other failure throws.
        if (output.Contains("does not exist", StringComparison.OrdinalIgnoreCase) || output.Contains("cannot find", StringComparison.OrdinalIgnoreCase))
            return false;
        throw new ConfigException("Task Scheduler could not remove the task: " + Clean(output));
    }

    /// <summary>The signed-in account in the form Task Scheduler expects: DOMAIN\name (on Windows the machine name stands for the
    /// domain of a local account), or the bare name elsewhere when the domain is the machine.</summary>
    public static string CurrentUser()
    {
        var domain = Environment.UserDomainName;
        return !string.IsNullOrEmpty(domain) && (!domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) || OperatingSystem.IsWindows())
            ? domain + "\\" + Environment.UserName : Environment.UserName;
    }

    private static XDocument BuildXml(TimeOnly at, string user, string logon, string program, string arguments, string workDir, string command, TimeOnly? until)
    {
        // DateTime.Now is local, and StartBoundary is written without an offset, so the task fires
        // at this wall-clock time on this machine.
        var first = NextOccurrence(at, DateTime.Now);
        var logonType = logon switch
        {
            "password" => "Password",
            "s4u" => "S4U",
            "interactive" => "InteractiveToken",
            _ => throw new ConfigException($"Unknown logon mode \"{logon}\"."),
        };
        var description = $"LF Export Utility: '{command}' every day at {at:HH\\:mm}" +
            (until is { } u ? $", stopping cleanly at {u:HH\\:mm}; progress resumes the next day." : "; progress resumes the next day if stopped.") +
            " Installed by lfexport schedule --install.";
        // The settings below shape every run: IgnoreNew means a run still going when the next
        // trigger fires is not started twice, PT0S sets no time limit so only --until stops a long
        // run, and a failed start is retried 3 times, 10 minutes apart.
        return new XDocument(new XDeclaration("1.0", "UTF-16", null),
            new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                new XElement(Ns + "RegistrationInfo", new XElement(Ns + "Description", description), new XElement(Ns + "Author", user)),
                new XElement(Ns + "Triggers", new XElement(Ns + "CalendarTrigger",
                    new XElement(Ns + "StartBoundary", first.ToString("yyyy-MM-dd'T'HH:mm:ss")),
                    new XElement(Ns + "Enabled", "true"),
                    new XElement(Ns + "ScheduleByDay", new XElement(Ns + "DaysInterval", "1")))),
                new XElement(Ns + "Principals", new XElement(Ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(Ns + "UserId", user), new XElement(Ns + "LogonType", logonType),
                    new XElement(Ns + "RunLevel", "LeastPrivilege"))),
                new XElement(Ns + "Settings",
                    new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(Ns + "DisallowStartIfOnBatteries", "false"),
                    new XElement(Ns + "StopIfGoingOnBatteries", "false"),
                    new XElement(Ns + "AllowHardTerminate", "true"),
                    new XElement(Ns + "StartWhenAvailable", "true"),
                    new XElement(Ns + "RunOnlyIfNetworkAvailable", "true"),
                    new XElement(Ns + "IdleSettings", new XElement(Ns + "StopOnIdleEnd", "false"),
                        new XElement(Ns + "RestartOnIdle", "false")),
                    new XElement(Ns + "AllowStartOnDemand", "true"),
                    new XElement(Ns + "Enabled", "true"),
                    new XElement(Ns + "Hidden", "false"),
                    new XElement(Ns + "RunOnlyIfIdle", "false"),
                    new XElement(Ns + "WakeToRun", "true"),
                    new XElement(Ns + "ExecutionTimeLimit", "PT0S"),
                    new XElement(Ns + "Priority", "5"),
                    new XElement(Ns + "RestartOnFailure", new XElement(Ns + "Interval", "PT10M"), new XElement(Ns + "Count", "3"))),
                new XElement(Ns + "Actions", new XAttribute("Context", "Author"),
                    new XElement(Ns + "Exec", new XElement(Ns + "Command", program),
                        new XElement(Ns + "Arguments", arguments), new XElement(Ns + "WorkingDirectory", workDir)))));
    }

    /// <summary>Runs a Task Scheduler command line, redirecting its output. Returns the exit code and combined output.</summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        // ArgumentList passes each argument separately, so a password containing spaces stays a
        // single argument.
        var psi = new ProcessStartInfo(Tool!) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new ConfigException(Tool + " could not be started.");
        // Both streams are drained at the same time, before waiting, so a full pipe cannot stall
        // schtasks.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // After 60000 ms the whole process tree is killed and the call fails.
        if (!p.WaitForExit(60000))
        {
            try { p.Kill(true); } catch { /* already gone */ }
            throw new ConfigException(Tool + " did not answer within 60 seconds.");
        }
        // The wait without a timeout also lets the redirected output finish.
        p.WaitForExit();
        return (p.ExitCode, (stdout.Result + "\n" + stderr.Result).Trim());
    }

    private static string Clean(string output) => string.Join(' ', output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Trim();

    /// <summary>
    /// A value with no whitespace and no quotes stays as it is. Otherwise it is wrapped: a"b
    /// becomes "a\"b", and an empty string becomes "".
    /// </summary>
    private static string Quote(string s) => s.Length > 0 && s.All(c => !char.IsWhiteSpace(c) && c != '"')
        ? s : "\"" + s.Replace("\"", "\\\"") + "\"";

    private static List<string> SplitArgs(string s)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;
        foreach (var c in s)
        {
            // Quotes switch quoting on or off and are dropped, so --config "C:\a b\c.json" splits
            // into two tokens.
            if (c == '"') { inQuotes = !inQuotes; continue; }
            if (char.IsWhiteSpace(c) && !inQuotes) { if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); } continue; }
            cur.Append(c);
        }
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }
}
