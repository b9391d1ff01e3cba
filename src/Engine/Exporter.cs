using LfExport.Licensing;
using LfExport.Sources;

namespace LfExport.Engine;

// Placeholder until issue 3 (Exporter) lands.
public sealed class Exporter
{
    public Exporter(AppConfig cfg, ISource src, Workspace ws, LicenseState license) { }

    public Task<int> RunAsync(bool retryFailed, HashSet<int>? onlyTops, CancellationToken ct) => throw new NotImplementedException("Exporter: issue 3.");
}
