using Avalonia.Controls.Notifications;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Interface for setting up the notification service with the WindowNotificationManager.
/// </summary>
public interface INotificationServiceSetup
{
    /// <summary>
    /// Sets up the notification service with the specified WindowNotificationManager.
    /// </summary>
    /// <param name="notificationManager">The notification manager to use.</param>
    void Setup(WindowNotificationManager notificationManager);
}
