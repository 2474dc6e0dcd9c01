// Stands in for ArchiveHooks of the Serilog.Sinks.File.Archive package (not served here): a rolled
// log file that the file sink is about to delete for its retained-file limit is kept as a
// compressed copy "<file>.gz" beside it.
using System.IO.Compression;

namespace Serilog.Sinks.File.Archive;

public class ArchiveHooks : FileLifecycleHooks
{
    private readonly CompressionLevel _compressionLevel;

    public ArchiveHooks(CompressionLevel compressionLevel)
    {
        _compressionLevel = compressionLevel;
    }

    public override void OnFileDeleting(string path)
    {
        try
        {
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var target = new FileStream(path + ".gz", FileMode.Create, FileAccess.Write, FileShare.None);
            using var gzip = new GZipStream(target, _compressionLevel);
            source.CopyTo(gzip);
        }
        catch (Exception ex)
        {
            // Rethrown, so the sink keeps the log file rather than deleting it unarchived.
            Serilog.Debugging.SelfLog.WriteLine("Rolled log file {0} was not archived: {1}", path, ex);
            throw;
        }
    }
}
