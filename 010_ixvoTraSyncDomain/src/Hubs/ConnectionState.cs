/*
 * States of a hub connection; Disconnected is the zero default.
 */
namespace ixvoTra.Sync.Domain.Hubs;

public enum ConnectionState
{
    Disconnected = 0,
    Connected = 1,
    Reconnecting = 2
}
