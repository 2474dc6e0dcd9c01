namespace ixvoTra.Sync.Application.OAuth.Providers;

/// <summary>
/// Sign-in to the manager server.
/// </summary>
public interface IManagerOAuthProvider : IOAuthProvider
{
}
