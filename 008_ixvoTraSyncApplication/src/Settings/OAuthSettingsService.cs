/*
 * Keeps the OAuth token info in memory and persists it to the settings file. On Windows the file
 * is encrypted with DPAPI for the current user; elsewhere it is plain UTF-8 JSON. As a hosted
 * service, StartAsync loads the file at startup and StopAsync waits for a save that is still
 * running. Every read or write of Settings and the file runs under the keyed lock whose key is the
 * settings file path, so a refresh and a save cannot interleave. GetAccessToken hands back the
 * cached token unless it has expired or a refresh is forced; in that case it asks the provider for
 * new tokens and saves them before returning.
 */
using AsyncKeyedLock;
using ixvoTra.Sync.Application.OAuth.Providers;
using ixvoTra.Sync.Domain.OAuth;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ixvoTra.Sync.Application.Settings;

internal class OAuthSettingsService : IOAuthSettingsService, IHostedService
{
    /// <summary>
    /// Locks are keyed by ApplicationConstants.SettingsFilePath; anything taking that same key on
    /// this locker is serialized with this service.
    /// </summary>
    private readonly AsyncKeyedLocker<string> mAsyncKeyedLocker;
    private readonly ILogger<OAuthSettingsService> mLogger;
    private readonly IManagerOAuthProvider mManagerOAuthProvider;

    public OAuthSettingsService(
        AsyncKeyedLocker<string> asyncKeyedLocker,
        ILogger<OAuthSettingsService> logger,
        IManagerOAuthProvider managerOAuthProvider)
    {
        mAsyncKeyedLocker = asyncKeyedLocker;
        mLogger = logger;
        mManagerOAuthProvider = managerOAuthProvider;
        Settings = new AppSettings();
    }

    /// <summary>
    /// Starts out empty from the constructor; StartAsync replaces the whole object when a settings
    /// file is found.
    /// </summary>
    private AppSettings Settings { get; set; }

    /// <summary>
    /// Returns null when no info or no access token is stored, and also on any exception, such as a
    /// failed refresh, after logging it. The result is never a stale expired token.
    /// </summary>
    public async Task<string?> GetAccessToken(bool forceRefresh = false)
    {
        using (await mAsyncKeyedLocker.LockAsync(ApplicationConstants.SettingsFilePath).ConfigureAwait(false))
        {
            try
            {
                if (Settings.OAuthInfo is null)
                {
                    return null;
                }

                if (string.IsNullOrEmpty(Settings.OAuthInfo.AccessToken))
                {
                    return null;
                }

                // With forceRefresh true the provider is called even if the token has not expired,
                // for example after the server rejects a token.
                if (!forceRefresh && !Settings.OAuthInfo.IsExpired())
                {
                    return Settings.OAuthInfo.AccessToken;
                }

                mLogger.Info("Refreshing token...");

                var refreshedTokenInfo =
                    await mManagerOAuthProvider.RefreshTokenAsync(Settings.OAuthInfo).ConfigureAwait(false);

                mLogger.Info("Token refreshed!");
                // The refreshed info is written to disk before returning, so it survives a
                // restart. The Impl is called directly because the lock is already held here.
                await SetOAuthInfoImpl(refreshedTokenInfo).ConfigureAwait(false);

                return Settings.OAuthInfo.AccessToken;
            }
            catch (Exception ex)
            {
                mLogger.Error(ex);
                return null;
            }
        }
    }

    public async Task SetOAuthInfo(OAuthInfo oAuthInfo)
    {
        using (await mAsyncKeyedLocker.LockAsync(ApplicationConstants.SettingsFilePath)
                   .ConfigureAwait(false))
        {
            await SetOAuthInfoImpl(oAuthInfo);
        }
    }

    public async Task Clear()
    {
        using (await mAsyncKeyedLocker.LockAsync(ApplicationConstants.SettingsFilePath).ConfigureAwait(false))
        {
            // Nulls the OAuth info and rewrites the file, so later GetAccessToken calls return
            // null until SetOAuthInfo runs again.
            await SetOAuthInfoImpl(null);
        }
    }

    /// <summary>
    /// Runs synchronously with a blocking lock. A failure to read, decrypt or parse the file is
    /// logged and leaves Settings empty rather than failing host startup.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            mLogger.Info("Loading settings...");
            using (mAsyncKeyedLocker.Lock(ApplicationConstants.SettingsFilePath, cancellationToken))
            {
                if (File.Exists(ApplicationConstants.SettingsFilePath))
                {
                    var encryptedBytes = File.ReadAllBytes(ApplicationConstants.SettingsFilePath);
                    
                    string json;
                    if (OperatingSystem.IsWindows())
                    {
                        // The CurrentUser scope means only the same Windows account can decrypt
                        // the file; Save encrypts with the same scope and no entropy.
                        var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                        json = Encoding.UTF8.GetString(decryptedBytes);
                    }
                    else
                    {
                        json = Encoding.UTF8.GetString(encryptedBytes);
                    }
                    
                    // A JSON "null" document deserializes to null and is replaced by empty
                    // settings.
                    Settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                    mLogger.Info("Settings loaded (decrypted).");
                }
                else
                {
                    mLogger.Info("No settings file!");
                }
            }
        }
        catch (Exception ex)
        {
            mLogger.Error(ex);
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // If a save holds the lock, acquiring it here waits until that write finishes; the lock is
        // released again straight away on disposal.
        if (mAsyncKeyedLocker.IsInUse(ApplicationConstants.SettingsFilePath))
        {
            mLogger.LogDebug("Waiting for saving to settings file...");
            using var _ = await mAsyncKeyedLocker.LockAsync(ApplicationConstants.SettingsFilePath, cancellationToken);
            mLogger.LogDebug("Saving to settings file (wait completed).");
        }
    }

    /// <summary>
    /// The caller must already hold the settings lock, because this mutates Settings and writes the
    /// file.
    /// </summary>
    private async Task SetOAuthInfoImpl(OAuthInfo? oAuthInfo)
    {
        Settings.OAuthInfo = oAuthInfo;
        await Save().ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes the whole Settings object and overwrites the file each time, so the file always
    /// mirrors memory after a change.
    /// </summary>
    private async Task Save()
    {
        var json = JsonSerializer.Serialize(Settings);
        var plainTextBytes = Encoding.UTF8.GetBytes(json);
        
        if (OperatingSystem.IsWindows())
        {
            var encryptedBytes = ProtectedData.Protect(plainTextBytes, null, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(ApplicationConstants.SettingsFilePath, encryptedBytes);
        }
        else
        {
            await File.WriteAllBytesAsync(ApplicationConstants.SettingsFilePath, plainTextBytes);
        }
    }
}
