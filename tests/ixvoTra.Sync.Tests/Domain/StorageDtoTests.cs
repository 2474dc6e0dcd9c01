/*
 * Checks two StorageDto helpers and the short instance id. FolderId builds a folder id the way
 * GetRootFolderPath is expected to decode it: Base64 of UTF-8 JSON with ComputerName and Path,
 * with backslashes doubled for JSON. The scan cases show that an owner may scan a storage with no
 * SyncInstanceId on any instance, but a pinned storage only on its own instance. Nobody else may
 * scan it anywhere.
 */
using System.Text;
using ixvoTra.Sync.Domain.Helpers;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Storages;
using Xunit;

namespace ixvoTra.Sync.Tests.Domain;

public class StorageDtoTests
{
    private static string FolderId(string path) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"ComputerName":"PC","Path":"{{path.Replace("\\", "\\\\")}}"}"""));

    [Theory]
    [InlineData(StorageType.FileSystem, @"C:\Mail\Inbox")]
    [InlineData(StorageType.SharePoint, null)]
    public void RootFolderPathIsDecodedForFileSystemStoragesOnly(StorageType type, string? expected)
    {
        var storage = new StorageDto { Type = type, RootFolder = new StorageInfoFolderDto { Id = FolderId(@"C:\Mail\Inbox") } };

        Assert.Equal(expected, storage.GetRootFolderPath());
    }

    [Fact]
    public void StorageIsScannedOnlyByItsOwnerOnThePinnedInstance()
    {
        var user = Guid.NewGuid();
        var instance = Guid.NewGuid();
        var unpinned = new StorageDto { UserId = user };
        var pinned = new StorageDto { UserId = user, SyncInstanceId = instance };

        Assert.True(unpinned.IsScannableStorage(user, Guid.NewGuid()));
        Assert.True(pinned.IsScannableStorage(user, instance));
        Assert.False(pinned.IsScannableStorage(user, Guid.NewGuid()));
        Assert.False(unpinned.IsScannableStorage(Guid.NewGuid(), instance));
        Assert.Equal(instance.ToString()[..8], SyncIdentityHelper.GetShortInstanceIdAsString(instance));
    }
}
