/*
 * Gets OAuth info by a cancellable authorization or by refreshing existing info.
 */
using ixvoTra.Sync.Domain.OAuth;

namespace ixvoTra.Sync.Application.OAuth.Providers;

public interface IOAuthProvider
{
    Task<OAuthInfo> AuthorizeAsync(CancellationToken cancellationToken);

    Task<OAuthInfo> RefreshTokenAsync(OAuthInfo oAuthInfo);
}
