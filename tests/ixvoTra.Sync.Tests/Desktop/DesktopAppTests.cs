/*
 * Drives the desktop App and MainWindow from the shared DesktopHost fixture under Avalonia's
 * headless runner. Each window test shows the window, acts, then hides it, so the next test finds
 * it hidden. Until is the shared wait, used by ClientModeTests too: it pumps the UI dispatcher,
 * checks a condition, then sleeps, and fails after about a minute. WithConfiguration wraps the
 * fixture's services, so App gets a configuration holding only the window option while every other
 * service comes from the fixture.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Application.SyncIdentities;
using ixvoTra.Sync.Tests.UI;
using ixvoTra.Sync.UI;
using ixvoTra.Sync.UI.ViewModels;
using ixvoTra.Sync.UI.ViewModels.Pages;
using ixvoTra.Sync.UI.Views;
using Microsoft.Extensions.Configuration;
using Quartz;
using Quartz.Impl.Matchers;
using Xunit;

namespace ixvoTra.Sync.Tests.Desktop;

/// <summary>
/// What the desktop program's App and main window do at start and from the tray, and the storage
/// settings, with the in-process services against the back-end stand-in.
/// </summary>
public class DesktopAppTests(DesktopHost host) : IClassFixture<DesktopHost>
{
    [AvaloniaFact]
    public async Task TheMainWindowShowsModeVersionAndInstanceId()
    {
        var window = host.Get<MainWindow>();
        window.Show();
        var id = await host.Get<ISyncIdentityService>().GetShortInstanceIdAsString();

        await Until(() => window.ViewModel.BottomText?.EndsWith($", {id}") == true, "the bottom bar");
        Assert.StartsWith("Standalone, v", window.ViewModel.BottomText);
        window.Hide();
    }

    /// <summary>
    /// App as the program's desktop lifetime starts it. The tray's click and Exit act on the running
    /// application's lifetime, which a headless run has none of: their bindings are checked.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("hidden")]
    [InlineData("normal")]
    public void AppStartsWithTheWindowOrInTheTrayOnly(string windowMode)
    {
        // Each theory case sets its own window option through the wrapper, leaving the fixture's
        // configuration untouched.
        var app = new App { Services = new WithConfiguration(host.Services, windowMode) };
        app.Initialize();
        using var lifetime = new ClassicDesktopStyleApplicationLifetime();
        app.ApplicationLifetime = lifetime;
        app.OnFrameworkInitializationCompleted();

        // "hidden" must leave MainWindow unset, so the program starts in the tray only; "normal"
        // must set it.
        Assert.Equal(windowMode == "hidden", lifetime.MainWindow is null);
        var tray = Assert.Single(TrayIcon.GetIcons(app)!);
        var model = Assert.IsType<ApplicationViewModel>(app.DataContext);
        // Assert.Same requires the very instances, so the tray is bound to the view model's own
        // commands, not to copies.
        Assert.Same(model.ClickCommand, tray.Command);
        var exit = Assert.Single(tray.Menu!.Items.OfType<NativeMenuItem>(), i => i.Header == "Exit");
        Assert.Same(model.ExitCommand, exit.Command);
    }

    [AvaloniaFact]
    public void ClosingTheWindowOnlyHidesIt()
    {
        var window = host.Get<MainWindow>();
        window.Show();
        // RunJobs lets the close request be handled before IsVisible is read. Showing again
        // afterwards proves the window was only hidden, not disposed.
        window.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsVisible);
        window.Show();
        Assert.True(window.IsVisible);
        window.Hide();
    }

    /// <summary>
    /// Stands in for the browser BrowserHelper opens (xdg-open): follows the sign-in server's
    /// redirect to the program's loopback listener, in plain bash.
    /// </summary>
    private const string Browser = """
        #!/bin/bash
        get() {
          local rest=${1#http://}; local authority=${rest%%/*}
          exec 3<>/dev/tcp/${authority%:*}/${authority#*:}
          printf 'GET /%s HTTP/1.1\r\nHost: %s\r\nConnection: close\r\n\r\n' "${rest#*/}" "$authority" >&3
          cat <&3
        }
        get "$(get "$1" | tr -d '\r' | sed -n 's/^[Ll]ocation: //p')" > /dev/null
        """;

    [AvaloniaFact]
    public async Task SignInGoesThroughTheBrowserToTheStoragesPage()
    {
        var bin = Directory.CreateDirectory(Path.Combine(host.Root, "browser")).FullName;
        var script = Path.Combine(bin, "xdg-open");
        // Line ends become LF because bash would read a CR as part of each command, and the added
        // newline ends the last line.
        await File.WriteAllTextAsync(script, Browser.Replace("\r\n", "\n") + "\n");
        // Owner read, write and execute are enough for the child process to run the script.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending makes this xdg-open win over any on the system, and the finally block
        // restores PATH whatever happens.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var main = host.Get<MainWindow>().ViewModel;
            await host.Get<LoginViewModel>().SignInToManagerCommand.ExecuteAsync(null);
            // Reaching the storages page with the owner's e-mail shows the redirect reached the
            // program's listener and the sign-in finished.
            await Until(() => main.CurrentPage is StoragesViewModel { Email: "owner@example.test" }, "the storages page");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task StorageSettingsAreValidatedSavedAndScheduled()
    {
        var mail = Directory.CreateDirectory(Path.Combine(host.Root, "settings-mail")).FullName;
        await host.SignIn("owner@example.test");
        var storages = host.Get<StoragesViewModel>();
        storages.InputedFolderPath = mail;
        await storages.AddStorageCommand.ExecuteAsync(null);
        var storage = storages.Storages.Single(s => s.RootFolderPath == mail);
        // Edited on the storage page, as the user does, once the first scans have recorded their
        // times (a scan's end writes the cached settings back).
        storage.GoToStorageViewCommand.Execute(null);
        await Until(() => storage.FoldersIndexingLastSuccessfulScanAt is not null && storage.MessagesIndexingLastSuccessfulScanAt is not null,
            "the first scans' times");
        var scheduler = await host.Get<ISchedulerFactory>().GetScheduler();
        // Jobs are grouped per storage, so this group lists only this storage's jobs. Names are
        // ordered so the comparison does not depend on the scheduler's order.
        var jobs = async () => (await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals($"storage:{storage.Id}"))).Select(k => k.Name).Order();
        // Settings are read back from the back-end, not the view model, to see what the save
        // actually sent.
        var saved = async () => (await host.Get<IFetchClient>().GetStorages(new GetListInput(), CancellationToken.None)).Single(s => s.Id == storage.Id);

        // A zero interval is refused and nothing is sent.
        storage.FoldersIndexingIsEnable = true;
        storage.FoldersIndexingInterval = TimeSpan.Zero;
        await storage.SaveSettingsCommand.ExecuteAsync(null);
        // Still false, because the save with a zero interval sent nothing, so the back-end kept
        // the old setting and no job was scheduled.
        Assert.False((await saved()).FoldersIndexingIsEnable);
        Assert.Empty(await jobs());

        storage.FoldersIndexingInterval = TimeSpan.FromHours(6);
        storage.FolderDepthToConsider = 2;
        await storage.SaveSettingsCommand.ExecuteAsync(null);
        var dto = await saved();
        Assert.True(dto.FoldersIndexingIsEnable);
        Assert.Equal(TimeSpan.FromHours(6), dto.FoldersIndexingInterval);
        Assert.Equal(2, dto.FolderDepthToConsider);
        Assert.Equal(["AutoIndexing:FolderIndexJob"], await jobs());

        storage.FoldersIndexingIsEnable = false;
        storage.MessagesIndexingIsEnable = true;
        storage.MessagesIndexingInterval = TimeSpan.FromDays(1);
        await storage.SaveSettingsCommand.ExecuteAsync(null);
        // Turning folders off and messages on replaces the folder job with the message job rather
        // than adding to it.
        Assert.Equal(["AutoIndexing:MessageIndexJob"], await jobs());
    }

    internal static async Task Until(Func<bool> condition, string what)
    {
        // 600 polls with 100 ms pauses allow roughly a minute. The condition is checked after
        // RunJobs, so UI-thread work posted since the last poll has run.
        for (var i = 0; i < 600; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition())
            {
                return;
            }

            await Task.Delay(100);
        }

        Assert.Fail($"Timed out waiting for {what}.");
    }

    /// <summary>
    /// The program's services, with the window option given on its command line.
    /// </summary>
    private sealed class WithConfiguration(IServiceProvider services, string window) : IServiceProvider
    {
        private readonly IConfiguration configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["window"] = window }).Build();

        /// <summary>
        /// Only IConfiguration is answered here; every other request, even for types the fixture
        /// lacks, goes to the wrapped provider.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IConfiguration) ? configuration : services.GetService(serviceType);
    }
}
