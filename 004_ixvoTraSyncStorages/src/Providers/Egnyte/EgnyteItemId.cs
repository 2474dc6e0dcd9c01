/*
 * Identifies an Egnyte item by folder id and path, and converts it to an opaque text token and
 * back. ToString serializes the object to JSON, encodes that as UTF-8 and then as Base64, and
 * FromBase64 reverses those steps, so both depend on the same JSON property names. IsReadOnly is
 * computed from Path on every read and is written into the token. When a token is read back,
 * IsReadOnly is recalculated rather than restored, because the property has no setter.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.Egnyte
{
    public class EgnyteItemId
    {
        #region Fields
        /// <summary>
        /// https://helpdesk.egnyte.com/hc/en-us/articles/209711558
        /// </summary>
        private static readonly HashSet<string> ReadOnlyRootFolderNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "Shared",
            "Private"
        };
        #endregion

        #region Constructor
        public EgnyteItemId()
        {
        }

        public EgnyteItemId(string folderId, string path)
        {
            FolderId = folderId;
            Path = path;
        }
        #endregion

        #region Properties
        [JsonPropertyName("folder_id")]
        public string FolderId
        {
            get; set;
        }

        [JsonPropertyName("path")]
        public string Path
        {
            get; set;
        }

        /// <summary>
        /// Egnyte standard top-level folders ("Shared" and "Private") are not folders anymore but Egnyte pages.
        /// https://helpdesk.egnyte.com/hc/en-us/articles/209711558
        /// </summary>
        [JsonPropertyName("is_read_only")]
        public bool IsReadOnly => IsReadOnlyRootFolder();
        #endregion

        #region Methods
        /// <summary>
        /// https://helpdesk.egnyte.com/hc/en-us/articles/209711558
        /// </summary>
        private bool IsReadOnlyRootFolder()
        {
            // A missing or blank path is treated as read-only.
            if (string.IsNullOrWhiteSpace(Path))
                return true;

            // Both slash kinds split the path, and empty or padded pieces are dropped, so
            // "/Shared/" yields just "Shared".
            string[] parts = Path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // Only a single top-level segment can match, so "/Shared/Docs" has two parts and is
            // not read-only.
            return parts.Length == 1 && ReadOnlyRootFolderNames.Contains(parts[0]);
        }

        public override string ToString()
        {
            string json = JsonSerializer.Serialize(this);
            byte[] bytes = Encoding.UTF8.GetBytes(json);

            return Convert.ToBase64String(bytes);
        }

        public static EgnyteItemId? FromBase64(string value)
        {
            // Text that is not valid Base64 throws a FormatException; a JSON literal null yields
            // null.
            byte[] bytes = Convert.FromBase64String(value);
            EgnyteItemId? id = JsonSerializer.Deserialize<EgnyteItemId>(Encoding.UTF8.GetString(bytes));

            return id;
        }
        #endregion
    }
}
