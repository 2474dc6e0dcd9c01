using System.DirectoryServices.AccountManagement;

namespace ixvoTra.Sync.Application.Helpers;

/// <summary>
/// Looks up Windows accounts so that a SID can be resolved to a principal.
/// </summary>
public interface IWindowsAccountManagement
{
    /// <summary>
    /// Finds a principal by its security identifier (SID).
    /// </summary>
    /// <param name="contextType">The context type to search in (e.g., Machine, Domain).</param>
    /// <param name="sid">The security identifier of the principal to find.</param>
    /// <returns>A <see cref="Principal"/> object if found; otherwise, <c>null</c>.</returns>
    Principal FindPrincipalBySid(ContextType contextType, string sid);
}
