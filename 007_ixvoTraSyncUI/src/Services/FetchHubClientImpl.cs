/*
 * Lets the client observe and control the FetchHub connection through the configuration
 * distributor over gRPC. Connection changes come from the injected state stream, while the current
 * state is read with a single call. Starting and stopping are forwarded, and sending a heartbeat
 * throws NotSupportedException.
 */
using ixvoTra.Sync.Application.Hubs;
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.Hubs;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.UI.Services;

internal class FetchHubClientImpl : IFetchHub
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public FetchHubClientImpl(
        ConfigurationDistributorClient grpcClient,
        FetchHubConnectionStateStream fetchHubConnectionStateStream)
    {
        _grpcClient = grpcClient;

        FetchHubConnectionStateStream = fetchHubConnectionStateStream;
    }

    private FetchHubConnectionStateStream FetchHubConnectionStateStream { get; }
    
    /// <summary>
    /// The injected stream is handed out as the observable, so every subscriber goes through that
    /// same instance.
    /// </summary>
    public IObservable<ConnectionState> ConnectionStateChanged => FetchHubConnectionStateStream;

    public Task SendHeartbeat(CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException(
            $"{nameof(SendHeartbeat)} shouldn't be used on client side");
    }

    public async Task<ConnectionState> GetConnectionState()
    {
        ConnectionStateProto result = await _grpcClient.GetConnectionStateAsync(
            new Empty(),
            deadline: GrpcClientDefaults.Deadline);

        // Only the state field of the reply is mapped to the domain enum.
        return result.ConnectionState.ToDomain();
    }

    public async Task StartManually(
        CancellationToken cancellationToken)
    {
        // Start and stop accept the caller's cancellation token in addition to the ten second
        // deadline.
        await _grpcClient.StartFetchHubAsync(
            new Empty(),
            deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);
    }

    public async Task StopManually(
        CancellationToken cancellationToken)
    {
        await _grpcClient.StopFetchHubAsync(
            new Empty(),
            deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);
    }
}
