/*
 * Records one saved attachment: its ids, base and template file names, owning message and
 * destination item, plus an optional storage id, storage type, tokens and service endpoint.
 */
using System;
using System.Text.Json.Serialization;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class SavedAttachmentDto
{
    [JsonPropertyName("id")] public required Guid Id { get; set; }
    [JsonPropertyName("baseFileName")] public required string BaseFileName { get; set; }
    [JsonPropertyName("templateFileName")] public required string TemplateFileName { get; set; }
    [JsonPropertyName("attachmentId")] public required string AttachmentId { get; set; }
    [JsonPropertyName("messageId")] public required string MessageId { get; set; }
    [JsonPropertyName("destinationItemId")] public required string DestinationItemId { get; set; }
    /// <summary>
    /// The JSON key here is "StorageId" with a capital S, unlike the camelCase keys around it, so
    /// matching depends on the serializer's case handling.
    /// </summary>
    [JsonPropertyName("StorageId")] public Guid? StorageId { get; set; }
    [JsonPropertyName("storageType")] public StorageType? StorageType  { get; set; } 
    [JsonPropertyName("outlookToken")] public string? OutlookToken  { get; set; }
    [JsonPropertyName("integrationToken")] public string? IntegrationToken  { get; set; }
    [JsonPropertyName("serviceEndpoint")] public string? ServiceEndpoint  { get; set; }
}
