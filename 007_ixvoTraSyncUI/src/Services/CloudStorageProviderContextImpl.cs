/*
 * Gives the client one working storage operation, reading which users may view a storage. It sends
 * the request to the configuration distributor over gRPC and maps the reply back to an AclResult.
 * Content access, download links, uploads and folder lookups throw NotSupportedException on this
 * side. The injected gRPC client is kept for every call.
 */
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.Acl;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.Storages;
using ixvoTra.Sync.Storages.Core.Entries;

namespace ixvoTra.Sync.UI.Services;

public class CloudStorageProviderContextImpl : ICloudStorageProviderContext
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public CloudStorageProviderContextImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    public Task<Stream> GetContent(
        string path,
        Guid storageId,
        StorageType type,
        string serviceEndpoint,
        string? integrationToken = null)
    {
        throw new NotSupportedException(
            $"{nameof(GetContent)} shouldn't be used on client side");
    }

    public Task<string> GetMessageDownloadUrl(
        string token,
        string path,
        Guid storageId,
        StorageType type,
        string serviceEndpoint)
    {
        throw new NotSupportedException(
            $"{nameof(GetMessageDownloadUrl)} shouldn't be used on client side");
    }

    public Task<UploadResult<StorageItemEntry>> UploadFileAsync(
        StorageDescriptor storageDescriptor,
        Stream stream,
        string name,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException(
            $"{nameof(UploadFileAsync)} shouldn't be used on client side");
    }

    public Task<string> GetPathAsync(
        StorageDescriptor storageDescriptor)
    {
        throw new NotSupportedException(
            $"{nameof(GetPathAsync)} shouldn't be used on client side");
    }

    public Task<StorageItemEntry> GetFolderByPathAsync(
        StorageDescriptor storageDescriptor,
        string path,
        bool createIfNotExists = false,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException(
            $"{nameof(GetFolderByPathAsync)} shouldn't be used on client side");
    }

    public async Task<AclResult> GetUsersWithViewPermissionAsync(
        StorageDescriptor storageDescriptor,
        string integrationProfileId,
        CancellationToken cancellationToken = default)
    {
        // Builds the request message from the descriptor and the profile ID. A null profile ID is
        // sent as an empty string because generated protobuf string properties reject null with
        // ArgumentNullException.
        var getUsersWithViewPermissionProto = new GetUsersWithViewPermissionProto
        {
            StorageDescriptor = storageDescriptor.ToProto(),
            IntegrationProfileId = integrationProfileId ?? string.Empty
        };

        // Both the ten second deadline and the caller's token bound the call. Whichever fires
        // first ends it, and the await then throws a gRPC RpcException.
        var response = await _grpcClient.GetUsersWithViewPermissionAsync(
            getUsersWithViewPermissionProto,
            deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);

        return response.ToDomain();
    }
}
