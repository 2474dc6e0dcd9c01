using System.Net;
using System.Net.Http.Headers;
using ixvoTra.Sync.Application.Settings;

namespace ixvoTra.Sync.Application.Handlers;

/// <summary>
/// Adds the signed-in user's bearer token to requests to the server. After a 401 it retries once
/// with a refreshed token. Without a token the request goes out without the header.
/// </summary>
public class AuthHeaderHandler(IOAuthSettingsService oAuthSettingsService) : DelegatingHandler
{
    private readonly IOAuthSettingsService _oAuthSettingsService = oAuthSettingsService;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken
    )
    {
        SetToken(request, await _oAuthSettingsService.GetAccessToken());
        var response = await base.SendAsync(request, cancellationToken);

        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        var token = await _oAuthSettingsService.GetAccessToken(forceRefresh: true);
        if (token is null)
        {
            return response;
        }

        response.Dispose();

        var retryRequest = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };

        foreach (var option in request.Options)
        {
            retryRequest.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
        }

        foreach (var header in request.Headers)
        {
            retryRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // HttpClient does not send the same message twice, so a copy with the same body is sent.
        if (request.Content is not null)
        {
            retryRequest.Content = new ByteArrayContent(await request.Content.ReadAsByteArrayAsync(cancellationToken));

            foreach (var header in request.Content.Headers)
            {
                retryRequest.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        SetToken(retryRequest, token);
        return await base.SendAsync(retryRequest, cancellationToken);
    }

    private static void SetToken(HttpRequestMessage request, string? token)
    {
        request.Headers.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);
    }
}
