/*
 * Maps the folder search query between its domain and protobuf forms, and only the Query text is
 * copied, in either direction.
 */
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class FolderSearchQueryInputExtensions
{
    public static FolderSearchQueryInput ToDomain(this FolderSearchQueryInputProto self)
    {
        return new FolderSearchQueryInput
        {
            Query = self.Query,
        };
    }
    
    public static FolderSearchQueryInputProto ToProto(this FolderSearchQueryInput self)
    {
        return new FolderSearchQueryInputProto
        {
            Query = self.Query,
        };
    }
}
