using System.Diagnostics;

namespace ixvoTra.Sync.Application;

public static class BrowserHelper
{
    /// <summary>
    /// Opens a url in the Default Browser installed.
    /// </summary>
    /// <param name="uri">URL</param>
    public static void OpenBrowser(string uri)
    {
        // Null, empty or whitespace input is ignored instead of starting a process.
        if (string.IsNullOrWhiteSpace(uri))
        {
            return;
        }

        // UseShellExecute hands the URL to the OS so its default handler opens it.
        ProcessStartInfo startInfo = new(uri)
        {
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }
}
