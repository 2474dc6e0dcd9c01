using System.DirectoryServices.AccountManagement;

namespace ixvoTra.Sync.Application.Helpers;

/// <summary>
/// Windows only. Checks a user's password against the domain, or against this machine's accounts
/// when no domain is given.
/// </summary>
public static class WindowsAuthHelper
{
    public static bool ValidateCredentials(string username, string domain, string password)
    {
        using var context = string.IsNullOrWhiteSpace(domain)
            ? new PrincipalContext(ContextType.Machine)
            : new PrincipalContext(ContextType.Domain, domain);

        return context.ValidateCredentials(username, password);
    }
}
