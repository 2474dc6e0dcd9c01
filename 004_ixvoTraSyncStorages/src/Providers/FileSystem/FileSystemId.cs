/*
 * Identifies a local file by computer name and path, and converts it to a Base64 token of its
 * UTF-8 JSON and back. Deserialization fills the primary constructor through the matching property
 * names.
 */
using System.Text;
using System.Text.Json;

namespace ixvoTra.Sync.Storages.Providers.FileSystem
{
    public class FileSystemId(string computerName, string path)
    {
        #region Properties
        public string ComputerName
        {
            get; init;
        } = computerName;

        public string Path
        {
            get; init;
        } = path;
        #endregion

        #region Methods
        public static FileSystemId FromString(string value)
        {
            // Text that is not valid Base64 throws a FormatException.
            byte[] bytes = Convert.FromBase64String(value);
            FileSystemId? id = System.Text.Json.JsonSerializer.Deserialize<FileSystemId>(Encoding.UTF8.GetString(bytes));

            // Deserialize returns null when the decoded JSON is the literal null.
            if (id == null)
                throw new NullReferenceException();

            return id;
        }

        public override string ToString()
        {
            string json = System.Text.Json.JsonSerializer.Serialize(this);
            byte[] bytes = Encoding.UTF8.GetBytes(json);

            return Convert.ToBase64String(bytes);
        }
        #endregion
    }
}
