using Avalonia.Controls.ApplicationLifetimes;

namespace ixvoTra.Sync.UI.Services;

/// <summary>
/// Puts text on the clipboard through the main window's Avalonia clipboard, so it works on every
/// platform the app runs on.
/// </summary>
internal static class WindowsClipboard
{
    public static void SetText(string text)
    {
        var clipboard = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.Clipboard
            ?? throw new InvalidOperationException("No window clipboard is available");

        _ = clipboard.SetTextAsync(text);
    }
}
