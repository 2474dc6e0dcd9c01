/*
 * Contract to show either a prepared notification or an exception.
 */
using System;
using Avalonia.Controls.Notifications;

namespace ixvoTra.Sync.UI.Services;

public interface INotificationService
{
    void Show(INotification notification);
    void Show(Exception ex);
}
