/*
 * Drives the sign-in page. The generated sign-in command runs a manager OAuth authorization,
 * stores the result through the OAuth settings service, restarts the fetch hub and switches to the
 * storages page. LoginProgress is true while the command runs and is reset in a finally block
 * whatever the outcome. A null result gives a warning notification instead of navigation,
 * cancellation is shown to the user, and any other exception is only logged.
 */
using System.Reactive.Linq;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.Application.Hubs;
using ixvoTra.Sync.Application.OAuth.Providers;
using ixvoTra.Sync.Application.Settings;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.UI.Model;
using ixvoTra.Sync.UI.Services;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.ViewModels.Pages;

internal partial class LoginViewModel : PageViewModel
{
    private readonly INotificationService                  notificationService;
    private readonly IManagerOAuthProvider                 managerOAuthProvider;
    private readonly IPageSwitcherService                  pageSwitcherService;
    private readonly IFetchHub                             fetchHub;
    private readonly IOAuthSettingsService                 ioAuthSettingsService;
    private readonly ILogger<LoginViewModel>               logger;

    public LoginViewModel(INotificationService        notificationService,
                          IManagerOAuthProvider       managerOAuthProvider,
                          IPageSwitcherService        pageSwitcherService,
                          IFetchHub                   fetchHub,
                          IOAuthSettingsService       ioAuthSettingsService,
                          ILogger<LoginViewModel>     logger)
    {
        this.notificationService    = notificationService;
        this.managerOAuthProvider   = managerOAuthProvider;
        this.pageSwitcherService    = pageSwitcherService;
        this.fetchHub               = fetchHub;
        this.ioAuthSettingsService  = ioAuthSettingsService;
        this.logger                 = logger;
    }

    public override string Name => "LoginPage";

    #region Properties

    /// <summary>
    /// The sign-in command never reads these fields; authorization goes through the OAuth provider
    /// alone.
    /// </summary>
    [ObservableProperty]
    private string username = string.Empty;
    [ObservableProperty]
    private string password = string.Empty;
    [ObservableProperty]
    private bool loginProgress;

    #endregion

    /// <summary>
    /// The toolkit generates SignInToManagerCommand and a matching cancel command. Cancelling only
    /// reaches the authorization call, because the later hub calls take CancellationToken.None.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task SignInToManager(CancellationToken token)
    {
        try
        {
            LoginProgress = true;
            var       oAuthInfo = await managerOAuthProvider.AuthorizeAsync(token);
            if (oAuthInfo is not null)
            {
                // The settings are saved before the hub is stopped and started. Once authorization
                // has succeeded, a cancel request no longer interrupts this save-and-restart
                // sequence.
                await ioAuthSettingsService.SetOAuthInfo(oAuthInfo);
                await fetchHub.StopManually(CancellationToken.None);
                await fetchHub.StartManually(CancellationToken.None);
                pageSwitcherService.SwitchPage<StoragesViewModel>(new StoragesSwitchModel(true));
            }
            else
            {
                logger.Warning("Authorization result was null or invalid");
                notificationService.Show(new Notification("Authorization",
                                                                "Something went wrong during authorization",
                                                                NotificationType.Warning));
            }
        }
        catch (OperationCanceledException e)
        {
            // A cancellation, whether from the cancel command or raised by the provider, goes to
            // the notification service as the exception itself and is not logged.
            notificationService.Show(e);
        }
        catch (Exception e)
        {
            logger.Error(e);
        }
        finally
        {
            LoginProgress = false;
        }
    }
}
