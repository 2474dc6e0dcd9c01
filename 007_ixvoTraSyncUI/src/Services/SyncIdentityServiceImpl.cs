/*
 * Reads the instance identity from the ConfigurationDistributor gRPC service. One method is
 * asynchronous and returns the short id string; the other blocks on a synchronous call and parses
 * a Guid.
 */
using ixvoTra.Sync.Application.SyncIdentities;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.UI.Services;

public class SyncIdentityServiceImpl : ISyncIdentityService
{
    private readonly ConfigurationDistributorClient grpcClient;

    public SyncIdentityServiceImpl(ConfigurationDistributorClient grpcClient)
    {
        this.grpcClient = grpcClient;
    }

    public async Task<string> GetShortInstanceIdAsString()
    {
        var shortInstanceIdAsStringProto = await grpcClient.GetShortInstanceIdAsStringAsync(new Empty(),
            deadline: GrpcClientDefaults.Deadline);

        return shortInstanceIdAsStringProto.Value;
    }

    /// <summary>
    /// This is a blocking gRPC call, so calling it from the UI thread stalls the thread until the
    /// reply arrives or the deadline passes.
    /// </summary>
    public Guid GetInstanceId()
    {
        var instanceIdProto =
            grpcClient.GetInstanceId(new Empty(), deadline: GrpcClientDefaults.Deadline);

        // Guid.Parse throws FormatException if the server sends a value that is not a GUID.
        return Guid.Parse(instanceIdProto.Value);
    }
}
