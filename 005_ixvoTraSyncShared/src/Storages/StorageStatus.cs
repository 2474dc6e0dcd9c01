/*
 * Storage availability, numbered from one, so zero matches neither state.
 */
namespace ixvoTra.Sync.Shared.Storages;

public enum StorageStatus
{
    Online = 1,
    Offline = 2
}
