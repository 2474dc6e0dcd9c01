/*
 * Builds the desktop program's services for UI tests and runs them against the server from
 * BackEndStandIn, all inside the test process. InitializeAsync first starts that server on a free
 * loopback port. It then points XDG_DATA_HOME into a temp root, and finally configures and starts
 * an empty host whose in-memory settings aim at that server. xUnit runs InitializeAsync once
 * before the fixture's tests and DisposeAsync after them. SignIn and Get resolve from the started
 * host, so they only work between those two calls. DisposeAsync tears things down in roughly the
 * reverse order and ends by deleting the temp root.
 */
using System.Net;
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Headless;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Hubs;
using ixvoTra.Sync.Application.Logger;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Domain.OAuth;
using ixvoTra.Sync.Stubs.BackEnd;
using ixvoTra.Sync.Tests.Host;
using ixvoTra.Sync.UI;
using ixvoTra.Sync.UI.Extensions;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Pages;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz.Logging;
using Serilog;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ixvoTra.Sync.Tests.UI.TestApp))]

namespace ixvoTra.Sync.Tests.UI;

/// <summary>
/// The assembly attribute above names this class. The headless test runner calls BuildAvaloniaApp
/// to get the program's App on the headless platform, so no real display is needed.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The desktop program's services as 001 Program joins them in in-process mode (AddCommonServices,
/// AddUIServices, AddPlatformDirectoryAcl, AddServerSideServices, host started), against the
/// back-end stand-in on a loopback port, its data folder in a temp folder.
/// </summary>
public sealed class DesktopHost : IAsyncLifetime
{
    /// <summary>
    /// Each fixture instance gets a fresh temp directory. Everything the program writes goes under
    /// it, and DisposeAsync deletes it recursively.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("ixvotra-ui-").FullName;
    /// <summary>
    /// The port is picked before the server starts. The URL has no trailing slash, so paths are
    /// appended as "/...".
    /// </summary>
    public readonly string Url = $"http://127.0.0.1:{ServiceProgram.FreePort()}";
    private WebApplication _standIn = null!;
    private IHost _host = null!;

    public IServiceProvider Services => _host.Services;

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // Quartz keeps the logger factory of the last host that configured it in a static; a host
        // disposed before must not be reached through it.
        LogContext.SetCurrentLogProvider(NullLoggerFactory.Instance);
        // The server must be running before the host is configured, because the client settings
        // below are read from its services.
        _standIn = BackEndStandIn.Build(Url);
        await _standIn.StartAsync();

        // This is set before EnsureDirectories and LoggerStartup run, so both see the temp data
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        ApplicationConstants.EnsureDirectories();
        LoggerStartup.Init(false, ApplicationConstants.LogDesktopFilePath, RollingInterval.Day);

        var client = _standIn.Services.GetRequiredService<StandInState>().Settings.Client;
        // An empty builder adds no default configuration sources, so only the in-memory values
        // below configure the program.
        var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new());
        // BaseUrl gets a trailing slash and ManagerUrl does not. The OAuth client values come from
        // the server's own state, so the tokens it issues match.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Server:BaseUrl"] = Url + "/",
            ["Server:FileHubUrl"] = Url + BackEndStandIn.HubPath,
            ["Server:ManagerUrl"] = Url,
            ["ManagerOAuth:ClientId"] = client.ClientId,
            ["ManagerOAuth:ClientSecret"] = client.ClientSecret,
            ["ManagerOAuth:RedirectUri"] = client.RedirectUri,
            ["ManagerOAuth:AuthEndpoint"] = Url + "/connect/authorize",
            ["ManagerOAuth:TokenEndpoint"] = Url + "/connect/token"
        });
        builder.Services.AddCommonServices(builder.Configuration);
        builder.Services.AddUIServices();
        builder.Services.AddPlatformDirectoryAcl();
        builder.Services.AddServerSideServices(builder.Configuration);
        _host = builder.Build();
        await _host.StartAsync();
        // SetVersion is called only after StartAsync has run the hosted services.
        Get<IVersionService>().SetVersion();
    }

    /// <summary>
    /// What LoginViewModel does once the browser sign-in returned the user's tokens.
    /// </summary>
    public async Task SignIn(string email)
    {
        using var http = new HttpClient();
        // The POST has no body. The email is URL-encoded so characters such as "+" reach the query
        // intact.
        var response = await http.PostAsync($"{Url}/test/token?email={WebUtility.UrlEncode(email)}", null);
        // A non-success status throws here and fails the calling test. The null-forgiving operator
        // assumes the server always answers with a JSON body.
        var tokens = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<TokenAnswer>())!;

        // The program's own client as the stand-in knows it, as OAuthProvider fills it in.
        var client = _standIn.Services.GetRequiredService<StandInState>().Settings.Client;
        await Get<IOAuthSettingsService>().SetOAuthInfo(new OAuthInfo(tokens.TokenType, tokens.ExpiresIn,
            tokens.AccessToken, tokens.RefreshToken, client.ClientId, client.ClientSecret, client.RedirectUri));
        // The fetch hub is restarted after the new OAuth info is saved, so its new connection is
        // made once the token exists.
        await Get<IFetchHub>().StopManually(CancellationToken.None);
        await Get<IFetchHub>().StartManually(CancellationToken.None);
        Get<IPageSwitcherService>().SwitchPage<StoragesViewModel>(new StoragesSwitchModel(true));
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        // This runs after the host is disposed, so Quartz's static can no longer reach that host's
        // logger factory.
        LogContext.SetCurrentLogProvider(NullLoggerFactory.Instance);
        await _standIn.StopAsync();
        await _standIn.DisposeAsync();
        // Pooled SQLite connections can keep database files open under Root, and those open files
        // could make the recursive delete below fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}
