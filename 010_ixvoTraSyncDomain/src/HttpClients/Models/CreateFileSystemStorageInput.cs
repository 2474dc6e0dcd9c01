/*
 * Carries a computer name, a path and an optional sync instance id under camelCase JSON names, as
 * input for creating a file-system storage.
 */
using System;
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class CreateFileSystemStorageInput
{
    [JsonPropertyName("computerName")]
    public string? ComputerName { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("syncInstanceId")]
    public Guid? SyncInstanceId { get; set; }
}
