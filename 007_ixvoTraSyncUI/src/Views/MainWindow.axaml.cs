/*
 * Ties a window to its view model and services: once the window has loaded, it hands the window to
 * notification and folder-picker setup and starts view-model initialization. Closing hides the
 * window instead of destroying it, stopping the storages page's background updates until the
 * window opens again.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using ixvoTra.Sync.UI.Services;
using ixvoTra.Sync.UI.ViewModels;
using ixvoTra.Sync.UI.ViewModels.Pages;

namespace ixvoTra.Sync.UI.Views;

public partial class MainWindow : Window
{
    private readonly INotificationServiceSetup notificationServiceSetup;
    private readonly IFolderPickerSetup folderPickerSetup;

    public MainViewModel ViewModel
    {
        get;
    }

    /// <summary>
    /// Markup and designer path; services and ViewModel stay null, so handlers depend on the
    /// design-mode checks.
    /// </summary>
    public MainWindow()
    {
        // for AXAML
        InitializeComponent();
    }

    public MainWindow(MainViewModel mainViewModel, INotificationServiceSetup notificationServiceSetup, IFolderPickerSetup folderPickerSetup)
    {
        this.notificationServiceSetup = notificationServiceSetup;
        this.folderPickerSetup = folderPickerSetup;

        InitializeComponent();
        DataContext = mainViewModel;
        ViewModel = mainViewModel;
    }

    private void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        if (Design.IsDesignMode) return;

        // Toasts appear top-right, at most five at once.
        var notificationManager = new WindowNotificationManager(this)
        {
            Position = NotificationPosition.TopRight,
            MaxItems = 5,
            Margin = new Avalonia.Thickness(0, 26, 0, 0)
        };

        notificationServiceSetup.Setup(notificationManager);
        folderPickerSetup.Setup(this);

        // Not awaited, so Loaded returns while initialization continues.
        ViewModel.InitializeAsync();
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (Design.IsDesignMode) return;

        Hide();
        // Cancelling keeps this instance alive so it can be shown again, raising Opened.
        e.Cancel = true;

        if (ViewModel.CurrentPage is StoragesViewModel sPage)
            sPage.CancelBackgroundUpdate();
    }

    private void Window_Opened(object? sender, System.EventArgs e)
    {
        if (Design.IsDesignMode) return;

        if (ViewModel.CurrentPage is StoragesViewModel sPage)
            sPage.EnsureBackgroundUpdate();
    }
}
