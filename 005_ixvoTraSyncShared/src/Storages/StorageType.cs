/*
 * Storage kinds; these numbers differ from AccountIntegrationType's for matching names.
 */
namespace ixvoTra.Sync.Shared.Storages;

public enum StorageType
{
    SharePoint = 1,
    Google = 2,
    Autodesk = 3,
    FileSystem = 4,
    Egnyte = 5,
    OneDriveForBusiness = 6
}
