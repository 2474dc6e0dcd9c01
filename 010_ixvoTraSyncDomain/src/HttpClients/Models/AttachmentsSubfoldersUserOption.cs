/*
 * Holds a JSON-mapped on/off flag and an optional path for attachment subfolders.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Domain.HttpClients.Models;

public class AttachmentsSubfoldersUserOption
{
    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }
}
