/*
 * Maps the storage type and status enums one-to-one between their wire and domain forms, with each
 * pair of methods listing the same members in both directions. Any value not listed, such as an
 * undefined number cast to the enum, throws ArgumentOutOfRangeException. That exception also makes
 * the larger storage and descriptor conversions that call these methods fail.
 */
using ixvoTra.Sync.Shared.Storages;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class StorageTypeExtensions
{
    /// <summary>
    /// Six provider types are mapped. A member added to either enum needs a matching arm here and
    /// in ToProto below, or converting it throws.
    /// </summary>
    public static StorageType ToDomain(this StorageTypeProto self) => self switch
    {
        StorageTypeProto.Autodesk => StorageType.Autodesk,
        StorageTypeProto.Egnyte => StorageType.Egnyte,
        StorageTypeProto.FileSystem => StorageType.FileSystem,
        StorageTypeProto.Google => StorageType.Google,
        StorageTypeProto.SharePoint => StorageType.SharePoint,
        StorageTypeProto.OneDriveForBusiness => StorageType.OneDriveForBusiness,
        _ => throw new ArgumentOutOfRangeException(nameof(self), self, null)
    };

    public static StorageTypeProto ToProto(this StorageType self) => self switch
    {
        StorageType.Autodesk => StorageTypeProto.Autodesk,
        StorageType.Egnyte => StorageTypeProto.Egnyte,
        StorageType.FileSystem => StorageTypeProto.FileSystem,
        StorageType.Google => StorageTypeProto.Google,
        StorageType.SharePoint => StorageTypeProto.SharePoint,
        StorageType.OneDriveForBusiness => StorageTypeProto.OneDriveForBusiness,
        _ => throw new ArgumentOutOfRangeException(nameof(self), self, null)
    };

    /// <summary>
    /// Only Online and Offline are known, and any other status value throws rather than falling
    /// back to a default.
    /// </summary>
    public static StorageStatus ToDomain(this StorageStatusProto self) => self switch
    {
        StorageStatusProto.Online => StorageStatus.Online,
        StorageStatusProto.Offline => StorageStatus.Offline,
        _ => throw new ArgumentOutOfRangeException(nameof(self), self, null)
    };

    public static StorageStatusProto ToProto(this StorageStatus self) => self switch
    {
        StorageStatus.Online => StorageStatusProto.Online,
        StorageStatus.Offline => StorageStatusProto.Offline,
        _ => throw new ArgumentOutOfRangeException(nameof(self), self, null)
    };
}
