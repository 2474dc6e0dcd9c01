/*
 * Names a plain list of AutodeskPermission entries and adds no members.
 */
namespace ixvoTra.Sync.Storages.Providers.Autodesk.Permissions;

public class AutodeskPermissionCollection : List<AutodeskPermission>;
