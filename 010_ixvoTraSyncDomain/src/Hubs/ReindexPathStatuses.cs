/*
 * String status codes for a path reindex request; each constant's value equals its own name, so
 * they compare as plain strings.
 */
namespace ixvoTra.Sync.Domain.Hubs;

public static class ReindexPathStatuses
{
    public const string Started = "Started";
    public const string Busy = "Busy";
    public const string InvalidStorageId = "InvalidStorageId";
    public const string InvalidPath = "InvalidPath";
    public const string InvalidItemId = "InvalidItemId";
    public const string Unsupported = "Unsupported";
    public const string Unavailable = "Unavailable";
}
