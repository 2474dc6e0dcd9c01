/*
 * Models a storage record as exchanged in JSON, together with its root folder, and derives display
 * and path values from them. StorageDto answers whether the current user and sync instance should
 * scan it, builds a title from the custom name and the root-folder name, and asks its root folder
 * for a file-system path. The root folder's ID is a Base64 string of UTF-8 JSON; the folder
 * decodes it on first request and caches the path it contains for later calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ixvoTra.Sync.Domain.Helpers;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class StorageDto
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("userId")] public Guid UserId { get; set; }

    [JsonPropertyName("accountIntegrationId")]
    public Guid? AccountIntegrationId { get; set; }

    [JsonPropertyName("integrationProfileId")]
    public string? IntegrationProfileId { get; set; }

    [JsonPropertyName("windowsUserSid")] public string? WindowsUserSid { get; set; }

    [JsonPropertyName("status")] public StorageStatus Status { get; set; }
    [JsonPropertyName("type")] public StorageType Type { get; set; }

    [JsonPropertyName("ownerUser")] public string? OwnerUser { get; set; }

    [JsonPropertyName("rootFolder")] public StorageInfoFolderDto? RootFolder { get; set; }

    /// <summary>
    /// With System.Text.Json, the object values here arrive as JsonElement instances rather than
    /// typed values.
    /// </summary>
    [JsonPropertyName("extraProperties")] public IDictionary<string, object?>? ExtraProperties { get; set; }

    [JsonPropertyName("isPublic")] public bool IsPublic { get; set; }

    [JsonPropertyName("customName")] public string? CustomName { get; set; }

    [JsonPropertyName("serviceEndpoint")] public string? ServiceEndpoint { get; set; }

    /// <summary>
    /// Null leaves the storage open to every sync instance in IsScannableStorage.
    /// </summary>
    [JsonPropertyName("syncInstanceId")] public Guid? SyncInstanceId { get; set; }

    [JsonPropertyName("foldersIndexingIsEnable")]
    public bool FoldersIndexingIsEnable { get; set; }

    [JsonPropertyName("foldersIndexingInterval")]
    public TimeSpan FoldersIndexingInterval { get; set; }

    [JsonPropertyName("foldersIndexingScanStartTime")]
    public TimeOnly FoldersIndexingScanStartTime { get; set; }

    [JsonPropertyName("foldersIndexingLastSuccessfulScanAt")]
    public DateTime? FoldersIndexingLastSuccessfulScanAt { get; set; }

    [JsonPropertyName("messagesIndexingIsEnable")]
    public bool MessagesIndexingIsEnable { get; set; }

    [JsonPropertyName("messagesIndexingInterval")]
    public TimeSpan MessagesIndexingInterval { get; set; }

    [JsonPropertyName("messagesIndexingScanStartTime")]
    public TimeOnly MessagesIndexingScanStartTime { get; set; }

    [JsonPropertyName("messagesIndexingLastSuccessfulScanAt")]
    public DateTime? MessagesIndexingLastSuccessfulScanAt { get; set; }

    [JsonPropertyName("folderDepthToConsider")]
    public int FolderDepthToConsider { get; set; }

    /// <summary>
    /// Only file-system storages yield a root folder path; every other type returns null even when a
    /// root folder is set.
    /// </summary>
    public string? GetRootFolderPath()
    {
        return Type != StorageType.FileSystem
            ? null
            : RootFolder?.GetRootFolderPath();
    }

    public string? GetDisplayTitle()
    {
        // A blank custom name falls back to the root folder name alone; CustomName "Docs" with
        // root "Share" yields "Docs (Share)", and with no root folder it yields "Docs ()".
        return string.IsNullOrWhiteSpace(CustomName)
            ? RootFolder?.Name
            : $"{CustomName} ({RootFolder?.Name})";
    }

    public bool IsScannableStorage(Guid currentUserId, Guid currentInstanceId)
    {
        // Both must hold: the storage belongs to this user, and its SyncInstanceId is null or
        // equals the current instance.
        return currentUserId == UserId
               && SyncIdentityHelper.IsAvailableToInstance(SyncInstanceId, currentInstanceId);
    }
}

public class StorageInfoFolderDto
{
    /// <summary>
    /// Cache for the decoded path; it stays empty until a decode produces a non-blank path.
    /// </summary>
    private string? rootFolderPath;

    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("namePrefix")] public string? NamePrefix { get; set; }
    [JsonPropertyName("storageId")] public Guid StorageId { get; set; }
    [JsonPropertyName("storageType")] public StorageType StorageType { get; set; }
    [JsonPropertyName("isRootFolder")] public bool IsRootFolder { get; set; }
    [JsonPropertyName("isFavorite")] public bool IsFavorite { get; set; }
    [JsonPropertyName("webUrl")] public string? WebUrl { get; set; }
    [JsonPropertyName("imageUrl")] public string? ImageUrl { get; set; }
    [JsonPropertyName("isReadOnly")] public bool IsReadOnly { get; set; }

    public string? GetRootFolderPath()
    {
        // A cached path skips the decode; a blank decoded path is never treated as cached, so it
        // is decoded again on the next call.
        if (!string.IsNullOrWhiteSpace(rootFolderPath))
        {
            return rootFolderPath;
        }

        if (string.IsNullOrWhiteSpace(Id))
        {
            return null;
        }

        // FromBase64String throws FormatException on an ID that is not valid Base64, and the
        // deserializer throws JsonException on malformed JSON; neither is caught here.
        var decodedBytes = Convert.FromBase64String(Id);
        var decoded = System.Text.Encoding.UTF8.GetString(decodedBytes);
        var item = JsonSerializer.Deserialize<FolderItemIdModel>(decoded);

        // The deserializer returns null when the decoded text is the JSON literal null.
        if (item is null)
        {
            return null;
        }

        rootFolderPath = item.Path;
        return rootFolderPath;
    }
}
