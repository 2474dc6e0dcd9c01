using ixvoTra.Sync.Application.Resolvers;

namespace ixvoTra.Sync.Application.Extensions;

public static class DirectoryAclExtensions
{
    /// <summary>
    /// Keeps the directories the requestor may read: those open to everyone or listing one of
    /// the requestor's identities. A directory whose ACL can't be read is left out. With ignoreAcl,
    /// or a null acl as the searchers take it, the directories pass unchecked.
    /// </summary>
    public static IEnumerable<string> WhenNotIgnoringAcl(
        this IEnumerable<string> directories,
        IDirectoryAclResolver directoryAclResolver,
        IReadOnlyList<string> acl,
        bool ignoreAcl)
    {
        if (ignoreAcl || acl is null)
        {
            return directories;
        }

        return directories.Where(directory =>
        {
            var directoryAcl = directoryAclResolver.ReadAcl(directory);

            return !directoryAcl.HasErrors &&
                   (directoryAcl.IsAvailableToEveryone || acl.Any(directoryAcl.ContainsIdentity));
        });
    }
}
