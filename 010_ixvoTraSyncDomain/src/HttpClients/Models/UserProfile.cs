/*
 * JSON shape of a user profile: email, ID, and optional permission and license-feature flags.
 */
namespace ixvoTra.Sync.Domain.HttpClients.Models;

using System.Text.Json.Serialization;

public class UserProfile
{
    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("extraProperties")]
    public ExtraProperties? ExtraProperties { get; set; }
}
