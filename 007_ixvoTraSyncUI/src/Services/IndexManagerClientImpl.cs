using ixvoTra.Sync.Application.Indexing;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Relays the storages actuality check request to the background service.
/// </summary>
internal class IndexManagerClientImpl : IIndexManager
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public IndexManagerClientImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    /// <summary>
    /// Blocking call; the service only raises the request and answers at once.
    /// </summary>
    public void RequestCheckStoragesActuality()
    {
        _grpcClient.RequestCheckStoragesActuality(
            new Empty(),
            deadline: GrpcClientDefaults.Deadline);
    }
}
