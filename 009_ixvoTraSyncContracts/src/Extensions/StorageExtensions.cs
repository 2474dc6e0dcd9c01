using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Domain.HttpClients.Models;
using Google.Protobuf.WellKnownTypes;
using OAuthStorageDescriptor = ixvoTra.Sync.Shared.OAuth.StorageDescriptor;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class StorageExtensions
{
    /// <summary>
    /// UserId and Id go through Guid.Parse, so an empty or malformed string throws FormatException,
    /// while empty optional ids and strings become null. Absent IsPublic and IsEnable flags become
    /// false through GetValueOrDefault. ExtraProperties is always null because the message does not
    /// carry it. A scan start Timestamp is made local and only its time of day is kept: on a
    /// machine at UTC+2, 01:00 UTC becomes 03:00.
    /// </summary>
    public static StorageDto ToDomain(this StorageProto self) => new()
    {
        AccountIntegrationId = !string.IsNullOrEmpty(self.AccountIntegrationId) ? Guid.Parse(self.AccountIntegrationId) : null,
        IntegrationProfileId = string.IsNullOrEmpty(self.IntegrationProfileId) ? null : self.IntegrationProfileId,
        WindowsUserSid = string.IsNullOrEmpty(self.WindowsUserSid) ? null : self.WindowsUserSid,
        CustomName = self.CustomName,
        IsPublic = self.IsPublic.GetValueOrDefault(),
        Status = self.Status.ToDomain(),
        OwnerUser = self.OwnerUser,
        RootFolder = self.RootFolder?.ToDomain(),
        Type = self.Type.ToDomain(),
        UserId = Guid.Parse(self.UserId),
        Id = Guid.Parse(self.Id),
        ExtraProperties = null,
        ServiceEndpoint = string.IsNullOrEmpty(self.ServiceEndpoint) ? null : self.ServiceEndpoint,
        SyncInstanceId = !string.IsNullOrEmpty(self.SyncInstanceId) ? Guid.Parse(self.SyncInstanceId) : null,

        // Map index
        FoldersIndexingIsEnable = self.FoldersIndexingIsEnable.GetValueOrDefault(),
        FoldersIndexingInterval = self.FoldersIndexingInterval.ToTimeSpan(),
        FoldersIndexingScanStartTime = TimeOnly.FromDateTime(self.FoldersIndexingScanStartTime.ToDateTime()
            .ToLocalTime()),
        FoldersIndexingLastSuccessfulScanAt = self.FoldersIndexingLastSuccessfulScanAt?.ToDateTime().ToLocalTime(),

        MessagesIndexingIsEnable = self.MessagesIndexingIsEnable.GetValueOrDefault(),
        MessagesIndexingInterval = self.MessagesIndexingInterval.ToTimeSpan(),
        MessagesIndexingScanStartTime = TimeOnly.FromDateTime(self.MessagesIndexingScanStartTime.ToDateTime()
            .ToLocalTime()),
        MessagesIndexingLastSuccessfulScanAt = self.MessagesIndexingLastSuccessfulScanAt?.ToDateTime().ToLocalTime(),

        FolderDepthToConsider = self.FolderDepthToConsider
    };

    public static StorageProto ToProto(this StorageDto self) => new()
    {
        SyncInstanceId = $"{self.SyncInstanceId}",
        AccountIntegrationId = $"{self.AccountIntegrationId}",
        IntegrationProfileId = self.IntegrationProfileId ?? string.Empty,
        WindowsUserSid = self.WindowsUserSid ?? string.Empty,
        CustomName = self.CustomName ?? string.Empty,
        IsPublic = self.IsPublic,
        Status = self.Status.ToProto(),
        OwnerUser = self.OwnerUser ?? string.Empty,
        RootFolder = self.RootFolder?.ToProto(),
        Type = self.Type.ToProto(),
        UserId = $"{self.UserId}",
        Id = $"{self.Id}",
        ServiceEndpoint = self.ServiceEndpoint ?? string.Empty,

        // Map index
        FoldersIndexingIsEnable = self.FoldersIndexingIsEnable,
        FoldersIndexingInterval = self.FoldersIndexingInterval.ToDuration(),
        FoldersIndexingScanStartTime = DateTime.Today.Add(self.FoldersIndexingScanStartTime.ToTimeSpan())
            .ToUniversalTime()
            .ToTimestamp(),
        FoldersIndexingLastSuccessfulScanAt = self.FoldersIndexingLastSuccessfulScanAt
            ?.ToUniversalTime()
            .ToTimestamp(),

        MessagesIndexingIsEnable = self.MessagesIndexingIsEnable,
        MessagesIndexingInterval = self.MessagesIndexingInterval.ToDuration(),
        MessagesIndexingScanStartTime = DateTime.Today.Add(self.MessagesIndexingScanStartTime.ToTimeSpan())
            .ToUniversalTime()
            .ToTimestamp(),
        MessagesIndexingLastSuccessfulScanAt = self.MessagesIndexingLastSuccessfulScanAt
            ?.ToUniversalTime()
            .ToTimestamp(),

        FolderDepthToConsider = self.FolderDepthToConsider
    };

    public static UpdateStorageProto ToProto(this UpdateStorageDto self)
    {
        var x = new UpdateStorageProto
        {
            StorageId = $"{self.StorageId}",
            SyncInstanceId = $"{self.SyncInstanceId}",
            CustomName = self.CustomName,
            FolderDepthToConsider = self.FolderDepthToConsider,

            FoldersIndexingIsEnable = self.FoldersIndexingIsEnable,
            MessagesIndexingIsEnable = self.MessagesIndexingIsEnable,
        };

        if (self.FoldersIndexingInterval.HasValue)
            x.FoldersIndexingInterval = self.FoldersIndexingInterval.Value.ToDuration();

        // This is the same conversion as in StorageDto.ToProto: the time of day is put on today's
        // local date and turned into a UTC Timestamp.
        if (self.FoldersIndexingScanStartTime.HasValue)
            x.FoldersIndexingScanStartTime = DateTime.Today
                .Add(self.FoldersIndexingScanStartTime.Value.ToTimeSpan())
                .ToUniversalTime()
                .ToTimestamp();

        // The moment is converted to UTC first because ToTimestamp rejects DateTime values of any
        // other kind.
        if (self.FoldersIndexingLastSuccessfulScanAt.HasValue)
            x.FoldersIndexingLastSuccessfulScanAt = self.FoldersIndexingLastSuccessfulScanAt.Value
                .ToUniversalTime()
                .ToTimestamp();

        if (self.MessagesIndexingInterval.HasValue)
            x.MessagesIndexingInterval = self.MessagesIndexingInterval.Value.ToDuration();

        if (self.MessagesIndexingScanStartTime.HasValue)
            x.MessagesIndexingScanStartTime = DateTime.Today
                .Add(self.MessagesIndexingScanStartTime.Value.ToTimeSpan())
                .ToUniversalTime()
                .ToTimestamp();

        if (self.MessagesIndexingLastSuccessfulScanAt.HasValue)
            x.MessagesIndexingLastSuccessfulScanAt = self.MessagesIndexingLastSuccessfulScanAt.Value
                .ToUniversalTime()
                .ToTimestamp();

        return x;
    }

    /// <summary>
    /// StorageId is required, and Guid.Parse throws on an empty or malformed value, while an empty
    /// SyncInstanceId becomes null. Each unset message field gives null through ?. or the is not
    /// null checks. Set values are converted to local time, and scan starts keep only their time of
    /// day.
    /// </summary>
    public static UpdateStorageDto ToDomain(this UpdateStorageProto self) => new UpdateStorageDto()
    {
        StorageId = Guid.Parse(self.StorageId),
        SyncInstanceId = !string.IsNullOrEmpty(self.SyncInstanceId) ? Guid.Parse(self.SyncInstanceId) : null,
        CustomName = self.CustomName,
        FolderDepthToConsider = self.FolderDepthToConsider,
        FoldersIndexingIsEnable = self.FoldersIndexingIsEnable,
        FoldersIndexingInterval = self.FoldersIndexingInterval?.ToTimeSpan(),
        FoldersIndexingScanStartTime = self.FoldersIndexingScanStartTime is not null
            ? TimeOnly.FromDateTime(self.FoldersIndexingScanStartTime.ToDateTime().ToLocalTime())
            : null,
        FoldersIndexingLastSuccessfulScanAt = self.FoldersIndexingLastSuccessfulScanAt?.ToDateTime()
            .ToLocalTime(),
        MessagesIndexingIsEnable = self.MessagesIndexingIsEnable,
        MessagesIndexingInterval = self.MessagesIndexingInterval?.ToTimeSpan(),
        MessagesIndexingScanStartTime = self.MessagesIndexingScanStartTime is not null
            ? TimeOnly.FromDateTime(self.MessagesIndexingScanStartTime.ToDateTime().ToLocalTime())
            : null,
        MessagesIndexingLastSuccessfulScanAt = self.MessagesIndexingLastSuccessfulScanAt?.ToDateTime()
            .ToLocalTime(),
    };

    /// <summary>
    /// Errors are copied even when Value is set (a null list, a success, gives none); Value is left
    /// unset when the result has no storage.
    /// </summary>
    public static UpdateStorageResultProto ToProto(this ResultDto<StorageDto> self)
    {
        // The collection initializer appends to the message's existing repeated field, and ?? []
        // keeps a null error list from reaching it.
        var x = new UpdateStorageResultProto
        {
            Errors = { self.Errors ?? [] }
        };

        if (self.Value is not null)
            x.Value = self.Value.ToProto();
        return x;
    }

    /// <summary>
    /// An unset Value gives a result holding null. The errors are copied into a new list, so Errors
    /// is never null even when the message had none.
    /// </summary>
    public static ResultDto<StorageDto> ToDomain(this UpdateStorageResultProto self) =>
        new ResultDto<StorageDto>(self.Value?.ToDomain())
        {
            Errors = self.Errors.ToList()
        };

    public static StorageDescriptorProto ToProto(this OAuthStorageDescriptor self) => new()
    {
        StorageId = self.StorageId.ToString(),
        Type = self.StorageType.ToProto(),
        ItemId = self.ItemId,
        AccessToken = self.AccessToken ?? string.Empty,
        ServiceEndpoint = self.ServiceEndpoint ?? string.Empty,
        OutlookAccessToken = self.OutlookAccessToken ?? string.Empty
    };

    public static OAuthStorageDescriptor ToDomain(this StorageDescriptorProto self)
    {
        // Empty strings become null again, mirroring ToProto. StorageId must parse as a Guid or
        // the conversion throws.
        var accessToken = string.IsNullOrEmpty(self.AccessToken) ? null : self.AccessToken;
        var serviceEndpoint = string.IsNullOrEmpty(self.ServiceEndpoint) ? null : self.ServiceEndpoint;
        var outlookAccessToken = string.IsNullOrEmpty(self.OutlookAccessToken) ? null : self.OutlookAccessToken;
        return new OAuthStorageDescriptor(
            Guid.Parse(self.StorageId),
            self.Type.ToDomain(),
            self.ItemId,
            accessToken,
            serviceEndpoint)
        {
            OutlookAccessToken = outlookAccessToken
        };
    }
}
