using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace ixvoTra.Sync.Tests.Desktop;

/// <summary>
/// The desktop program's own start (001's build output) as a child process with no display: it
/// gets through its host start to Avalonia, which finds no display and ends the run.
/// </summary>
public class DesktopProgramTests
{
    private const string MutexName = "ixvoTra.Sync_E308BCAF-F708-4FCC-BE13-86880E5CCE59";

    [Fact]
    public void ASecondStartExitsBeforeTouchingFoldersOrLog()
    {
        // Held on this thread throughout, as the first program's start holds it.
        using var first = new Mutex(true, MutexName, out var created);
        Assert.True(created, "Another desktop program is running.");
        var data = Start();
        first.ReleaseMutex();

        Assert.False(Directory.Exists(Path.Combine(data, "ixvoTra.Sync")));
        Directory.Delete(data, true);
    }

    [Theory]
    [InlineData("Standalone")]
    [InlineData("Client", "--mode", "client")]
    public void TheStartCreatesTheFoldersAndLogsTheModeAndVersion(string mode, params string[] args)
    {
        var data = Start(args);

        var app = Path.Combine(data, "ixvoTra.Sync");
        Assert.True(Directory.Exists(Path.Combine(app, "Indices")));
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(app, "Logs"))));
        Assert.Contains($"UI App is running, {mode}, v", log);
        Assert.Contains("UI App is shutdown", log);
        Directory.Delete(data, true);
    }

    /// <summary>
    /// Runs the program to its end in a data folder of its own; every server it is pointed at
    /// refuses connections.
    /// </summary>
    private static string Start(params string[] args)
    {
        var data = Directory.CreateTempSubdirectory("ixvotra-desktop-").FullName;
        var configuration = typeof(DesktopProgramTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "ixvoTra.Sync.sln")))
            repo = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(repo))!;
        var output = Path.Combine(repo, "001_Desktop", "bin", configuration, "net10.0");

        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = output, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["XDG_DATA_HOME"] = data;
        start.Environment.Remove("DISPLAY");
        start.Environment.Remove("WAYLAND_DISPLAY");
        foreach (var argument in new[] { Path.Combine(output, "ixvoTra.Sync.UI.Desktop.dll"), "--Server:BaseUrl=http://127.0.0.1:1/",
                     "--Server:FileHubUrl=http://127.0.0.1:1/hubs/fetch", "--Grpc:BaseUrl=http://127.0.0.1:1" }.Concat(args))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            process.Kill(true);
            Assert.Fail("The desktop program did not end.");
        }

        return data;
    }
}
