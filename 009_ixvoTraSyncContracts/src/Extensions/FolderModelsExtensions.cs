/*
 * Converts a whole folder search response in either direction. Each item goes to the per-item
 * converters, and the item order is kept. The domain side returns a new response filled through
 * its Items list.
 */
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class FolderModelsExtensions
{
    public static FolderSearchResponseProto ToFolderProto(this SearchResponse<FolderSearchResponseItem> self)
    {
        var proto = new FolderSearchResponseProto();
        proto.Items.AddRange(self.Items.Select(i => i.ToFolderProto()));

        return proto;
    }

    public static SearchResponse<FolderSearchResponseItem> ToDomain(this FolderSearchResponseProto self)
    {
        var response = new SearchResponse<FolderSearchResponseItem>();

        response.Items.AddRange(self.Items.Select(i => i.ToDomain()));
        return response;
    }
}
