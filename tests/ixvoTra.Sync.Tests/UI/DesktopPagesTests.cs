/*
 * Drives the program's main window headlessly through a whole session. The session covers sign-in
 * and adding a storage over a temp mail folder holding one .eml file. It then visits the storage,
 * folder-search, location-info and message-search pages, publishes the storage, checks a second
 * user's view and deletes the storage. Most steps act on view models directly, then poll with
 * Until, which forces layout, until both the view-model state and the visible view match. A
 * BindingErrors sink on Avalonia's static Logger collects binding warnings, and both tests assert
 * it stays empty. The second test renders the access-list page on its own in a fresh Window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.Application.HttpClients;
using ixvoTra.Sync.Application.HttpClients.Models;
using ixvoTra.Sync.Domain.Indexing;
using ixvoTra.Sync.Tests.Desktop;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.ViewModels.Micro;
using ixvoTra.Sync.UI.ViewModels.Pages;
using ixvoTra.Sync.UI.Views;
using ixvoTra.Sync.UI.Views.Micro;
using ixvoTra.Sync.UI.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using TheArtOfDev.HtmlRenderer.Avalonia;
using Xunit;

namespace ixvoTra.Sync.Tests.UI;

/// <summary>
/// The desktop pages with their view models from the program's registrations, driven through the
/// in-process services against the back-end stand-in. Every binding must resolve.
/// </summary>
public class DesktopPagesTests(DesktopHost host) : IClassFixture<DesktopHost>
{
    /// <summary>
    /// This is a single HTML message. Its subject contains "Alpha", so a message search for "Alpha"
    /// should return exactly one result. The body text "Quarterly numbers" is what the HtmlPanel
    /// check looks for.
    /// </summary>
    private const string Eml = """
        From: Ann Sender <ann@example.test>
        To: Bob Reader <bob@example.test>
        Subject: Alpha report
        Date: Mon, 01 Dec 2025 10:00:00 +0000
        Message-ID: <alpha-1@example.test>
        MIME-Version: 1.0
        Content-Type: text/html; charset=utf-8

        <html><body><p>Quarterly numbers</p></body></html>
        """;

    [AvaloniaFact]
    public async Task EachPageOpensAndRunsItsJobsAgainstTheBackEnd()
    {
        var bindingErrors = new BindingErrors();
        // Logger.Sink is static, so each test installs its own sink before creating any views.
        Logger.Sink = bindingErrors;
        var mailRoot = Path.Combine(host.Root, "mail");
        Directory.CreateDirectory(Path.Combine(mailRoot, "Projects", "Alpha"));
        // The .eml file sits in Projects, not in Projects/Alpha. The index should therefore see
        // folders plus exactly one message, which is what the counts check below expects.
        await File.WriteAllTextAsync(Path.Combine(mailRoot, "Projects", "Alpha report.eml"), Eml);

        var window = host.Get<MainWindow>();
        var main = window.ViewModel;
        window.Show();

        // Without a saved token the loading page goes to sign-in.
        await Until(window, () => Shows<LoginView>(window), "the sign-in page");

        await host.SignIn("owner@example.test");
        // The property pattern waits until the current page is the storages page for this user and
        // its view is actually visible.
        await Until(window, () => main.CurrentPage is StoragesViewModel { Email: "owner@example.test" } && Shows<StoragesView>(window),
            "the storages page");
        var storages = (StoragesViewModel)main.CurrentPage;
        await Until(window, () => main.ConnectionStateColor == Brushes.Green, "the back-end connection");
        // The stand-in grants no licence feature, so both searches stay closed to the user.
        Assert.False(ButtonOf(window, storages.FoldersSearchCommand).IsEffectivelyEnabled);
        Assert.False(ButtonOf(window, storages.MessagesSearchCommand).IsEffectivelyEnabled);

        storages.InputedFolderPath = mailRoot;
        await storages.AddStorageCommand.ExecuteAsync(null);
        var storage = Assert.Single(storages.Storages);
        Assert.Equal(mailRoot, storage.RootFolderPath);
        // Indexing runs after AddStorage returns, so the counts are polled rather than asserted at
        // once.
        await Until(window, () => storage.IndexedFoldersCount > 0 && storage.IndexedMessagesCount == 1 && Shows<StorageItemView>(window),
            "the new storage's index counts");

        storage.GoToStorageViewCommand.Execute(null);
        await Until(window, () => Shows<StorageView>(window), "the storage page");
        ((StorageViewModel)main.CurrentPage).GoToStoragesViewCommand.Execute(null);

        // The command is run directly rather than through its disabled button. The cast on the
        // next line relies on CurrentPage having switched synchronously.
        storages.FoldersSearchCommand.Execute(null);
        var folderSearch = (FolderSearchViewModel)main.CurrentPage;
        folderSearch.Query = "Alpha";
        // EndsWith("Alpha") matches the Projects/Alpha folder, not Projects itself.
        await Until(window, () => folderSearch.Folders.Any(f => f.DisplayPath.EndsWith("Alpha")) && Shows<LocationItemView>(window),
            "the folder search results");
        var alpha = folderSearch.Folders.First(f => f.DisplayPath.EndsWith("Alpha"));

        alpha.OpenLocationInfoCommand.Execute(null);
        await Until(window, () => Shows<LocationItemInfoView>(window), "the location info page");
        await alpha.FetchActualPermissionsCommand.ExecuteAsync(null);
        // Off Windows a file-system folder is open to everyone.
        Assert.True(alpha.IsAvailableToEveryone);
        ((LocationItemInfoViewModel)main.CurrentPage).GoToFolderSearchCommand.Execute(null);
        folderSearch.GoToStoragesViewCommand.Execute(null);

        storages.MessagesSearchCommand.Execute(null);
        var messageSearch = (MessageSearchViewModel)main.CurrentPage;
        messageSearch.Query = "Alpha";
        // Only the one message in the mail folder should match the query.
        await Until(window, () => messageSearch.Messages.Count == 1, "the message search results");
        messageSearch.SelectedMessage = messageSearch.Messages[0];
        // Selecting a message should render its HTML body into an HtmlPanel.
        await Until(window, () => Shows<HtmlPanel>(window, p => p.Text?.Contains("Quarterly numbers") == true), "the message body");
        messageSearch.GoToStoragesViewCommand.Execute(null);

        // Published by its owner, the storage is seen by another user, who may not change it.
        await storage.SwitchPublishStorageCommand.ExecuteAsync(null);
        Assert.True(storage.IsPublished);
        await storages.LogoutCommand.ExecuteAsync(null);
        await Until(window, () => Shows<LoginView>(window), "the sign-in page after signing out");
        await host.SignIn("reader@example.test");
        // The reader should now see the owner's published storage, marked as not their own.
        await Until(window, () => storages.Email == "reader@example.test" && storages.Storages.Count == 1 && !storages.Storages[0].IsOwnStorage,
            "the reader's storages");
        // For a storage the user does not own, both the delete and publish commands should be
        // refused.
        Assert.False(storages.Storages[0].DeleteStorageCommand.CanExecute(null));
        Assert.False(storages.Storages[0].SwitchPublishStorageCommand.CanExecute(null));

        await storages.LogoutCommand.ExecuteAsync(null);
        await host.SignIn("owner@example.test");
        await Until(window, () => storages.Email == "owner@example.test" && storages.Storages.Count == 1 && storages.Storages[0].IsOwnStorage,
            "the owner's storages");
        await storages.Storages[0].DeleteStorageCommand.ExecuteAsync(null);
        Assert.Empty(storages.Storages);
        // Deletion must also reach the server: a default query for storages should come back
        // empty.
        Assert.Empty(await host.Get<IFetchClient>().GetStorages(new GetListInput(), CancellationToken.None));

        Assert.Empty(bindingErrors.Messages);
    }

    [AvaloniaFact]
    public void TheAccessListShowsARowPerIdentity()
    {
        var bindingErrors = new BindingErrors();
        Logger.Sink = bindingErrors;
        // The identity list holds one entry, so the access list should show exactly one row for
        // it.
        var folder = new FolderSearchResponseItem(Guid.NewGuid(), "/srv/mail/Alpha", "item-1", "", DateTime.UtcNow,
            ["S-1-5-21-1001"], false);
        // CreateInstance takes the folder explicitly and resolves the remaining constructor
        // arguments from the host's services.
        var location = ActivatorUtilities.CreateInstance<LocationItemViewModel>(host.Services, folder);
        var info = host.Get<LocationItemInfoViewModel>();
        // OnPageSwitch is called directly, without going through the page switcher.
        info.OnPageSwitch(new LocationItemInfoSwitchModel(location));

        var window = new Window { Content = info };
        window.Show();
        // Running the pending UI jobs lets the content template, bindings and layout settle before
        // the visual tree is searched.
        Dispatcher.UIThread.RunJobs();

        var view = Assert.Single(window.GetVisualDescendants().OfType<LocationItemInfoView>());
        var id = Assert.Single(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "S-1-5-21-1001");
        // The row's copy button reaches the page's command through the view named Root.
        var copy = Assert.Single(id.GetVisualAncestors().OfType<Grid>().First().GetVisualDescendants().OfType<Button>());
        Assert.Same(info.CopyToClipboardCommand, copy.Command);
        Assert.Equal("S-1-5-21-1001", copy.CommandParameter);
        Assert.Empty(bindingErrors.Messages);
        window.Close();
    }

    /// <summary>
    /// A control counts only if it is effectively visible, meaning it and all its ancestors are
    /// visible, and it passes the optional condition.
    /// </summary>
    private static bool Shows<T>(Window window, Func<T, bool>? condition = null) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Any(c => c.IsEffectivelyVisible && (condition is null || condition(c)));

    /// <summary>
    /// Single also asserts that exactly one button in the window is bound to the command. It throws
    /// if there are none or several.
    /// </summary>
    private static Button ButtonOf(Window window, IRelayCommand command) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == command);

    /// <summary>
    /// Runs the UI thread's jobs and layout until the condition holds (at most a minute).
    /// </summary>
    private static Task Until(Window window, Func<bool> condition, string what) =>
        DesktopAppTests.Until(() =>
        {
            // Forcing layout here brings newly templated views into the visual tree before the
            // condition is checked.
            window.UpdateLayout();
            return condition();
        }, what);

    /// <summary>
    /// Collects binding warnings and errors so a test can assert that every binding resolved.
    /// </summary>
    private sealed class BindingErrors : ILogSink
    {
        public readonly List<string> Messages = [];

        /// <summary>
        /// Only Warning level and above in the Binding area is recorded. Other areas and levels are
        /// reported as disabled.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // The list is locked because log calls may arrive from threads other than the one that
            // reads it.
            lock (Messages)
            {
                Messages.Add($"{source}: {messageTemplate} [{string.Join(", ", propertyValues)}]");
            }
        }
    }
}
