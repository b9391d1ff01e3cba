/*
 * Unit tests of the rules the jobs rest on, called directly without a Harness or a source.
 * ExportRules picks which part of an entry to export and its extension, and ErrorRules maps an
 * HTTP status and message to an ErrorKind. Retry.RunAsync repeats only retryable failures up to
 * MaxRetries. The workspace's JSONL manifests must survive a cut-off line, and its lock must
 * refuse a second holder.
 */
using LfExport.Engine;
using LfExport.Sources;
using LfExport.Util;
using Xunit;

namespace LfExport.Tests;

/// <summary>The rules the jobs rest on: what is exported, how failures are classified and retried.</summary>
public class RuleTests
{
    [Fact]
    public void ExportRulesChooseThePartAndExtension()
    {
        var edoc = new LfEntry { Extension = ".DOCX", PageCount = 3 };
        var pages = new LfEntry { PageCount = 3 };
        // An entry with an extension and pages exports its electronic file under Auto but its
        // pages under PreferImage; pages alone give Image and an empty entry gives Nothing;
        // HasEdoc without pages keeps Edoc even under PreferImage.
        Assert.Equal(ExportPart.Edoc, ExportRules.Decide(edoc, "Auto"));
        Assert.Equal(ExportPart.Image, ExportRules.Decide(edoc, "PreferImage"));
        Assert.Equal(ExportPart.Image, ExportRules.Decide(pages, "Auto"));
        Assert.Equal(ExportPart.Nothing, ExportRules.Decide(new LfEntry(), "Auto"));
        Assert.Equal(ExportPart.Edoc, ExportRules.Decide(new LfEntry { HasEdoc = true }, "PreferImage"));
        // The extension comes from the entry, lowercased and without its dot; HasEdoc without an
        // extension gives bin, and the tiff image format is written as tif.
        Assert.Equal("docx", ExportRules.Extension(edoc, ExportPart.Edoc, "PDF"));
        Assert.Equal("bin", ExportRules.Extension(new LfEntry { HasEdoc = true }, ExportPart.Edoc, "PDF"));
        Assert.Equal("tif", ExportRules.Extension(pages, ExportPart.Image, "tiff"));
    }

    [Theory]
    [InlineData(500, "HTTP 500 Image data on page 1 is corrupt [6000:0x80131600]", ErrorKind.Content)]
    [InlineData(500, "HTTP 500 Page 2 of the document could not be read", ErrorKind.Content)]
    [InlineData(403, "HTTP 403", ErrorKind.AccessDenied)]
    [InlineData(0, "something new", ErrorKind.Unclassified)]
    public void BuiltInRulesClassifyWhatTheSourcesRaise(int status, string message, ErrorKind kind)
        => Assert.Equal(kind, ErrorRules.LoadBuiltIn().Classify(status, message).Kind);

    [Fact]
    public async Task RetryRepeatsOnlyTransientFailures()
    {
        // MaxRetries 2 allows three attempts in all; the 1 ms base delay keeps the waits short.
        var cfg = new AppConfig { MaxRetries = 2, RetryBaseDelayMs = 1 };
        int calls = 0;
        Task<int> Failing(SourceException ex) { calls++; throw ex; }

        await Assert.ThrowsAsync<SourceException>(() => Retry.RunAsync(() => Failing(new SourceException(ErrorKind.Transient, "busy")), cfg, "t", default));
        Assert.Equal(3, calls);
        calls = 0;
        // A transient failure marked Outage is not retried: one call only.
        await Assert.ThrowsAsync<SourceException>(() => Retry.RunAsync(() => Failing(new SourceException(ErrorKind.Transient, "down") { Outage = true }), cfg, "t", default));
        Assert.Equal(1, calls);
        calls = 0;
        // AccessDenied is final after the first attempt.
        await Assert.ThrowsAsync<SourceException>(() => Retry.RunAsync(() => Failing(new SourceException(ErrorKind.AccessDenied, "no")), cfg, "t", default));
        Assert.Equal(1, calls);
        calls = 0;
        // Unreachable is retried: the first call throws, the second returns 7.
        Assert.Equal(7, await Retry.RunAsync(() => ++calls < 2 ? Failing(new SourceException(ErrorKind.Unreachable, "x")) : Task.FromResult(7), cfg, "t", default));
    }

    [Fact]
    public void ManifestFilesSurviveACutOffLineAndTheLockIsExclusive()
    {
        var ws = new Workspace(Directory.CreateTempSubdirectory("lfexport-ws-").FullName);
        ws.Ensure();
        // The second line is cut off in the middle of a record.
        File.WriteAllText(ws.DeletedPath, "{\"id\":1,\"path\":\"a\"}\n{\"id\":2,\"pa");
        using (var a = new JsonlAppender(ws.DeletedPath)) a.Append(new DeletedRecord { Id = 3, Path = "b" });
        // Reading gives ids 1 and 3, so the cut record is dropped and the appended one is read
        // whole.
        Assert.Equal([1, 3], Workspace.ReadJsonl<DeletedRecord>(ws.DeletedPath).Select(d => d.Id));

        // While a lock is held, a second AcquireLock throws ConfigException; once it is disposed
        // the lock can be taken again.
        using (ws.AcquireLock())
            Assert.Throws<ConfigException>(() => ws.AcquireLock());
        ws.AcquireLock().Dispose();
        Directory.Delete(ws.Root, true);
    }
}
