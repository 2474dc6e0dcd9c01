/*
 * Holds an OAuth token set with its client settings under camelCase JSON names, and works out the
 * expiry time from the creation time plus ExpiresIn seconds.
 */
using System;
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Domain.OAuth
{
    public class OAuthInfo
    {
        [JsonPropertyName("tokenType")] public string TokenType { get; set; }

        [JsonPropertyName("expiresIn")] public int ExpiresIn { get; set; }

        [JsonPropertyName("accessToken")] public string AccessToken { get; set; }

        [JsonPropertyName("refreshToken")] public string RefreshToken { get; set; }

        [JsonPropertyName("clientId")] public string ClientId { get; set; }

        [JsonPropertyName("clientSecret")] public string ClientSecret { get; set; }

        [JsonPropertyName("redirectUri")] public string RedirectUri { get; set; }

        /// <summary>
        /// Computed and not serialized; for example, CreationTime 10:00:00 with ExpiresIn 3600
        /// gives 11:00:00.
        /// </summary>
        [JsonIgnore] public DateTimeOffset ExpirationTime => CreationTime + TimeSpan.FromSeconds(ExpiresIn);

        /// <summary>
        /// Starts as the local current time, so a deserialized object keeps its original value only
        /// if the JSON supplies creationTime.
        /// </summary>
        [JsonPropertyName("creationTime")] public DateTimeOffset CreationTime { get; set; } = DateTimeOffset.Now;

        public OAuthInfo()
        {
        }

        public OAuthInfo(string tokenType, int expiresIn, string accessToken, string refreshToken, 
            string clientId, string clientSecret, string redirectUri)
        {
            // Every string except refreshToken throws ArgumentNullException when null;
            // refreshToken may be null.
            TokenType = tokenType ?? throw new ArgumentNullException(nameof(tokenType));
            ExpiresIn = expiresIn;
            AccessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
            RefreshToken = refreshToken;
            ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            ClientSecret = clientSecret ?? throw new ArgumentNullException(nameof(clientSecret));
            RedirectUri = redirectUri ?? throw new ArgumentNullException(nameof(redirectUri));
        }
        /// <summary>
        /// Expired only once the expiry time is strictly in the past, so the token still counts as
        /// valid at the exact expiry instant.
        /// </summary>
        public bool IsExpired()
        {
            return ExpirationTime < DateTimeOffset.Now;
        }
    }
}
