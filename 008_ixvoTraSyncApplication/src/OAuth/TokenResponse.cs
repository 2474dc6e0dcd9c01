/*
 * Models an OAuth token endpoint's JSON reply, with each attribute mapping a snake_case field to
 * its property for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Application.OAuth
{
    public class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Nullable, so an absent expires_in stays null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("expires_in")]
        public int? ExpiresIn { get; set; }

        [JsonPropertyName("token_type")]
        public string TokenType { get; set; }
    }
}
