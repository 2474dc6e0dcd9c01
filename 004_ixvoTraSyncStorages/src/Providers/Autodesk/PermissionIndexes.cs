/*
 * Groups Autodesk permissions into three lookups, by user id string, by company Guid and by role
 * Guid, each giving an array.
 */
using ixvoTra.Sync.Storages.Extensions;
using ixvoTra.Sync.Storages.Providers.Autodesk.Permissions;

namespace ixvoTra.Sync.Storages.Providers.Autodesk;

internal sealed record PermissionIndexes(
    IReadOnlyDictionary<string, AutodeskPermission[]> DirectPermissionsByUserId,
    IReadOnlyDictionary<Guid, AutodeskPermission[]> PermissionsByCompanyId,
    IReadOnlyDictionary<Guid, AutodeskPermission[]> PermissionsByRoleId);
