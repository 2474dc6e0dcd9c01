/*
 * Supplies bearer tokens per integration type: one call gets a token and can force a refresh, the
 * other refreshes after a rejection and can be given the failed token.
 */
using System.Threading;
using System.Threading.Tasks;
using ixvoTra.Sync.Shared.AccountIntegrations;

namespace ixvoTra.Sync.Shared.OAuth.Providers;

public interface IAccessTokenSharedProvider
{
    Task<string> GetAccessTokenAsync(
        AccountIntegrationType integrationType,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default
    );

    Task<string> RefreshAccessTokenAsync(
        AccountIntegrationType integrationType,
        string failedAccessToken = null,
        CancellationToken cancellationToken = default
    );
}
