/*
 * OAuth client settings, set only at initialization: credentials, redirect URI, authorization and
 * token endpoints.
 */
namespace ixvoTra.Sync.Application;

public class ManagerOAuthConfig
{
    public string ClientId { get; init; }
    public string ClientSecret { get; init; }
    public string RedirectUri { get; init; }
    public string AuthEndpoint { get; init; }
    public string TokenEndpoint { get; init; }
}
