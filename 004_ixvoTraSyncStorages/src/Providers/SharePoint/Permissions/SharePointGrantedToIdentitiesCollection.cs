/*
 * A list type for the grant entries in a permission's identity arrays.
 */
namespace ixvoTra.Sync.Storages.Providers.SharePoint.Permissions
{
    public class SharePointGrantedToIdentitiesCollection : List<SharePointGrantedTo>;
}
