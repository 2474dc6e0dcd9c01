/*
 * JSON shapes for a profile's extra properties: permission flags and license-feature flags, each
 * bound to the exact key the JSON uses.
 */
namespace ixvoTra.Sync.Domain.HttpClients.Models;

using System.Text.Json.Serialization;

public class ExtraProperties
{
    [JsonPropertyName("Permissions")]
    public Permissions? Permissions { get; set; }
    [JsonPropertyName("LicenseFeatures")]
    public LicenseFeatures? LicenseFeatures { get; set; }
}

public class LicenseFeatures
{
    /// <summary>
    /// The keys contain colons and dots, so explicit names are needed; a missing key leaves the
    /// flag false.
    /// </summary>
    [JsonPropertyName("Feature:Autopilot")]
    public bool FeatureAutopilot { get; set; }

    [JsonPropertyName("Feature:SearchMessages")]
    public bool FeatureSearchMessages { get; set; }
}

public class Permissions
{
    [JsonPropertyName("Storage.Create")]
    public bool StorageCreate { get; set; }
    [JsonPropertyName("Storage.Delete")]
    public bool StorageDelete { get; set; }
    [JsonPropertyName("Storage.Publish")]
    public bool StoragePublish { get; set; }
}
