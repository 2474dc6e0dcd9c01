/*
 * A read-only list of storage types treated as unsupported; it holds only Google.
 */
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Application.Common;

public static class NotSupportedStorages
{
    public static readonly IReadOnlyList<StorageType> Types = [StorageType.Google];
}
