using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using ixvoTra.Sync.Shared.Extensions;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Shows notifications in the main window's notification manager, on the UI thread. Until a window
/// has set one up (hidden or tray-only start), notifications are only logged.
/// </summary>
internal class NotificationService : INotificationService, INotificationServiceSetup
{
    private readonly ILogger<NotificationService> logger;
    private WindowNotificationManager? notificationManager;

    public NotificationService(ILogger<NotificationService> logger)
    {
        this.logger = logger;
    }

    public void Setup(WindowNotificationManager notificationManager)
    {
        this.notificationManager = notificationManager;
    }

    public void Show(INotification notification)
    {
        WindowNotificationManager? manager = notificationManager;

        if (manager is null)
        {
            logger.Info($"{notification.Type} notification \"{notification.Title}\": {notification.Message}");
            return;
        }

        Dispatcher.UIThread.Post(() => manager.Show(notification));
    }

    public void Show(Exception ex)
    {
        Show(new Notification("Error", ex.Message, NotificationType.Error));
    }
}
