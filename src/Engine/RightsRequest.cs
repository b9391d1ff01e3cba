using System.Text;

namespace LfExport.Engine;

// Placeholder until issue 4 (Reconciler and RightsRequest) lands.
public sealed class RightsRequest
{
    public bool Any => DeniedFolders + DeniedDocuments > 0;
    public int DeniedFolders { get; private set; }
    public int DeniedDocuments { get; private set; }

    public void RenderSections(StringBuilder sb, string account) => throw new NotImplementedException("RightsRequest: issue 4.");
}
