/*
 * A delegating handler that adds a bearer token to requests carrying an account integration type
 * in their options; requests without one pass through unchanged. SendAsync sets a token only when
 * the request has none and sends the request. On a 401 it asks the token provider for a refreshed
 * token and retries once with a cloned request. Responses that are not successful have their
 * bodies buffered and logged before being returned. IntegrationTokenNotFoundException propagates
 * to the caller, while other refresh failures fall back to the original 401.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ixvoTra.Sync.Shared.AccountIntegrations;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.Shared.OAuth;
using ixvoTra.Sync.Shared.OAuth.Providers;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.Shared.Handlers;

public class ExternalAuthHeaderHandler(
    ILogger<ExternalAuthHeaderHandler> logger,
    IAccessTokenSharedProvider accessTokenSharedProvider
) : DelegatingHandler
{
    /// <summary>
    /// Request definitions use this name to tag requests, so it must match the name behind
    /// IntegrationTypeKey.
    /// </summary>
    public const string IntegrationTypePropertyKey = "IntegrationType";

    private static readonly HttpRequestOptionsKey<AccountIntegrationType> IntegrationTypeKey = new(IntegrationTypePropertyKey);
    private readonly ILogger<ExternalAuthHeaderHandler> _logger = logger;
    private readonly IAccessTokenSharedProvider _accessTokenSharedProvider = accessTokenSharedProvider;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken
    )
    {
        try
        {
            // The typed lookup fails when the option is missing or holds a value that isn't an
            // AccountIntegrationType, and either case skips token handling.
            if (!request.Options.TryGetValue(IntegrationTypeKey, out var integrationType))
            {
                return await base.SendAsync(request, cancellationToken);
            }

            await SetToken(request, integrationType, cancellationToken);

            var response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refreshedResponse = await HandleUnauthorizedResponse(request, integrationType, response, cancellationToken);

                // When refresh fails, the original 401 object is returned, so the old response is
                // disposed only when a different one replaces it.
                if (!ReferenceEquals(refreshedResponse, response))
                {
                    response.Dispose();
                    response = refreshedResponse;
                }
            }

            if (response.IsSuccessStatusCode)
            {
                return response;
            }

            // Buffering lets the body be read here for the log and still be readable by the caller
            // afterwards.
            await response.Content.LoadIntoBufferAsync(cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.Warning(
                $"Failed to send. StatusCode: \"{response.StatusCode}\", Uri: \"{request.RequestUri}\", Message: \"{content}\""
            );
            return response;
        }
        catch (IntegrationTokenNotFoundException)
        {
            // Logged without the exception and rethrown as is, so callers can recognise a missing
            // integration token.
            _logger.Warning($"Failed to send. RequestUri: \"{request.RequestUri}\"");
            throw;
        }
        catch (Exception e)
        {
            // Any other failure is logged with its exception and rethrown.
            _logger.Error(e, $"Failed to send. RequestUri: \"{request.RequestUri}\"");
            throw;
        }
    }

    private async Task SetToken(HttpRequestMessage request, AccountIntegrationType integrationType, CancellationToken cancellationToken)
    {
        var currentToken = request.Headers.Authorization?.Parameter;
        // A non-blank bearer value already on the request is kept; an empty token from a client
        // lets the provider supply one.
        if (!string.IsNullOrWhiteSpace(currentToken))
        {
            return;
        }

        var token = await _accessTokenSharedProvider.GetAccessTokenAsync(integrationType, cancellationToken: cancellationToken);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    private async Task<HttpResponseMessage> HandleUnauthorizedResponse(
        HttpRequestMessage originalRequest,
        AccountIntegrationType integrationType,
        HttpResponseMessage unauthorizedResponse,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var failedAccessToken = originalRequest.Headers.Authorization?.Parameter;
            var token =
                await _accessTokenSharedProvider.RefreshAccessTokenAsync(
                    integrationType,
                    failedAccessToken,
                    cancellationToken
                );
            // A fresh copy carries the retry instead of resending the request that already went
            // out.
            var retryRequest = await CloneHttpRequestMessageAsync(originalRequest, cancellationToken);
            retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The retry is sent only once; a second 401 comes back to SendAsync, which logs it and
            // returns it.
            return await base.SendAsync(retryRequest, cancellationToken);
        }
        catch (Exception e) when (IntegrationTokenNotFoundException.Find(e) is not null)
        {
            // The token-not-found exception may sit anywhere in the inner-exception chain; the 401
            // is disposed here because SendAsync rethrows without touching it.
            unauthorizedResponse.Dispose();
            throw;
        }
        catch (Exception e)
        {
            // Any other refresh or retry failure is logged and the original 401 is handed back.
            _logger.Error(e, $"Token refresh failed. Message: {e.Message}");
            return unauthorizedResponse;
        }
    }

    private static async Task<HttpRequestMessage> CloneHttpRequestMessageAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken
    )
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };

        foreach (var option in request.Options)
        {
            // Options are stored by key name only, so the integration type can still be read
            // through the typed key on the copy.
            clone.Options.Set(new HttpRequestOptionsKey<object>(option.Key), option.Value);
        }

        foreach (var header in request.Headers)
        {
            // This also copies the old Authorization header, which the caller then overwrites with
            // the refreshed token.
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        if (request.Content == null)
        {
            return clone;
        }

        // The whole body is read into memory for the copy; content headers such as Content-Type
        // are added afterwards because ByteArrayContent starts without them.
        var content = await request.Content.ReadAsByteArrayAsync(cancellationToken);
        clone.Content = new ByteArrayContent(content);

        foreach (var header in request.Content.Headers)
        {
            clone.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return clone;
    }
}
