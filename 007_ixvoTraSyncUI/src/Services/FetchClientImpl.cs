/*
 * Implements the client's fetch API by relaying the operations it supports to the configuration
 * distributor over gRPC and mapping each protobuf reply back to domain types. The supported
 * operations are creating a file-system storage, updating, deleting, publishing and unpublishing a
 * storage, and reading the user profile. Token lookups, download completion, saved item lists, and
 * storage and option queries throw NotSupportedException. Every call sets a deadline ten seconds
 * from the moment it starts.
 */
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.HttpClients;
using Google.Protobuf.WellKnownTypes;
using Refit;

namespace ixvoTra.Sync.UI.Services;

internal class FetchClientImpl : IFetchClient, IFetchSharedClient
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public FetchClientImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    public Task<string> GetTokenByStorageId(Guid storageId)
    {
        throw new NotSupportedException(
            $"{nameof(GetTokenByStorageId)} shouldn't be used on client side");
    }

    public Task<string> GetTokenByIntegrationType(AccountIntegrationType integrationType)
    {
        throw new NotSupportedException(
            $"{nameof(GetTokenByIntegrationType)} shouldn't be used on client side");
    }

    public Task CompleteDownloadAttachment(Guid id)
    {
        throw new NotSupportedException(
            $"{nameof(CompleteDownloadAttachment)} shouldn't be used on client side");
    }

    public Task CompleteDownloadMessage(CompleteDownloadMessageInput completeDownloadMessageInput)
    {
        throw new NotSupportedException(
            $"{nameof(CompleteDownloadMessage)} shouldn't be used on client side");
    }

    public async Task<StorageDto> CreateFileSystemStorage(
        CreateFileSystemStorageInput input)
    {
        // The input is converted to protobuf and the returned storage message is mapped back, so
        // the caller gets the storage as the service created it.
        StorageProto response = await _grpcClient.CreateFileSystemStorageAsync(
            input.ToProto(),
            deadline: GrpcClientDefaults.Deadline);

        return response.ToDomain();
    }

    public async Task<IApiResponse> DeleteStorage(Guid id)
    {
        // Storage IDs travel as strings in Guid's default 36-character hyphenated form.
        await _grpcClient.DeleteStorageAsync(
            new DeleteStorageProto
            {
                Id = id.ToString()
            },
            deadline: GrpcClientDefaults.Deadline);

        // Nothing from the delete reply is used here. Callers get a FakeApiResponse that always
        // reports success, so a failed delete reaches them only as the exception thrown by the
        // gRPC call.
        return new FakeApiResponse();
    }

    public Task<SavedMessageAggregateDto> GetSavedMessages()
    {
        throw new NotSupportedException(
            $"{nameof(GetSavedMessages)} shouldn't be used on client side");
    }

    public Task<ListResultDto<SavedAttachmentDto>> GetSavedAttachments()
    {
        throw new NotSupportedException(
            $"{nameof(GetSavedAttachments)} shouldn't be used on client side");
    }

    public Task<IReadOnlyCollection<StorageDto>> GetStorages(
        GetListInput getListInput,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException(
            $"{nameof(GetStorages)} shouldn't be used on client side");
    }

    public Task<UserOptionsDto> GetUserOptions()
    {
        throw new NotSupportedException(
            $"{nameof(GetUserOptions)} shouldn't be used on client side");
    }

    public Task<IReadOnlyList<string>> GetCloudStorageFolderPathsOptionByStorageId(Guid storageId)
    {
        throw new NotSupportedException(
            $"{nameof(GetCloudStorageFolderPathsOptionByStorageId)} shouldn't be used on client side");
    }

    public async Task<ResultDto<StorageDto>> UpdateStorage(
        UpdateStorageDto dto)
    {
        // The reply is mapped to a ResultDto of StorageDto as a whole instead of being unwrapped
        // to the storage.
        var result = await _grpcClient.UpdateStorageAsync(
            dto.ToProto(),
            deadline: GrpcClientDefaults.Deadline);

        return result.ToDomain();
    }

    public async Task<UserProfile> GetUserProfile(
        CancellationToken cancellationToken)
    {
        // Sends an empty profile request. The caller's token and the deadline both bound the call.
        UserProfileProto userProfileProto = await _grpcClient.GetUserProfileAsync(
            new GetUserProfileProto(),
            deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);

        return userProfileProto.ToDomain();
    }

    public async Task PublishStorage(Guid storageId)
    {
        // Publish and unpublish send only the storage ID and return nothing, so the caller learns
        // of a failure only from an exception.
        await _grpcClient.PublishStorageAsync(
            new PublishStorageProto
            {
                Id = storageId.ToString()
            },
            deadline: GrpcClientDefaults.Deadline);
    }

    public async Task UnpublishStorage(Guid storageId)
    {
        await _grpcClient.UnpublishStorageAsync(
            new UnpublishStorageProto
            {
                Id = storageId.ToString()
            },
            deadline: GrpcClientDefaults.Deadline);
    }
}
