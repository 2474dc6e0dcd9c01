using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class StorageInfoFolderExtensions
{
    public static StorageInfoFolderProto ToProto(this StorageInfoFolderDto self) => new()
    {
        Id = self.Id ?? string.Empty,
        Name = self.Name ?? string.Empty,
        NamePrefix = self.NamePrefix ?? string.Empty,
        StorageId = $"{self.StorageId}",
        WebUrl = self.WebUrl ?? string.Empty,
        StorageType = self.StorageType.ToProto(),
        IsRootFolder = self.IsRootFolder,
        IsFavorite = self.IsFavorite,
        ImageUrl = self.ImageUrl,
        IsReadOnly = self.IsReadOnly
    };

    /// <summary>
    /// An empty or whitespace NamePrefix becomes null. A StorageId that does not parse becomes
    /// Guid.Empty instead of throwing, unlike the Guid.Parse calls used for ids elsewhere.
    /// </summary>
    public static StorageInfoFolderDto ToDomain(this StorageInfoFolderProto self) => new()
    {
        Id = self.Id,
        Name = self.Name,
        NamePrefix = !string.IsNullOrWhiteSpace(self.NamePrefix) ? self.NamePrefix : null,
        StorageId = Guid.TryParse(self.StorageId, out var g) ? g : Guid.Empty,
        WebUrl = self.WebUrl,
        StorageType = self.StorageType.ToDomain(),
        IsRootFolder = self.IsRootFolder,
        IsFavorite = self.IsFavorite,
        ImageUrl = self.ImageUrl,
        IsReadOnly = self.IsReadOnly
    };
}
