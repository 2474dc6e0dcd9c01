using ixvoTra.Sync.Domain.Acl;

namespace ixvoTra.Sync.Application.Resolvers;

/// <summary>
/// Returns an <see cref="AclResult"/> that grants access to every account.
/// </summary>
internal sealed class UnrestrictedDirectoryAclResolver : IDirectoryAclResolver
{
    public AclResult ReadAcl(string path, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before the result is built.
        cancellationToken.ThrowIfCancellationRequested();

		var result = new AclResult();
		result.MarkAsAvailableToEveryone();
		return result;
    }
}
