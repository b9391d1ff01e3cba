namespace LfExport.Ops;

/// <summary>
/// Status of the scheduled export task as read from Windows Task Scheduler.
/// </summary>
public sealed class ScheduleInfo
{
    /// <summary>False off Windows: there is no task scheduler to ask.</summary>
    public bool Available { get; set; }
    public bool Installed { get; set; }
    public string? StartTime { get; set; }
    public string? Until { get; set; }
    public string? Command { get; set; }
    public string? User { get; set; }
    /// <summary>Logon type: "interactive", "password", or "s4u"; null when unreadable.</summary>
    public string? LogonMode { get; set; }
    /// <summary>Program path read out of the task definition (the executable that will be started).</summary>
    public string? Program { get; set; }
    /// <summary>Arguments read out of the task definition.</summary>
    public string? Arguments { get; set; }
    /// <summary>Set when Windows would not answer.</summary>
    public string? Error { get; set; }

    public string Describe()
    {
        // Checked in this order: not Windows, then a query error, then no task installed.
        if (!Available) return "Scheduled runs are set up with Windows Task Scheduler; this is not Windows.";
        if (Error != null) return "Task Scheduler could not be asked: " + Error;
        if (!Installed) return "No scheduled task \"LF Export Utility\" is installed.";
        // An unrecognised logon type is shown as read; a null one as nothing.
        var mode = LogonMode switch
        {
            "password" => "runs whether anyone is logged on or not (account password stored by Windows)",
            "s4u" => "runs whether anyone is logged on or not (no account password stored; needs Api.PasswordScope Machine)",
            "interactive" => "runs only while that account is logged on",
            _ => LogonMode ?? ""
        };
        // For example: "… every day at 02:00, stopping at 06:00, as …". The stopping part appears
        // only when Until is set.
        return $"Scheduled task \"LF Export Utility\": '{Command}' every day at {StartTime}{(Until != null ? ", stopping at " + Until : "")}, as {User}; {mode}.";
    }
}
