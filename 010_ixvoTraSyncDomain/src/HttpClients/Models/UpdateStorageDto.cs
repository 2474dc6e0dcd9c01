/*
 * Carries the JSON body for updating a storage's name, sync instance, folder depth and indexing
 * settings. Unlike in StorageDto, the indexing fields are nullable here, so they can be left
 * unset.
 */
namespace ixvoTra.Sync.Domain.HttpClients.Models;

using System.Text.Json.Serialization;

public class UpdateStorageDto
{
    [JsonPropertyName("storageId")] public Guid StorageId { get; set; }
    [JsonPropertyName("customName")] public string? CustomName { get; set; }
    [JsonPropertyName("syncInstanceId")] public Guid? SyncInstanceId { get; set; }

    /// <summary>
    /// Being a plain int, an unset depth serializes as 0, whereas an unset nullable field
    /// serializes as null by default.
    /// </summary>
    [JsonPropertyName("folderDepthToConsider")]
    public int FolderDepthToConsider { get; set; }

    [JsonPropertyName("foldersIndexingIsEnable")]
    public bool? FoldersIndexingIsEnable { get; set; }

    [JsonPropertyName("foldersIndexingInterval")]
    public TimeSpan? FoldersIndexingInterval { get; set; }

    [JsonPropertyName("foldersIndexingScanStartTime")]
    public TimeOnly? FoldersIndexingScanStartTime { get; set; }

    [JsonPropertyName("foldersIndexingLastSuccessfulScanAt")]
    public DateTime? FoldersIndexingLastSuccessfulScanAt { get; set; }

    [JsonPropertyName("messagesIndexingIsEnable")]
    public bool? MessagesIndexingIsEnable { get; set; }

    [JsonPropertyName("messagesIndexingInterval")]
    public TimeSpan? MessagesIndexingInterval { get; set; }

    [JsonPropertyName("messagesIndexingScanStartTime")]
    public TimeOnly? MessagesIndexingScanStartTime { get; set; }

    [JsonPropertyName("messagesIndexingLastSuccessfulScanAt")]
    public DateTime? MessagesIndexingLastSuccessfulScanAt { get; set; }
}
