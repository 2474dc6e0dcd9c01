/*
 * Caches one access token per integration type in memory and loads missing or stale tokens through
 * the fetch client. Every public method takes the same keyed lock under one constant key. As a
 * result, reads, refreshes, removals and clears run one at a time across all integration types,
 * and the plain dictionary is only touched while that lock is held. GetAccessTokenAsync and
 * RefreshAccessTokenAsync both defer to LoadAccessTokenCoreAsync, which runs inside the caller's
 * lock.
 */
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.OAuth.Providers;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ixvoTra.Sync.Application.OAuth.Providers
{
    internal sealed class AccessTokenProvider : IAccessTokenProvider, IAccessTokenSharedProvider
    {
        private readonly ILogger<AccessTokenProvider> _logger;
        private readonly AsyncKeyedLock.AsyncKeyedLocker<string> _locker;
        private readonly IFetchClient _fetchClient;
        /// <summary>
        /// Keyed by integration type, it holds the last non-blank token fetched for each type. It
        /// is not thread-safe by itself, which is why every access goes through the shared lock.
        /// </summary>
        private readonly Dictionary<AccountIntegrationType, string> _accessTokens;

        public AccessTokenProvider(ILogger<AccessTokenProvider> logger,
            AsyncKeyedLock.AsyncKeyedLocker<string> asyncKeyedLocker,
            IFetchClient fetchClient)
        {
            _logger = logger;
            _locker = asyncKeyedLocker;
            _fetchClient = fetchClient;

            _accessTokens = new Dictionary<AccountIntegrationType, string>();
        }

        public async Task<string> GetAccessTokenAsync(AccountIntegrationType integrationType, bool forceRefresh = false, CancellationToken cancellationToken = default)
        {
            // The cancellation token only covers waiting for the lock. A fetch that follows runs
            // while the lock is held, so concurrent callers for any integration type wait for it.
            using (await _locker.LockAsync(nameof(AccessTokenProvider), cancellationToken).ConfigureAwait(false))
            {
                // With forceRefresh false, a cache hit returns at once. On a miss, or with
                // forceRefresh true and no failed token, the core method always fetches a new
                // token.
                if (!forceRefresh && _accessTokens.TryGetValue(integrationType, out string value))
                    return value;
                else
                    return await LoadAccessTokenCoreAsync(integrationType, forceRefresh, null).ConfigureAwait(false);
            }
        }

        public async Task<string> RefreshAccessTokenAsync(AccountIntegrationType integrationType, string failedAccessToken = null, CancellationToken cancellationToken = default)
        {
            using (await _locker.LockAsync(nameof(AccessTokenProvider), cancellationToken).ConfigureAwait(false))
            {
                return await LoadAccessTokenCoreAsync(integrationType, true, failedAccessToken).ConfigureAwait(false);
            }
        }

        public async Task ClearAccessTokens()
        {
            using (await _locker.LockAsync(nameof(AccessTokenProvider)).ConfigureAwait(false))
            {
                _accessTokens.Clear();
            };
        }

        public async Task RemoveAccessToken(AccountIntegrationType integrationType)
        {
            using (await _locker.LockAsync(nameof(AccessTokenProvider)).ConfigureAwait(false))
            {
                _accessTokens.Remove(integrationType, out _);
            };
        }

        /// <summary>
        /// Fetches and updates cached integration access token.
        /// The corresponding lock should be acquired before calling this method in order to prevent a race condition.
        /// </summary>
        private async Task<string> LoadAccessTokenCoreAsync(AccountIntegrationType integrationType, bool forceRefresh, string failedAccessToken)
        {
            if (_accessTokens.TryGetValue(integrationType, out string value))
            {
                if (!forceRefresh)
                    return value;

                // If another thread has already obtained a new token, then don't update it again
                if (!string.IsNullOrWhiteSpace(failedAccessToken) &&
                    !value.Equals(failedAccessToken, StringComparison.CurrentCultureIgnoreCase))
                {
                    _logger.Debug($"Skip token refresh because token was already updated by another request. IntegrationType: {integrationType}");
                    return value;
                }
            }

            string accessToken = await _fetchClient.GetTokenByIntegrationType(integrationType).ConfigureAwait(false);

            // A blank result throws and leaves any cached token as it was. The using block in the
            // caller releases the lock as the exception leaves.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                _logger.Warning($"Integration token not found. IntegrationType: {integrationType}");
                throw new IntegrationTokenNotFoundException(integrationType);
            }

            _accessTokens[integrationType] = accessToken;

            return accessToken;
        }
    }
}
