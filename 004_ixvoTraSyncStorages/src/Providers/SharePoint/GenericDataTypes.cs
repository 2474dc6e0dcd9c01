/*
 * SharePoint item kinds and principal types; principal values skip from 1 to 4.
 */
namespace ixvoTra.Sync.Storages.Providers.SharePoint;

public enum SharePointTypeItem
{
    Site = 0,
    Folder = 1,
    File = 2
}

public enum SharePointPrincipalType
{
    User = 1,
    SecurityGroup = 4
}
