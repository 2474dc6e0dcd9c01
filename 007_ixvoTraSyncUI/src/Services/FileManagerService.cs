/*
 * Opens a location with the platform's own handler: Explorer on Windows and the shell elsewhere.
 * In both cases it waits until the started process exits.
 */
using System.Diagnostics;
using ixvoTra.Sync.Application.Services;

namespace ixvoTra.Sync.UI.Services;

internal class FileManagerService : IFileManagerService
{
    public async Task Open(string location)
    {
        if (OperatingSystem.IsWindows())
        {
            using Process fileOpener = new();
            fileOpener.StartInfo.FileName = "explorer";
            // ArgumentList passes the location as a single argument, so spaces in it need no
            // quoting. A null location becomes an empty argument.
            fileOpener.StartInfo.ArgumentList.Add(location ?? string.Empty);
            fileOpener.Start();
            await fileOpener.WaitForExitAsync();
        }
        else
        {
            using Process fileOpener = new();
            // Outside Windows the location itself is opened through the shell.
            fileOpener.StartInfo.FileName = location;
            fileOpener.StartInfo.UseShellExecute = true;
            fileOpener.Start();
            await fileOpener.WaitForExitAsync();
        }
    }
}
