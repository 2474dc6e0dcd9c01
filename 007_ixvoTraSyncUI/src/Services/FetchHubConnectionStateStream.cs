using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.Hubs;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Stream that contains the changes to the FetchHub connection state.
/// </summary>
internal class FetchHubConnectionStateStream(
    ConfigurationDistributorClient grpcClient,
    ILogger<FetchHubConnectionStateStream> logger)
    : GrpcStreamObservable<ConnectionStateProto, ConnectionState>(logger)
{
    /// <summary>
    /// Observable over the server's connection-state stream, mapping each proto message to the
    /// domain state.
    /// </summary>
    private readonly ConfigurationDistributorClient _grpcClient = grpcClient;

    protected override string SubscriptionName => "Connection state";

    /// <summary>
    /// No deadline is set because this server stream is meant to stay open for as long as there are
    /// subscribers.
    /// </summary>
    protected override AsyncServerStreamingCall<ConnectionStateProto> CreateCall() =>
        _grpcClient.SubscribeConnectionStateChanged(new Empty());

    protected override ConnectionState Map(ConnectionStateProto message) =>
        message.ConnectionState.ToDomain();

    /// <summary>
    /// Losing the stream usually means the background service is unreachable, so subscribers see
    /// Disconnected rather than a stale state.
    /// </summary>
    protected override void OnSubscriptionFailed(Exception exception)
    {
        // Disconnected
        Publish(ConnectionState.Disconnected);
    }
}
