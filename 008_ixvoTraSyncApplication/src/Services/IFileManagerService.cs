/*
 * Opens a location asynchronously; no result value comes back.
 */
namespace ixvoTra.Sync.Application.Services;

public interface IFileManagerService
{
    Task Open(string location);
}
