/*
 * Runs the desktop program in client mode from end to end. ClientDesktop starts a ServiceProgram
 * and points XDG_DATA_HOME at a fresh temp folder. It then builds a host from the program's three
 * service registrations, wired by configuration to the service's gRPC channel and back-end URLs.
 * The single test drives the view models as a user would: it adds a storage on a folder holding
 * one .eml file, waits for the scan, saves settings, searches folders and messages, deletes the
 * storage and signs out. After each step it checks what the service side recorded. Every wait goes
 * through DesktopAppTests.Until, which pumps the Avalonia UI thread between polls.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Grpc.Net.Client;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Storages;
using ixvoTra.Sync.Application.Logger;
using ixvoTra.Sync.Application.Versioning;
using ixvoTra.Sync.Contracts;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Stubs.BackEnd;
using ixvoTra.Sync.Tests.Host;
using ixvoTra.Sync.UI.Extensions;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels.Pages;
using ixvoTra.Sync.UI.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Xunit;

namespace ixvoTra.Sync.Tests.Desktop;

/// <summary>
/// The desktop program's services as 001 Program joins them with `--mode client` (AddCommonServices,
/// AddUIServices, AddClientSideServices), talking over gRPC to the service program started by the
/// Host tests' fixture, which is signed in already.
/// </summary>
public sealed class ClientDesktop : IAsyncLifetime
{
    public readonly ServiceProgram Service = new();
    private readonly string _root = Directory.CreateTempSubdirectory("ixvotra-client-").FullName;
    private IHost _host = null!;

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        await Service.InitializeAsync();
        // Set first, so that the directories and the log file set up next are placed under this
        // fixture's own folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        ApplicationConstants.EnsureDirectories();
        LoggerStartup.Init(false, ApplicationConstants.LogDesktopFilePath, RollingInterval.Day);

        var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new());
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["mode"] = "client",
            ["Grpc:BaseUrl"] = $"http://{Service.Channel.Target}",
            ["Server:BaseUrl"] = Service.Url + "/",
            ["Server:FileHubUrl"] = Service.Url + BackEndStandIn.HubPath,
            ["Server:ManagerUrl"] = Service.Url
        });
        builder.Services.AddCommonServices(builder.Configuration);
        builder.Services.AddUIServices();
        builder.Services.AddClientSideServices(builder.Configuration);
        _host = builder.Build();
        await _host.StartAsync();
        Get<IVersionService>().SetVersion();
    }

    public async Task DisposeAsync()
    {
        // Shutdown runs in reverse order of start: first the desktop host, then the service it
        // talks to, and the temp folder last.
        await _host.StopAsync();
        _host.Dispose();
        await Service.DisposeAsync();
        Directory.Delete(_root, true);
    }
}

public class ClientModeTests(ClientDesktop desktop) : IClassFixture<ClientDesktop>
{
    /// <summary>
    /// A minimal message with CRLF line ends and a blank line before the body. Its subject holds
    /// "Beta", the word both searches use.
    /// </summary>
    private const string Eml = "From: Ann <ann@example.test>\r\nTo: Bob <bob@example.test>\r\nSubject: Beta plan\r\n" +
                               "Message-ID: <beta-1@example.test>\r\nContent-Type: text/plain\r\n\r\nBudget lines\r\n";

    [AvaloniaFact]
    public async Task TheJobsRunThroughTheServiceProgram()
    {
        var mail = Path.Combine(desktop.Service.Root, "client-mail");
        // Beta becomes the subfolder the folder search must find, and plan.eml the single message
        // the message search must find.
        Directory.CreateDirectory(Path.Combine(mail, "Beta"));
        await File.WriteAllTextAsync(Path.Combine(mail, "Beta", "plan.eml"), Eml);

        var window = desktop.Get<MainWindow>();
        var main = window.ViewModel;
        window.Show();
        // The bottom bar must end with the service program's short id, which is read over gRPC,
        // not the desktop's own.
        var serviceId = (await desktop.Service.Client.GetShortInstanceIdAsStringAsync(new Google.Protobuf.WellKnownTypes.Empty())).Value;
        await DesktopAppTests.Until(() => main.BottomText?.StartsWith("Client, v") == true && main.BottomText.EndsWith($", {serviceId}"),
            "the bottom bar with the service's instance id");

        // The service holds the sign-in, so the loading page goes straight to the storages.
        await DesktopAppTests.Until(() => main.CurrentPage is StoragesViewModel { Email: not null and not "" }, "the storages page");
        var storages = (StoragesViewModel)main.CurrentPage;
        storages.InputedFolderPath = mail;
        await storages.AddStorageCommand.ExecuteAsync(null);
        var storage = storages.Storages.Single(s => s.RootFolderPath == mail);
        // Exactly one indexed message shows that plan.eml was counted once.
        await DesktopAppTests.Until(() => storage.IndexedFoldersCount > 0 && storage.IndexedMessagesCount == 1, "the scan's counts");

        // Settings, edited on the storage page once the first scans have recorded their times (a
        // scan's end writes the cached settings back), go to the back-end and the schedule to the
        // service.
        storage.GoToStorageViewCommand.Execute(null);
        await DesktopAppTests.Until(() => storage.FoldersIndexingLastSuccessfulScanAt is not null && storage.MessagesIndexingLastSuccessfulScanAt is not null,
            "the first scans' times");
        storage.MessagesIndexingIsEnable = true;
        storage.MessagesIndexingInterval = TimeSpan.FromHours(12);
        await storage.SaveSettingsCommand.ExecuteAsync(null);
        // Read back through IStoragesService, so the assertions see what was stored, not the view
        // model's fields.
        var saved = await desktop.Get<IStoragesService>().GetStorage(storage.Id);
        Assert.True(saved!.MessagesIndexingIsEnable);
        Assert.Equal(TimeSpan.FromHours(12), saved.MessagesIndexingInterval);
        ((StorageViewModel)main.CurrentPage).GoToStoragesViewCommand.Execute(null);

        storages.FoldersSearchCommand.Execute(null);
        var folderSearch = (FolderSearchViewModel)main.CurrentPage;
        folderSearch.Query = "Beta";
        await DesktopAppTests.Until(() => folderSearch.Folders.Any(f => f.DisplayPath.EndsWith("Beta")), "the folder search results");
        var beta = folderSearch.Folders.First(f => f.DisplayPath.EndsWith("Beta"));
        beta.OpenLocationInfoCommand.Execute(null);
        await beta.FetchActualPermissionsCommand.ExecuteAsync(null);
        Assert.True(beta.IsAvailableToEveryone);
        folderSearch.GoToStoragesViewCommand.Execute(null);

        storages.MessagesSearchCommand.Execute(null);
        var messageSearch = (MessageSearchViewModel)main.CurrentPage;
        messageSearch.Query = "Beta";
        await DesktopAppTests.Until(() => messageSearch.Messages.Count == 1, "the message search results");
        // A body that fails to load, the service being out of reach, leaves its item no longer loading.
        using (var unreachable = GrpcChannel.ForAddress($"http://127.0.0.1:{ServiceProgram.FreePort()}"))
        {
            // A second view model whose message searcher uses the failing channel. It is given an
            // item from the working page's list, so the failure shows on that shared item.
            var failing = ActivatorUtilities.CreateInstance<MessageSearchViewModel>(desktop.Get<IServiceProvider>(),
                new SearcherFactoryClientImpl(desktop.Get<IFolderSearcher>(), new MessagesSearcherClientImpl(new(unreachable))));
            failing.SelectedMessage = messageSearch.Messages[0];
            // Selecting sets IsLoading at once. The wait below checks it returns to false instead
            // of staying set after the failure.
            Assert.True(messageSearch.Messages[0].IsLoading);
            await DesktopAppTests.Until(() => !messageSearch.Messages[0].IsLoading, "the failed body load to end");
        }
        messageSearch.GoToStoragesViewCommand.Execute(null);

        await storage.DeleteStorageCommand.ExecuteAsync(null);
        Assert.DoesNotContain(storages.Storages, s => s.Id == storage.Id);

        // Signing out clears the service's sign-in.
        var settings = Path.Combine(desktop.Service.Root, "data", "ixvoTra.Sync", "settings");
        // The access token is read before signing out, so the check afterwards can look for that
        // exact string in the service's settings file.
        var token = JsonDocument.Parse(await File.ReadAllTextAsync(settings)).RootElement
            .GetProperty("authInfo").GetProperty("accessToken").GetString()!;
        await storages.LogoutCommand.ExecuteAsync(null);
        await DesktopAppTests.Until(() => main.CurrentPage is LoginViewModel, "the sign-in page");
        Assert.DoesNotContain(token, await File.ReadAllTextAsync(settings));
        window.Hide();
        // Running the queued UI jobs after Hide lets pending work finish before another test uses
        // the dispatcher.
        Dispatcher.UIThread.RunJobs();
    }
}
