using ixvoTra.Sync.Application.Profile;
using ixvoTra.Sync.Contracts;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;
using ixvoTra.Sync.Contracts.Extensions;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.UI.Services;

internal class ProfileServiceClientImpl : IProfileService
{
    private readonly ConfigurationDistributorClient _grpcClient;

    public ProfileServiceClientImpl(ConfigurationDistributorClient grpcClient)
    {
        _grpcClient = grpcClient;
    }

    /// <summary>
    /// refresh asks the service to fetch the profile again instead of returning its cached one.
    /// </summary>
    public async Task<UserProfile?> GetUserProfileAsync(bool refresh = false,
        CancellationToken cancellationToken = default)
    {
        // The shared deadline bounds the call, and the caller's token can stop it sooner. A failed
        // call surfaces as an exception from the awaited task, not as a null profile.
        UserProfileProto userProfileProto = await _grpcClient.GetUserProfileAsync(
            new GetUserProfileProto
            {
                RefreshCache = refresh
            },
            deadline: GrpcClientDefaults.Deadline,
            cancellationToken: cancellationToken);

        return userProfileProto.ToDomain();
    }
}
