/*
 * Returns a new storage descriptor for a different item, carrying over the storage id, type, both
 * tokens and the endpoint; the original descriptor is not changed.
 */
using ixvoTra.Sync.Shared.OAuth;

namespace ixvoTra.Sync.Shared.Extensions;

public static class StorageDescriptorExtensions
{
    public static StorageDescriptor WithItemId(this StorageDescriptor descriptor, string itemId)
    {
        return new StorageDescriptor(
            descriptor.StorageId,
            descriptor.StorageType,
            itemId,
            descriptor.AccessToken,
            descriptor.ServiceEndpoint
        )
        {
            OutlookAccessToken = descriptor.OutlookAccessToken
        };
    }
}
