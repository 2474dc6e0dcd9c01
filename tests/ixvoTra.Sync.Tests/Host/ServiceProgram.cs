using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Grpc.Net.Client;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Domain.HttpClients.Models;
using ixvoTra.Sync.Domain.OAuth;
using ixvoTra.Sync.Domain.SyncEvents;
using ixvoTra.Sync.EfCore;
using ixvoTra.Sync.Stubs.BackEnd;
using ixvoTra.Sync.Stubs.CloudStorages;
using ixvoTra.Sync.Stubs.MailApi;
using ixvoTra.Sync.Tests.Application;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using static ixvoTra.Sync.Contracts.ConfigurationDistributor;

namespace ixvoTra.Sync.Tests.Host;

/// <summary>
/// Every test class marked with this collection shares one ServiceProgram instance, so one program
/// process serves them all.
/// </summary>
[CollectionDefinition(nameof(ServiceProgram))]
public class ServiceProgramCollection : ICollectionFixture<ServiceProgram>;

/// <summary>
/// The back-end, mail API and cloud storages stand-ins in-process on loopback ports, and the real
/// service program (002's build output) started as a child process against them (trusting the
/// cloud stand-in's certificate), with its data folder in a temp folder
/// whose settings file holds the stand-in's tokens and whose db holds one sync event.
/// </summary>
public sealed class ServiceProgram : IAsyncLifetime
{
    /// <summary>
    /// The temp root holds cloud, data, Mail and the folders tests create. DisposeAsync deletes all
    /// of it.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("ixvotra-host-").FullName;
    /// <summary>
    /// Collects the child's stdout and stderr lines. It is locked because both streams append from
    /// their own callbacks, and its text goes into startup and shutdown failure messages.
    /// </summary>
    public readonly StringBuilder Output = new();
    public string Url = null!;
    public Guid UserId;
    public SyncMessageEvent SeededEvent = null!;
    public HttpClient StandIn = null!;
    public ConfigurationDistributorClient Client = null!;
    public GrpcChannel Channel = null!;
    public HttpClient MailApi = null!;
    public string CloudUrl = null!;
    public string CloudRoot = null!;
    private WebApplication _standIn = null!;
    private WebApplication _mailApi = null!;
    private WebApplication _cloud = null!;
    private Process _process = null!;
    /// <summary>
    /// Holds the one task that creates the shared storage; Storage() fills it on first use.
    /// </summary>
    private Task<(Guid Id, string Path)>? _storage;

    /// <summary>
    /// Process.Kill on Unix sends SIGKILL. libc kill is used to send SIGTERM instead, so the
    /// program's host can shut down in order.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a port; Address reads back the one actually bound.
        _standIn = BackEndStandIn.Build("http://127.0.0.1:0");
        await _standIn.StartAsync();
        Url = Address(_standIn);
        UserId = _standIn.Services.GetRequiredService<StandInState>().Settings.Users[0].Id;
        StandIn = new HttpClient { BaseAddress = new Uri(Url) };
        _mailApi = MailApiStandIn.Build("http://127.0.0.1:0");
        await _mailApi.StartAsync();
        MailApi = new HttpClient { BaseAddress = new Uri(Address(_mailApi)) };
        CloudRoot = Directory.CreateDirectory(Path.Combine(Root, "cloud")).FullName;
        var certificate = Path.Combine(Root, "cloud.pem");
        // Served over https with its own certificate, written to cloud.pem and read back below.
        _cloud = CloudStoragesStandIn.Build("https://127.0.0.1:0", CloudRoot, certificate);
        await _cloud.StartAsync();
        CloudUrl = Address(_cloud);
        // The program trusts the system's authorities and the cloud stand-in's certificate.
        var trusted = Path.Combine(Root, "trusted.pem");
        await File.WriteAllTextAsync(trusted, await File.ReadAllTextAsync("/etc/ssl/certs/ca-certificates.crt") + await File.ReadAllTextAsync(certificate));

        // Signed in before the start: the program reads the settings file (plain JSON off Windows).
        var data = Path.Combine(Root, "data");
        // The program is started with XDG_DATA_HOME set to data, so its per-user data folder on
        // Unix is this ixvoTra.Sync folder.
        var appData = Directory.CreateDirectory(Path.Combine(data, "ixvoTra.Sync")).FullName;
        var settings = new AppSettings { OAuthInfo = await NewOAuthInfo() };
        await File.WriteAllTextAsync(Path.Combine(appData, "settings"), JsonSerializer.Serialize(settings));
        // Seeded before the program starts, so the program opens a database that already holds the
        // event.
        await SeedSyncEvent(Path.Combine(appData, "ixvotra.db"));

        // Uses the test assembly's build configuration to find the program output built in the
        // same configuration.
        var configuration = typeof(ServiceProgram).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var repo = AppContext.BaseDirectory;
        // Walks up from the test output until it reaches the folder that holds the solution file.
        while (!File.Exists(Path.Combine(repo, "ixvoTra.Sync.sln")))
            repo = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(repo))!;
        var output = Path.Combine(repo, "002_ixvoTraSyncWindowsService", "bin", configuration, "net10.0");
        // The port is chosen here and passed to the program as its Kestrel gRPC endpoint.
        var grpcUrl = $"http://127.0.0.1:{FreePort()}";
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = output,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["XDG_DATA_HOME"] = data, ["SSL_CERT_FILE"] = trusted }
        };
        foreach (var argument in new[]
                 {
                     Path.Combine(output, "ixvoTra.Sync.WindowsService.dll"),
                     $"--Kestrel:Endpoints:Grpc:Url={grpcUrl}",
                     $"--Server:BaseUrl={Url}/", $"--Server:FileHubUrl={Url}{BackEndStandIn.HubPath}", $"--Server:ManagerUrl={Url}/",
                     $"--ManagerOAuth:AuthEndpoint={Url}/connect/authorize", $"--ManagerOAuth:TokenEndpoint={Url}/connect/token",
                     $"--Server:GraphUrl={Address(_mailApi)}/", $"--Server:AutodeskUrl={CloudUrl}/"
                 })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var port = new Uri(grpcUrl).Port;
        // Waits until the gRPC port accepts a TCP connection. If the program exits first, the
        // assertion fails at once with its output.
        await ApplicationHost.Until(() =>
        {
            Assert.False(_process.HasExited, $"The service program ended:\n{Output}");
            using var tcp = new TcpClient();
            try { tcp.Connect("127.0.0.1", port); return true; } catch (SocketException) { return false; }
        });
        // The channel is created only once the port is open.
        Channel = GrpcChannel.ForAddress(grpcUrl);
        Client = new ConfigurationDistributorClient(Channel);
    }

    public async Task DisposeAsync()
    {
        // The channel is closed before the program is stopped.
        Channel?.Dispose();
        // Only a program that is still running is stopped.
        if (_process is { HasExited: false })
        {
            // Stopped as a service manager stops it: SIGTERM, the host shuts down its services.
            if (OperatingSystem.IsWindows())
                _process.Kill(true);
            else
                kill(_process.Id, 15);
            // The program gets 30 seconds to exit after the signal. After that it is killed, and
            // teardown throws with the collected output.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await _process.WaitForExitAsync(wait.Token);
            }
            catch (OperationCanceledException)
            {
                _process.Kill(true);
                throw new TimeoutException($"The service program did not stop on SIGTERM:\n{Output}");
            }

            // A nonzero exit code after a graceful stop fails teardown and includes the program's
            // output.
            if (_process.ExitCode != 0)
                throw new InvalidOperationException($"The service program stopped with {_process.ExitCode}:\n{Output}");
        }

        await _standIn.DisposeAsync();
        await _mailApi.DisposeAsync();
        await _cloud.DisposeAsync();
        StandIn.Dispose();
        MailApi.Dispose();
        // IOException from deletion is ignored, so a file still in use does not fail teardown.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>
    /// With port 0, the first listed address carries the port the server actually bound.
    /// </summary>
    private static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>
    /// Tokens from the stand-in's sign-in server, as the desktop hands them over after sign-in.
    /// </summary>
    public async Task<OAuthInfo> NewOAuthInfo()
    {
        var response = await StandIn.PostAsync("/test/token", null);
        var token = (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<TokenAnswer>())!;
        // Besides the four token values, the client id, secret and redirect address are fixed
        // values stored with the sign-in.
        return new OAuthInfo(token.TokenType, token.ExpiresIn, token.AccessToken, token.RefreshToken,
            "ixvotra-sync", "local-secret", "http://127.0.0.1:5090/");
    }

    private async Task SeedSyncEvent(string dbPath)
    {
        // A separate service provider over the same database file. Its hosted services are started
        // so that whatever they prepare in the database is done before the insert.
        await using var provider = new ServiceCollection().AddLogging().AddEfCore(dbPath).BuildServiceProvider();
        foreach (var hosted in provider.GetServices<IHostedService>())
            await hosted.StartAsync(CancellationToken.None);
        // SyncEventsAreQueried checks these values: the user, the subject "Filed offer" and a
        // CreateAt of the current UTC time.
        SeededEvent = new SyncMessageEvent(Guid.NewGuid(), UserId, Guid.NewGuid(), SyncEventStatus.Success, "m1", "Filed offer",
            TypeUploader.Manual) { Destination = "/mail/Offers", CreateAt = DateTime.UtcNow };
        await provider.GetRequiredService<ISyncMessageEventRepository>().InsertAsync(SeededEvent);
        // Clears the pooled SQLite connections so that this process no longer keeps the database
        // file open when the program starts using it.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// A file-system storage on a temp folder (Projects/Alpha, Archive, and a message with an
    /// attachment in Projects), created, cached and scanned through the RPCs as the desktop in
    /// client mode adds one; made once for all tests.
    /// </summary>
    public Task<(Guid Id, string Path)> Storage() => _storage ??= AddStorage();

    private async Task<(Guid Id, string Path)> AddStorage()
    {
        // The folder layout that the tests assert: Projects with Alpha inside it, Archive, and
        // offer.eml in Projects.
        var path = Directory.CreateDirectory(Path.Combine(Root, "Mail")).FullName;
        Directory.CreateDirectory(Path.Combine(path, "Projects", "Alpha"));
        Directory.CreateDirectory(Path.Combine(path, "Archive"));
        await File.WriteAllTextAsync(Path.Combine(path, "Projects", "offer.eml"), Eml);
        var instanceId = (await Client.GetInstanceIdAsync(new())).Value;
        var storage = await Client.CreateFileSystemStorageAsync(new CreateFileSystemStorageInputProto
            { ComputerName = Environment.MachineName, Path = path, SyncInstanceId = instanceId });
        // The storage is added to the program's cache right after it is created, so scans and hub
        // commands can find it.
        await Client.AddCachedStorageAsync(storage);
        // Scan modes 1 and 2 are requested one after the other, the same way the cloud storages
        // are scanned.
        foreach (var mode in new[] { 1, 2 })
            await Client.ScanStorageAsync(new ScanStorageProto
                { ScanKey = new ScanStorageKeyProto { Id = storage.Id, ScanMode = mode }, ScanType = 1, IndexingMode = 2 });
        await ApplicationHost.Until(async () =>
        {
            var counts = await Client.GetIndexCountsAsync(new IndexCountRequestProto { StoragesId = { storage.Id } });
            // At least three folders (Projects, Alpha, Archive) and exactly one message must be
            // indexed before the storage is handed to tests.
            return counts.FolderCounts?.Items.Single().IndexCount >= 3 && counts.MessageCounts?.Items.Single().IndexCount == 1;
        });
        return (Guid.Parse(storage.Id), path);
    }

    /// <summary>
    /// A multipart message with a plain text body and a prices.txt attachment. Tests call Replace
    /// on its subject, body and Message-ID text, and a Replace that finds nothing changes nothing,
    /// so editing those substrings here silently breaks the derived messages.
    /// </summary>
    public const string Eml =
        "From: Ann <ann@example.com>\r\nTo: Bob <bob@example.com>\r\nSubject: Quarterly offer\r\n" +
        "Date: Mon, 1 Jun 2026 10:00:00 +0000\r\nMessage-ID: <offer-1@example.com>\r\nMIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" +
        "The quarterly offer is attached.\r\n--b\r\nContent-Type: text/plain; name=\"prices.txt\"\r\n" +
        "Content-Disposition: attachment; filename=\"prices.txt\"\r\n\r\nwidget 42\r\n--b--\r\n";

    /// <summary>
    /// Invokes a hub method on the connected program through the stand-in and returns its answer.
    /// </summary>
    public async Task<JsonElement> Hub(string method, params object?[] arguments)
    {
        var response = await StandIn.PostAsJsonAsync($"/test/hub/{method}", arguments);
        Assert.True(response.IsSuccessStatusCode, $"{method}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Sends a hub method whose handler returns nothing.
    /// </summary>
    public async Task Send(string method, params object?[] arguments) =>
        (await StandIn.PostAsJsonAsync($"/test/hub/{method}?noResult=true", arguments)).EnsureSuccessStatusCode();

    public async Task<List<JsonElement>> Events(string kind) =>
        (await StandIn.GetFromJsonAsync<List<JsonElement>>($"/test/events?kind={kind}"))!;

    internal static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port. The listener is disposed on
        // return, which frees the port for the program to bind.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }
}
