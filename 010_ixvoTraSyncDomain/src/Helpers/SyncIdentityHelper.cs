/*
 * Helpers for instance IDs: a short form for display, and a check of whether a sync record applies
 * to this instance.
 */
namespace ixvoTra.Sync.Domain.Helpers;

public static class SyncIdentityHelper
{
    public static string? GetShortInstanceIdAsString(Guid? instanceId)
    {
        // Takes the first eight characters of the default hyphenated form; null input gives null.
        return instanceId?.ToString()[..8];
    }

    public static bool IsAvailableToInstance(this Guid? syncInstanceId, Guid currentInstanceId)
    {
        // A null sync instance ID matches any current instance.
        return syncInstanceId is null || currentInstanceId == syncInstanceId;
    }
}
