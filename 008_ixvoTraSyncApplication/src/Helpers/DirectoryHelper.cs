using System.Security.AccessControl;
using System.Security.Principal;

namespace ixvoTra.Sync.Application.Helpers;

/// <summary>
/// Windows only. Reads a directory's access rules, with identities as SIDs.
/// </summary>
public static class DirectoryHelper
{
    public static FileSystemAccessRule[] GetRules(string path, bool includeExplicit, bool includeInherited)
    {
        return new DirectoryInfo(path)
            .GetAccessControl()
            .GetAccessRules(includeExplicit, includeInherited, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .ToArray();
    }
}
