/*
 * Keeps one cached user profile, fetched through the fetch client only when a refresh is
 * requested. As a hosted service, it starts such a refresh when the host starts. Reads and
 * refreshes share one keyed lock, so a refresh and a read never overlap.
 */
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Application.Profile
{
    public class ProfileService : IProfileService, IHostedService
    {
        private readonly IFetchClient _fetchClient;
        private readonly ILogger<ProfileService> _logger;
        private readonly AsyncKeyedLock.AsyncKeyedLocker<string> _locker;
        private UserProfile userProfile;

        public ProfileService(IFetchClient fetchClient,
            ILogger<ProfileService> logger,
            AsyncKeyedLock.AsyncKeyedLocker<string> asyncKeyedLocker)
        {
            _fetchClient = fetchClient;
            _logger = logger;
            _locker = asyncKeyedLocker;
        }

        /// <summary>
        /// Without refresh, this returns the cached profile, which stays null until a fetch
        /// succeeds.
        /// </summary>
        public async Task<UserProfile> GetUserProfileAsync(bool refresh = false, CancellationToken cancellationToken = default)
        {
            try
            {
                using (await _locker.LockAsync("ProfileService", cancellationToken).ConfigureAwait(false))
                {
                    if (refresh)
                        userProfile = await _fetchClient.GetUserProfile(cancellationToken).ConfigureAwait(false);

                    return userProfile;
                }
            }
            catch (Refit.ApiException e)
            {
                _logger.Warning($"API error during fetching user profile: StatusCode: {e.StatusCode}, Message: {e.Message}");
            }

            return null;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The returned task is not awaited, so host startup continues while the first fetch
            // runs.
            GetUserProfileAsync(true);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
