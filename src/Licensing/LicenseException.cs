namespace LfExport.Licensing;

/// <summary>
/// The key cannot be accepted or its data cannot be used. The run stops with the
/// reason in plain words.
/// </summary>
public sealed class LicenseException : Exception
{
    /// <summary>
    /// The message is shown to the user as it stands, so it should be written in plain words.
    /// </summary>
    public LicenseException(string message) : base(message) { }
}

/// <summary>
/// The outcome of checking startup: whether the tool may start, a plain explanation of the
/// state, and a machine-readable status for logs, the dashboard and the inventory.
/// </summary>
public sealed class LicenseState
{
    /// <summary>
    /// CanStart allows Valid and ExpiringSoon (the warning period before expiry) only. HardStopUtc
    /// is expiry plus GraceDays, with a negative value counted as 0. DaysLeft rounds up and is read
    /// afresh on each call: 1.2 days gives 2, and -0.5 gives 0.
    /// </summary>
    public LicenseStatus Status { get; init; }

    /// <summary>The accepted payload, or null when no valid key is in place</summary>
    public LicensePayload? Payload { get; init; }

    /// <summary>The path the key was read from, for the log and the inventory</summary>
    public string Path { get; init; }

    /// <summary>The key file's own "last written" time (UTC)</summary>
    public DateTime FileWriteUtc { get; init; }

    /// <summary>The identifier this machine shows a vendor; empty when there is nothing to show yet</summary>
    public string MachineId { get; init; } = "";

    /// <summary>Whether startup may go ahead (valid, or in the warning period before expiry)</summary>
    public bool CanStart => Status is LicenseStatus.Valid or LicenseStatus.ExpiringSoon;

    /// <summary>
    /// The last moment work is allowed: the end of the grace period after the key expires.
    /// Null when no valid key is in place.
    /// </summary>
    public DateTime? HardStopUtc =>
        Payload is { } p ? p.ExpiresUtc.AddDays(Math.Max(0, p.GraceDays)) : null;

    /// <summary>
    /// Whole days left before the key expires, rounded up; zero or less once it has expired,
    /// and zero when no valid key is in place.
    /// </summary>
    public int DaysLeft =>
        Payload is { } p ? (int)Math.Ceiling((p.ExpiresUtc - Clock.UtcNow).TotalDays) : 0;

    /// <summary>The warning line: the same plain text for the log, the dashboard and diagnostics details</summary>
    public string Message { get; init; } = "";
}
