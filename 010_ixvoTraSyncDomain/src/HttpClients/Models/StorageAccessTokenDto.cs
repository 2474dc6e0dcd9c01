/*
 * Pairs a storage id and storage type with an optional access token and service endpoint.
 */
using System;
using System.Text.Json.Serialization;
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class StorageAccessTokenDto
{
    [JsonPropertyName("storageId")]
    public Guid StorageId { get; set; }


    [JsonPropertyName("storageType")]
    public StorageType StorageType { get; set; }

    /// <summary>
    /// The JSON key is "AccessToken", capitalized unlike its camelCase neighbours.
    /// </summary>
    [JsonPropertyName("AccessToken")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("serviceEndpoint")]
    public string? ServiceEndpoint { get; set; }
}
