/*
 * Converts one folder search hit between domain and protobuf forms. The storage Guid is sent as a
 * string, the scan time as ticks, and a null ACL list as an empty one.
 */
using ixvoTra.Sync.Domain.Indexing;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class FolderSearchResponseItemExtensions
{
    public static FolderSearchResponseItemProto ToFolderProto(this FolderSearchResponseItem searchResponseItem)
    {
        var protoClass = new FolderSearchResponseItemProto
        {
            Path = searchResponseItem.Path,
            StorageId = searchResponseItem.StorageId.ToString(),
            ItemId = searchResponseItem.ItemId,
            WebUrl = searchResponseItem.WebUrl,
            ScanTime = searchResponseItem.ScanTime.Ticks,
            IsReadOnly = searchResponseItem.IsReadOnly
        };
        protoClass.Acl.AddRange(searchResponseItem.Acl ?? []);
        return protoClass;
    }
    
    public static FolderSearchResponseItem ToDomain(this FolderSearchResponseItemProto self)
    {
        // The ticks go through DateTime.FromBinary, which reads them with Kind Unspecified, so a
        // UTC scan time loses its Kind. An empty or malformed StorageId makes Guid.Parse throw.
        return new FolderSearchResponseItem(
            Guid.Parse(self.StorageId),
            self.Path,
            self.ItemId,
            self.WebUrl,
            DateTime.FromBinary(self.ScanTime),
            self.Acl ?? [],
            self.IsReadOnly
        );
    }
}
