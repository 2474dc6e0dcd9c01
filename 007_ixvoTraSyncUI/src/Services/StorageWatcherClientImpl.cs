/*
 * Client-side watcher service, in which only the refresh request is sent over gRPC.
 * RecoverMissingWatchersAsync throws NotSupportedException.
 */
using ixvoTra.Sync.Application.Indexing.Watchers;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.UI.Services;

internal class StorageWatcherClientImpl : IStorageWatcherService
{
    private readonly ConfigurationDistributorClient grpcClient;

    public StorageWatcherClientImpl(ConfigurationDistributorClient grpcClient)
    {
        this.grpcClient = grpcClient;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The caller's token and the default deadline both apply, so the call ends when either
        // fires.
        await grpcClient.RefreshFSWAsync(new Empty(), deadline: GrpcClientDefaults.Deadline, cancellationToken: cancellationToken);
    }

    public Task RecoverMissingWatchersAsync(CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("RecoverMissingWatchersAsync shouldn't be used on client side");
    }
}
