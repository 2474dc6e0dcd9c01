/*
 * Supplies the base stream observable with a server-streaming subscription to storage-refresh
 * notifications, plus a mapping that reduces each notification to its Refresh flag.
 */
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.Services;

internal class StoragesRefreshStream : GrpcStreamObservable<RefreshStoragesProto, bool>
{
    private readonly ConfigurationDistributorClient grpcClient;

    public StoragesRefreshStream(ILogger<StoragesRefreshStream> logger, ConfigurationDistributorClient grpcClient) :
        base(logger)
    {
        this.grpcClient = grpcClient;
    }

    protected override string SubscriptionName => "Storages refresher";

    /// <summary>
    /// Opens the server stream with an empty request, passing no deadline or cancellation token to
    /// this call.
    /// </summary>
    protected override AsyncServerStreamingCall<RefreshStoragesProto> CreateCall()
    {
        return grpcClient.SubscribeStoragesRefreshed(new Empty());
    }

    /// <summary>
    /// Each message becomes one bool item for subscribers.
    /// </summary>
    protected override bool Map(RefreshStoragesProto message)
    {
        return message.Refresh;
    }
}
