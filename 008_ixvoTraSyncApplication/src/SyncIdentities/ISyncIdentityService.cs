/*
 * Gives the instance id as a Guid, or as a short string asynchronously.
 */
namespace ixvoTra.Sync.Application.SyncIdentities;

public interface ISyncIdentityService
{
    Task<string> GetShortInstanceIdAsString();

    Guid GetInstanceId();
}
