namespace LfExport.Engine;

// Placeholder until issue 5 (Status and the result index cache) lands: no cache is read or written.
public sealed partial class ResultIndex
{
    private bool LoadCache(string cachePath, string resultsPath, out string why)
    {
        why = "the cache is not written yet";
        return false;
    }

    public void Save(string cachePath) { }
}
