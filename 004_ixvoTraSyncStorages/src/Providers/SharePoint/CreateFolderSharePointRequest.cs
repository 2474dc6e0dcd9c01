using System.Text.Json.Serialization;

namespace ixvoTra.Sync.Storages.Providers.SharePoint
{
    /// <summary>
    /// Body of a child-folder creation; an existing folder of the same name fails the request.
    /// </summary>
    public class CreateFolderSharePointRequest
    {
        public CreateFolderSharePointRequest(string name)
        {
            Name = name;
        }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("folder")]
        public SharePointFolderAspect Folder { get; set; } = new();

        [JsonPropertyName("@microsoft.graph.conflictBehavior")]
        public string ConflictBehavior { get; set; } = "fail";
    }
}
