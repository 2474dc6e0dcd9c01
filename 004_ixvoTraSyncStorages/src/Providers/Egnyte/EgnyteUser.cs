/*
 * An Egnyte user whose id, through the base resource, is an int, with user name, email and user
 * type.
 */
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte
{
    public class EgnyteUser : EgnyteResource<int>
    {
        #region Properties
        [JsonPropertyName("userName")]
        public string? UserName
        {
            get; set;
        }

        [JsonPropertyName("email")]
        public string? Email
        {
            get; set;
        }

        /// <summary>
        /// Null when the reply has no userType.
        /// </summary>
        [JsonPropertyName("userType")]
        public EgnyteUserType? UserType
        {
            get; set;
        }
        #endregion
    }
}
