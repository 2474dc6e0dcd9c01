/*
 * Resolves the access list of a path by asking the configuration distributor over gRPC and mapping
 * the reply to an AclResult.
 */
using ixvoTra.Sync.Application.Resolvers;
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.Acl;

namespace ixvoTra.Sync.UI.Services;

public class DirectoryAclResolverImpl : IDirectoryAclResolver
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public DirectoryAclResolverImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    public AclResult ReadAcl(string path, CancellationToken cancellationToken = default)
    {
        var readAclProto = new ReadAclProto
        {
            Path = path
        };

        // This is the blocking form of the call, so the calling thread waits for the reply for up
        // to the ten second deadline.
        var response = _grpcClient.ReadAcl(
            readAclProto,
            deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);

        return response.ToDomain();
    }
}
