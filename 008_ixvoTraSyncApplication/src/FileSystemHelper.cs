/*
 * Reads file or directory attributes on a pool thread and races that read against a delay, so the
 * caller waits no longer than the timeout. Failures come back inside a wrapper instead of as
 * exceptions, and null means a blank path, a timeout or a cancellation.
 */
namespace ixvoTra.Sync.Application;

/// <summary>
/// Exactly one of the two is meaningful: when InnerException is set, FileAttributes keeps its
/// default zero value.
/// </summary>
public class FileAttributesWrapper
{
    public Exception InnerException { get; set; }
    public FileAttributes FileAttributes { get; set; }
}

internal class FileSystemHelper : IFileSystemHelper
{
    /// <summary>
    /// Returns File or Directory Attributes and handle exceptions if any happens.
    /// </summary>
    public async Task<FileAttributesWrapper> GetAttributesWithTimeoutAsync(string path,
        int millisecondsTimeout = ApplicationConstants.FileExistsTimeout,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        Task<FileAttributesWrapper> work = Task.Run(() => ConstructWrapper(path), cancellationToken);
        Task timeout = Task.Delay(millisecondsTimeout, cancellationToken);
        // A cancelled token completes the delay first, which also yields null. On timeout the read
        // keeps running unobserved.
        Task finished = await Task.WhenAny(work, timeout).ConfigureAwait(false);

        return finished != work ? null : await work.ConfigureAwait(false);
    }

    private static FileAttributesWrapper ConstructWrapper(string path)
    {
        var wrapper = new FileAttributesWrapper();
        try
        {
            wrapper.FileAttributes = File.GetAttributes(path);
        }
        catch (Exception e)
        {
            wrapper.InnerException = e;
        }

        return wrapper;
    }
}
