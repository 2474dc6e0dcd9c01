/*
 * Runs the registered sign-in provider end to end against an HttpListener on a free loopback port
 * that serves as the token endpoint. The constructor points the ManagerOAuth settings at that
 * listener and builds the container through AddCommonServices, so each test resolves the provider
 * the way the application does. Each test starts a provider call without awaiting it, answers the
 * one token request through AnswerTokenRequest, and only then awaits the call, checking both the
 * form the provider posted and the tokens it returned.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.OAuth.Providers;
using ixvoTra.Sync.Domain.OAuth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ixvoTra.Sync.Tests.Application;

/// <summary>
/// The sign-in provider as AddCommonServices registers it, against a token endpoint on 127.0.0.1.
/// </summary>
public sealed class ManagerOAuthProviderTests : IDisposable
{
    private readonly HttpListener _tokenEndpoint = new();
    /// <summary>
    /// Token and redirect addresses get separate ports, and both end in a slash because
    /// HttpListener only accepts prefixes that do.
    /// </summary>
    private readonly string _tokenUri = $"http://127.0.0.1:{FreePort()}/connect/token/";
    private readonly string _redirectUri = $"http://127.0.0.1:{FreePort()}/signin/";
    private readonly ServiceProvider _services;

    public ManagerOAuthProviderTests()
    {
        // The listener is started before the container is built, so it already accepts connections
        // when a test first calls the provider.
        _tokenEndpoint.Prefixes.Add(_tokenUri);
        _tokenEndpoint.Start();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ManagerOAuth:ClientId"] = "sync",
            ["ManagerOAuth:ClientSecret"] = "secret",
            ["ManagerOAuth:RedirectUri"] = _redirectUri,
            ["ManagerOAuth:AuthEndpoint"] = "http://127.0.0.1:9/connect/authorize",
            ["ManagerOAuth:TokenEndpoint"] = _tokenUri
        }).Build();
        _services = new ServiceCollection().AddCommonServices(configuration).BuildServiceProvider();
    }

    /// <summary>
    /// Resolved from the container on each use.
    /// </summary>
    private IManagerOAuthProvider Provider => _services.GetRequiredService<IManagerOAuthProvider>();

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port; the listener is disposed on
    /// return, so the port is free again for the test to bind.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Answers one token request with the given JSON and returns the form it was sent.
    /// </summary>
    private async Task<Dictionary<string, string?>> AnswerTokenRequest(string json)
    {
        // Waits until the provider's POST arrives, so callers must start the provider call first
        // and await it only after this returns.
        var context = await _tokenEndpoint.GetContextAsync();
        // The request body is parsed as a URL-encoded form, the way the grant parameters are
        // posted.
        var form = HttpUtility.ParseQueryString(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
        var body = Encoding.UTF8.GetBytes(json);
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(body);
        // Closing the response ends it, which lets the provider's HTTP call and then its task
        // complete.
        context.Response.Close();
        return form.AllKeys.ToDictionary(key => key!, key => form[key]);
    }

    [Fact]
    public async Task CodeFromTheBrowserIsExchangedForTokens()
    {
        // The browser is a script first in PATH that hands the sign-in URL over to the test.
        var bin = Directory.CreateTempSubdirectory("ixvotra-browser-").FullName;
        var urlFile = Path.Combine(bin, "url");
        var script = Path.Combine(bin, "xdg-open");
        // The script writes its first argument, the URL it was asked to open, into urlFile; the
        // mode change below makes it executable, which needs a Unix file system.
        await File.WriteAllTextAsync(script, $"#!/bin/sh\necho \"$1\" > \"{urlFile}\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var authorize = Provider.AuthorizeAsync(CancellationToken.None);
            // The shell redirection can create urlFile before the line is written, so the loop
            // waits for content and not just for the file.
            while (!File.Exists(urlFile) || new FileInfo(urlFile).Length == 0)
                await Task.Delay(50);
            var query = HttpUtility.ParseQueryString(new Uri((await File.ReadAllTextAsync(urlFile)).Trim()).Query);
            Assert.Equal(["code", "sync", _redirectUri, "offline_access Manager"],
                new[] { query["response_type"], query["client_id"], query["redirect_uri"], query["scope"] });

            // The sign-in server sends the browser back to the program with a code.
            using var browser = new HttpClient();
            // Left unawaited: the provider's redirect listener receives the code and the state
            // echoed from the sign-in URL and then posts to the token endpoint, which only answers
            // once AnswerTokenRequest runs on the next line.
            var page = browser.GetStringAsync($"{_redirectUri}?code=abc&state={query["state"]}");
            var form = await AnswerTokenRequest("""{"access_token":"at","refresh_token":"rt","expires_in":60,"token_type":"Bearer"}""");
            // Awaited only after the token request is answered; the token type, tokens and
            // expires_in of 60 from that JSON must come back in info.
            var info = await authorize;

            Assert.StartsWith("<!doctype html>", await page);
            Assert.Equal("authorization_code", form["grant_type"]);
            Assert.Equal(["abc", _redirectUri, "sync", "secret"], new[] { form["code"], form["redirect_uri"], form["client_id"], form["client_secret"] });
            Assert.Equal(("Bearer", "at", "rt", 60, _redirectUri), (info.TokenType, info.AccessToken, info.RefreshToken, info.ExpiresIn, info.RedirectUri));
        }
        finally
        {
            // PATH is restored and the script folder removed even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
        }
    }

    [Fact]
    public async Task RefreshKeepsTheRefreshTokenTheServerDoesNotRenew()
    {
        // ExpiresIn of 1 with a creation time an hour back makes this info expired before the
        // refresh starts.
        var expired = new OAuthInfo("Bearer", 1, "at", "rt", "sync", "secret", _redirectUri) { CreationTime = DateTimeOffset.Now.AddHours(-1) };

        var refresh = Provider.RefreshTokenAsync(expired);
        // The answer has neither refresh_token nor expires_in, so the result must keep the old
        // refresh token "rt" on its own.
        var form = await AnswerTokenRequest("""{"access_token":"at2","token_type":"Bearer"}""");
        var info = await refresh;

        Assert.Equal(["refresh_token", "rt", "sync", "secret"], new[] { form["grant_type"], form["refresh_token"], form["client_id"], form["client_secret"] });
        Assert.Equal(("at2", "rt"), (info.AccessToken, info.RefreshToken));
        // Even with no expires_in in the answer, the refreshed info must not count as expired.
        Assert.False(info.IsExpired());
    }

    public void Dispose()
    {
        // xUnit creates a new instance for each test, so this runs after every test and each test
        // gets its own listener and container.
        _tokenEndpoint.Close();
        _services.Dispose();
    }
}
