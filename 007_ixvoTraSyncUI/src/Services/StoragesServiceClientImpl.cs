/*
 * Client-side storage service that translates between domain StorageDto objects and protobuf
 * messages for the ConfigurationDistributor gRPC service. Add, get, list and remove calls each go
 * through one unary request with the shared deadline and the caller's cancellation token.
 * GetScannableStorages throws NotSupportedException instead of making a call.
 */
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.UI.Services;

internal class StoragesServiceClientImpl : IStoragesService
{
    private readonly ConfigurationDistributorClient grpcClient;

    public StoragesServiceClientImpl(ConfigurationDistributorClient grpcClient)
    {
        this.grpcClient = grpcClient;
    }

    public Task<IReadOnlyList<StorageDto>> GetScannableStorages(bool refresh = false,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("GetScannableStorages shouldn't be used on client side");
    }

    public async Task AddCachedStorage(StorageDto storage, CancellationToken cancellationToken = default)
    {
        // The DTO is converted to its proto form before the call.
        var storageProto = storage.ToProto();
        await grpcClient.AddCachedStorageAsync(storageProto, deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);
    }

    public async Task<StorageDto?> GetStorage(Guid storageId, CancellationToken cancellationToken = default)
    {
        // The Guid travels as its standard string form, so the server has to parse it back.
        var storageProto = await grpcClient.GetStorageAsync(new GetStorageRequestProto()
        {
            Id = storageId.ToString()
        }, deadline: GrpcClientDefaults.Deadline, cancellationToken: cancellationToken);

        // The reply is converted back to a domain DTO.
        return storageProto.ToDomain();
    }

    public async Task<IReadOnlyCollection<StorageDto>> GetStorages(bool refresh = false,
        CancellationToken cancellationToken = default)
    {
        // refresh is forwarded as is, and the server decides whether to rebuild its list.
        var storagesPage = await grpcClient.GetStoragesAsync(new GetStoragesRequestProto()
        {
            Refresh = refresh
        }, deadline: GrpcClientDefaults.Deadline, cancellationToken: cancellationToken);
        var storagesProto = storagesPage.StoragesList;
        // ToList consumes the proto list, so callers get a separate collection of domain DTOs.
        return storagesProto.Select(x => x.ToDomain()).ToList();
    }

    public async Task RemoveCachedStorage(Guid storageId, CancellationToken cancellationToken = default)
    {
        // Removal sends the id in the same string form as GetStorage.
        await grpcClient.RemoveCachedStorageAsync(new DeleteStorageProto()
        {
            Id = storageId.ToString()
        }, deadline: GrpcClientDefaults.Deadline, cancellationToken: cancellationToken);
    }
}
