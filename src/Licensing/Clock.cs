namespace LfExport.Licensing;

/// <summary>
/// The single clock used for all licence decisions.
/// </summary>
public static class Clock
{
    /// <summary>
    /// This is UTC, so comparing it with ExpiresUtc needs no time-zone conversion.
    /// </summary>
    public static DateTime UtcNow => DateTime.UtcNow;
}
