using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte;

/// <summary>
/// Specifies the available user permission levels within the Egnyte storage provider.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EgnyteUserType
{
    /// <summary>
    /// Serialized by name, so casing changes alter the JSON.
    /// </summary>
    Admin = 1,
    Power = 2,
    Standard = 3
}
