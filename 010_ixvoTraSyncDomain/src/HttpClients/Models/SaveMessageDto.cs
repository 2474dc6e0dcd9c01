/*
 * Describes one message to be saved: the saving user, the message id and subject, the target file
 * name, tokens, the uploader kind, an optional storage destination and path, saved attachments,
 * email addresses and threading headers, all under camelCase JSON names. MapFromSavedMessage turns
 * the storage-related fields into a StorageAccessTokenDto when a storage is set.
 */
using System;
using System.Collections.Generic;

using System.Text.Json.Serialization;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class SaveMessageDto
{
    [JsonPropertyName("id")] public required Guid Id { get; set; }
    [JsonPropertyName("userId")] public required Guid UserId { get; set; }
    [JsonPropertyName("messageId")] public required string MessageId { get; set; }
    /// <summary>
    /// The JSON key is "messageName", not "targetFileName", so payloads must use that key for this
    /// value.
    /// </summary>
    [JsonPropertyName("messageName")] public required string TargetFileName { get; set; }
    [JsonPropertyName("outlookToken")] public required string OutlookToken { get; set; }
    [JsonPropertyName("integrationProfileId")] public string? IntegrationProfileId { get; set; }
    [JsonPropertyName("integrationToken")] public string? IntegrationToken { get; set; }
    [JsonPropertyName("typeUploader")] public required TypeUploader TypeUploader { get; set; }
    [JsonPropertyName("messageSubject")] public required string MessageSubject { get; set; }
    [JsonPropertyName("storageId")] public Guid? StorageId { get; set; }
    [JsonPropertyName("storageType")] public StorageType? StorageType { get; set; }
    [JsonPropertyName("destinationItemId")] public string? DestinationItemId { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("savedAttachments")] public List<SavedAttachmentDto> SavedAttachments { get; set; } = [];
    [JsonPropertyName("attachmentsSubfolders")] public AttachmentsSubfoldersUserOption? AttachmentsSubfolders { get; set; }
    [JsonPropertyName("sourceFolderName")] public string? SourceFolderName { get; set; }
    [JsonPropertyName("emailAddresses")] public List<string> EmailAddresses { get; set; } = [];
    [JsonPropertyName("serviceEndpoint")] public string? ServiceEndpoint { get; set; }
    [JsonPropertyName("conversationId")] public string? ConversationId { get; set; }
    [JsonPropertyName("replyTo")] public string? ReplyTo { get; set; }
    [JsonPropertyName("references")] public string? References { get; set; }

    /// <summary>
    /// Builds an access-token record from StorageId, StorageType, IntegrationToken and
    /// ServiceEndpoint; the token and endpoint are copied as they are and may be null in the
    /// result.
    /// </summary>
    public StorageAccessTokenDto? MapFromSavedMessage()
    {
        // Both StorageId and StorageType must be set; with StorageId set but StorageType null, for
        // example, there is no complete storage to describe and null is returned.
        if(StorageId is null || StorageType is null) return null;
        var storage = new StorageAccessTokenDto()
        {
            StorageId = StorageId.Value,
            StorageType = StorageType.Value,
            AccessToken = IntegrationToken,
            ServiceEndpoint = ServiceEndpoint
        };
        return storage;
    }
}
