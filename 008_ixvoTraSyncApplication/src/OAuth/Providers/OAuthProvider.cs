using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Web;
using ixvoTra.Sync.Domain.OAuth;

namespace ixvoTra.Sync.Application.OAuth.Providers;

/// <summary>
/// OAuth 2.0 authorization code flow for a desktop program: the browser signs the user in and is
/// redirected to a listener on the redirect URI on this machine, whose code is then exchanged at
/// the token endpoint.
/// </summary>
public abstract class OAuthProvider : IOAuthProvider
{
    /// <summary>
    /// Lifetime in seconds taken when the token response has no expires_in.
    /// </summary>
    private const int DefaultExpiresIn = 3600;

    private readonly IHttpClientFactory _httpClientFactory;

    protected OAuthProvider(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public abstract string ClientId { get; }

    public abstract string ClientSecret { get; }

    public abstract string AuthEndpoint { get; }

    public abstract string TokenEndpoint { get; }

    protected abstract string GetRedirectUri();

    /// <summary>
    /// The HTML page the browser shows once the code has been received.
    /// </summary>
    protected abstract string GetResponseString();

    /// <summary>
    /// Adds the provider's own parameters (e.g. scope) to the authorization request.
    /// </summary>
    protected abstract void FillAuthUriQuery(NameValueCollection nvc);

    /// <summary>
    /// Returns null when the server sends the browser back without a code (e.g. the user denied
    /// access).
    /// </summary>
    public async Task<OAuthInfo> AuthorizeAsync(CancellationToken cancellationToken)
    {
        var redirectUri = GetRedirectUri();
        var state = Guid.NewGuid().ToString("N");

        var query = HttpUtility.ParseQueryString(string.Empty);
        query["response_type"] = "code";
        query["client_id"] = ClientId;
        query["redirect_uri"] = redirectUri;
        query["state"] = state;
        FillAuthUriQuery(query);

        var authUri = new UriBuilder(AuthEndpoint) { Query = query.ToString() }.Uri;

        // HttpListener prefixes must end with a slash.
        var prefix = new Uri(redirectUri).GetLeftPart(UriPartial.Path);
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
        listener.Start();

        // Stopping the listener ends the wait for the browser.
        await using var registration = cancellationToken.Register(listener.Stop);

        BrowserHelper.OpenBrowser(authUri.ToString());

        NameValueCollection callbackQuery;
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            callbackQuery = context.Request.QueryString;

            // Other requests of the browser (e.g. for a favicon) are not the redirect.
            if (callbackQuery["code"] is null && callbackQuery["error"] is null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
                continue;
            }

            var page = Encoding.UTF8.GetBytes(GetResponseString());
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = page.Length;
            await context.Response.OutputStream.WriteAsync(page, cancellationToken);
            context.Response.Close();
            break;
        }

        var code = callbackQuery["code"];
        if (code is null || callbackQuery["state"] != state)
        {
            return null;
        }

        return await RequestTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = ClientId,
            ["client_secret"] = ClientSecret
        }, ClientId, ClientSecret, redirectUri, null, cancellationToken);
    }

    public Task<OAuthInfo> RefreshTokenAsync(OAuthInfo oAuthInfo)
    {
        return RequestTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = oAuthInfo.RefreshToken,
            ["client_id"] = oAuthInfo.ClientId,
            ["client_secret"] = oAuthInfo.ClientSecret
        }, oAuthInfo.ClientId, oAuthInfo.ClientSecret, oAuthInfo.RedirectUri, oAuthInfo.RefreshToken, CancellationToken.None);
    }

    /// <summary>
    /// A response without a refresh token keeps the one given.
    /// </summary>
    private async Task<OAuthInfo> RequestTokenAsync(
        Dictionary<string, string> form,
        string clientId,
        string clientSecret,
        string redirectUri,
        string? refreshToken,
        CancellationToken cancellationToken)
    {
        using var httpClient = _httpClientFactory.CreateClient();
        using var response = await httpClient.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form), cancellationToken);
        response.EnsureSuccessStatusCode();

        var tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken)
                            ?? throw new InvalidOperationException("The token endpoint returned no token.");

        return new OAuthInfo(
            tokenResponse.TokenType,
            tokenResponse.ExpiresIn ?? DefaultExpiresIn,
            tokenResponse.AccessToken,
            tokenResponse.RefreshToken ?? refreshToken,
            clientId,
            clientSecret,
            redirectUri);
    }
}
