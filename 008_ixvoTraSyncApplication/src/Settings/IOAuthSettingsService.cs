/*
 * Stores OAuth info, returns a nullable access token with optional forced refresh, and clears
 * settings.
 */
using ixvoTra.Sync.Domain.OAuth;

namespace ixvoTra.Sync.Application.Settings;

public interface IOAuthSettingsService
{
    Task<string?> GetAccessToken(bool forceRefresh = false);

    Task SetOAuthInfo(OAuthInfo oAuthInfo);

    Task Clear();
}
