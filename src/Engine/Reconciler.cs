namespace LfExport.Engine;

// Placeholder until issue 4 (Reconciler and RightsRequest) lands.
public sealed class Reconciler
{
    public Reconciler(Workspace ws, AppConfig cfg) { }
    public bool Automatic { get; init; }

    public int Run(bool refreshOnlineCounts, bool includeImportFile, CancellationToken ct) => throw new NotImplementedException("Reconciler: issue 4.");
}
