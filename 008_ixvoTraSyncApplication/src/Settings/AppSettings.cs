/*
 * Holds the persisted settings, with the OAuth info stored under the JSON key "authInfo".
 */
using System.Text.Json.Serialization;
using ixvoTra.Sync.Domain.OAuth;

namespace ixvoTra.Sync.Application.Settings;

public class AppSettings
{
    [JsonPropertyName("authInfo")]
    public OAuthInfo? OAuthInfo { get; set; }
}
