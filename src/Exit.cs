namespace LfExport;

/// <summary>The exit codes of the commands, as 'lfexport help' lists them.</summary>
public static class Exit
{
    public const int Success = 0;
    public const int HardFailure = 1;
    public const int NoWork = 2;
    public const int LicenseError = 3;
    public const int Partial = 4;
    public const int Paused = 6;
    public const int Cancelled = 130;
}
