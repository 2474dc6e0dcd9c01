/*
 * Uses the same Base64-over-JSON encoding as AutodeskId, but holds only a project and item
 * identifier, so the pair round-trips through ToString and FromBase64.
 */
using System.Text;
using System.Text.Json;

namespace ixvoTra.Sync.Storages.Providers.Autodesk
{
    public class AutodeskItemId
    {
        public string? ProjectsId { get; set; }
        public string? ItemId { get; set; }

        public override string ToString() => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this)));
        public static AutodeskItemId? FromBase64(string value)
        {
            var bytes = Convert.FromBase64String(value);
            return JsonSerializer.Deserialize<AutodeskItemId>(Encoding.UTF8.GetString(bytes));
        }
    }
}
