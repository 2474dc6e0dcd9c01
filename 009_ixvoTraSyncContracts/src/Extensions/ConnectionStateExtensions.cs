/*
 * Maps connection states one to one between the domain enum and the protobuf enum. Both switches
 * cover the same three members and throw ArgumentOutOfRangeException for any other value, such as
 * a number cast to the enum, so a new member needs an arm in both directions.
 */
using ixvoTra.Sync.Domain.Hubs;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class ConnectionStateExtensions
{
    public static ConnectionStateEnumProto ToProto(this ConnectionState self)
    {
        return self switch
        {
            ConnectionState.Connected => ConnectionStateEnumProto.Connected,
            ConnectionState.Disconnected => ConnectionStateEnumProto.Disconnected,
            ConnectionState.Reconnecting => ConnectionStateEnumProto.Reconnecting,
            _ => throw new ArgumentOutOfRangeException(nameof(self), self, null)
        };
    }
    
    public static ConnectionState ToDomain(this ConnectionStateEnumProto self)
    {
        return self switch
        {
            ConnectionStateEnumProto.Connected => ConnectionState.Connected,
            ConnectionStateEnumProto.Disconnected => ConnectionState.Disconnected,
            ConnectionStateEnumProto.Reconnecting => ConnectionState.Reconnecting,
            _ => throw new ArgumentOutOfRangeException(nameof(self), self, null)
        };
    }
}
