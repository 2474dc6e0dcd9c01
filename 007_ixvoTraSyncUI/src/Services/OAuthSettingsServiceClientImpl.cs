/*
 * Client side of the OAuth settings service. Each call is forwarded to the
 * ConfigurationDistributor gRPC service with the shared default deadline, and no token state is
 * held locally.
 */
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.OAuth;
using Google.Protobuf.WellKnownTypes;

namespace ixvoTra.Sync.UI.Services;

internal class OAuthSettingsServiceClientImpl : IOAuthSettingsService
{
    private readonly ConfigurationDistributorClient grpcClient;

    public OAuthSettingsServiceClientImpl(ConfigurationDistributorClient grpcClient)
    {
        this.grpcClient = grpcClient;
    }

    /// <summary>
    /// An empty request, because the remote side clears all stored OAuth info.
    /// </summary>
    public async Task Clear()
    {
        await grpcClient.ClearOAuthInfoAsync(new Empty(), deadline: GrpcClientDefaults.Deadline);
    }

    /// <summary>
    /// forceRefresh is passed through unchanged in the request; the remote side decides whether a
    /// new token is fetched.
    /// </summary>
    public async Task<string?> GetAccessToken(bool forceRefresh = false)
    {
        var accessTokenProto = await grpcClient.GetAccessTokenAsync(new AccessTokenRequestProto()
        {
            ForceRefresh = forceRefresh
        }, deadline: GrpcClientDefaults.Deadline);

        return accessTokenProto.AccessToken;
    }

    public async Task SetOAuthInfo(OAuthInfo oAuthInfo)
    {
        // The domain OAuthInfo is converted to its proto form before it is sent.
        await grpcClient.SetOAuthInfoAsync(oAuthInfo.ToProto(), deadline: GrpcClientDefaults.Deadline);
    }
}
