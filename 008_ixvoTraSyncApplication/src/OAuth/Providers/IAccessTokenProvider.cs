/*
 * Extends the shared token provider with clearing all tokens or removing one integration type's
 * token.
 */
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.OAuth.Providers;

namespace ixvoTra.Sync.Application.OAuth.Providers;

public interface IAccessTokenProvider : IAccessTokenSharedProvider
{
    Task ClearAccessTokens();

    Task RemoveAccessToken(AccountIntegrationType queryIntegrationType);
}
