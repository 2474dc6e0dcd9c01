/*
 * Packs hub, project, folder, item type, project type and read-only flag into one opaque string.
 * ToString serializes the object to JSON, encodes it as UTF-8 and returns Base64, and FromBase64
 * reverses those steps.
 */
using System.Text;
using System.Text.Json;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskId
    {
        public string? HubId { get; set; }
        public string? ProjectsId { get; set; }
        public string? FolderId { get; set; }
        public AutodeskItemType Type { get; set; }
        public string? ProjectType { get; set; }
        public bool IsReadOnly { get; set; }

        public override string ToString() => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this)));
        /// <summary>
        /// Throws FormatException on non-Base64 input and JsonException on malformed JSON, and
        /// returns null when the decoded JSON is the literal null.
        /// </summary>
        public static AutodeskId? FromBase64(string value)
        {
            var bytes = Convert.FromBase64String(value);
            return JsonSerializer.Deserialize<AutodeskId>(Encoding.UTF8.GetString(bytes));
        }
    }
}
