/*
 * Serves the client side of access token handling by forwarding its one supported operation,
 * clearing all stored access tokens, to the configuration distributor over gRPC. Getting,
 * refreshing and removing single tokens throw NotSupportedException, so callers in this process
 * must not reach those paths.
 */
using ixvoTra.Sync.Application.OAuth.Providers;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.OAuth.Providers;
using Google.Protobuf.WellKnownTypes;
using IAccessTokenProvider = ixvoTra.Sync.Application.OAuth.Providers.IAccessTokenProvider;

namespace ixvoTra.Sync.UI.Services;

public class AccessTokenProviderImpl : IAccessTokenProvider, IAccessTokenSharedProvider
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public AccessTokenProviderImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    public Task<string> GetAccessTokenAsync(
        AccountIntegrationType integrationType,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException(
            $"{nameof(GetAccessTokenAsync)} shouldn't be used on client side");
    }

    public Task<string> RefreshAccessTokenAsync(
        AccountIntegrationType integrationType,
        string? failedAccessToken = null,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException(
            $"{nameof(RefreshAccessTokenAsync)} shouldn't be used on client side");
    }

    public async Task ClearAccessTokens()
    {
        // Sends an empty message and awaits the call. The deadline is computed when the call
        // starts, so a service that does not answer within ten seconds fails the call with a gRPC
        // deadline error instead of blocking.
        await _grpcClient.ClearAccessTokensAsync(
            new Empty(),
            deadline: GrpcClientDefaults.Deadline);
    }

    public Task RemoveAccessToken(AccountIntegrationType queryIntegrationType)
    {
        throw new NotSupportedException(
            $"{nameof(RemoveAccessToken)} shouldn't be used on client side");
    }
}
