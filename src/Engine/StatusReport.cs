using LfExport.Licensing;

namespace LfExport.Engine;

/// <summary>One top folder's line in status and the dashboard's overview.</summary>
public sealed class StatusRow
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public TopStatus Inventory { get; set; }
    public int Folders { get; set; }
    public long Documents { get; set; }
    public long Exported { get; set; }
    public long Issues { get; set; }
    public long ToDo { get; set; }
    public long Bytes { get; set; }
}

// Placeholder until issue 5 (Status and the result index cache) lands.
public static class StatusReport
{
    public static List<StatusRow> Rows(Workspace ws, bool hashContent) => throw new NotImplementedException("StatusReport: issue 5.");
    public static int Run(Workspace ws, LicenseState license) => throw new NotImplementedException("StatusReport: issue 5.");
}
