/*
 * Values for a storage item and how to reach it, fixed at construction; only OutlookAccessToken is
 * settable, which is why WithItemId copies it separately.
 */
using System;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Shared.OAuth;

public class StorageDescriptor(
    Guid storageId,
    StorageType storageType,
    string itemId,
    string accessToken = null,
    string serviceEndpoint = null
)
{
    public Guid StorageId { get; } = storageId;
    public StorageType StorageType { get; } = storageType;
    public string ItemId { get; } = itemId;
    public string AccessToken { get; } = accessToken;
    public string ServiceEndpoint { get; } = serviceEndpoint;
    public string OutlookAccessToken { get; set; }
}
