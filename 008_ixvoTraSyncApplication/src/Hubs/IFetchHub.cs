/*
 * Exposes the hub connection state both as a push stream and as a query, and adds manual start,
 * stop and heartbeat calls.
 */
using ixvoTra.Sync.Domain.Hubs;

namespace ixvoTra.Sync.Application.Hubs;

public interface IFetchHub
{
    IObservable<ConnectionState> ConnectionStateChanged { get; }

    Task<ConnectionState> GetConnectionState();

    Task StartManually(CancellationToken cancellationToken);

    Task StopManually(CancellationToken cancellationToken);

    Task SendHeartbeat(CancellationToken cancellationToken = default);
}
