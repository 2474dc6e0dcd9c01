/*
 * Reads the access control list for a path synchronously into an AclResult.
 */
using ixvoTra.Sync.Domain.Acl;

namespace ixvoTra.Sync.Application.Resolvers;

public interface IDirectoryAclResolver
{
    AclResult ReadAcl(string path, CancellationToken cancellationToken = default);
}
