using Lucene.Net.Util;

namespace ixvoTra.Sync.Application;

/// <summary>
/// Reads file attributes without blocking forever on a slow drive.
/// </summary>
public interface IFileSystemHelper
{
    /// <summary>
    /// Collects disk attributes with a timeout mechanism to prevent hanging on unresponsive file systems
    /// </summary>
    /// <param name="path">The file or directory path to check attributes for</param>
    /// <param name="millisecondsTimeout">Timeout in milliseconds (default: 10000ms)</param>
    /// <param name="cancellationToken">Cancellation token to support external cancellation</param>
    /// <returns>FileAttributesWrapper containing disk attributes information</returns>
    Task<FileAttributesWrapper> GetAttributesWithTimeoutAsync(string path, int millisecondsTimeout = ApplicationConstants.FileExistsTimeout, CancellationToken cancellationToken = default);
}
