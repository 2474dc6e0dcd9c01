/*
 * Starts the desktop sync UI as a single instance. A named system mutex lets only the first
 * process continue, then logging is set up, a generic host is built with client-side or
 * server-side services depending on configuration, and Avalonia runs on top of that host. The
 * host's service provider is handed to the App instance after setup, so UI code resolves the same
 * services.
 */
using System;
using System.Threading;
using Avalonia;
using ixvoTra.Sync.Application;
using ixvoTra.Sync.Application.Extensions;
using ixvoTra.Sync.Application.Logger;
using ixvoTra.Sync.Shared.Extensions;
using ixvoTra.Sync.UI.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ixvoTra.Sync.UI.Desktop;

internal class Program
{
    /// <summary>
    /// Held in a static field so the mutex stays referenced for the whole run.
    /// </summary>
    private static Mutex _mutex = null;
    
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        _mutex = new Mutex(true, "ixvoTra.Sync_E308BCAF-F708-4FCC-BE13-86880E5CCE59", out bool createdNew);
        
        // createdNew is false when another process already owns the named mutex, so this process
        // exits before any host or UI starts.
        if (!createdNew)
        {
            return;
        }
        
        ApplicationConstants.EnsureDirectories();
        
        LoggerStartup.Init(false, ApplicationConstants.LogDesktopFilePath, Serilog.RollingInterval.Day);

        var builder = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args);
        builder.ConfigureServices((c, s) =>
        {
            s.AddCommonServices(c.Configuration);

            s.AddUIServices();
            
            // Only the non-client branch registers directory ACL support alongside the server-side
            // services.
            if (c.Configuration.IsClientMode())
            {
                s.AddClientSideServices(c.Configuration);
            }
            else
            {
                s.AddPlatformDirectoryAcl();

                s.AddServerSideServices(c.Configuration);    
            }
        });
        
        using IHost app = builder.Build();

        try
        {
            app.Start();

            // SetVersion runs before GetCommonInfo builds the logged text.
            LogVersionInfo(app.Services);

            var avaloniaApp = BuildAvaloniaApp();
            // The callback copies the host's provider into App.Services; Configure<App> makes
            // Instance an App, so the cast does not yield null.
            avaloniaApp.AfterSetup(appBuilder =>
            {
                (appBuilder.Instance as App)!.Services = app.Services;
            });
            // Blocks until the desktop lifetime ends; only then is the host stopped.
            avaloniaApp.StartWithClassicDesktopLifetime(args);
                
            app.StopAsync().Wait();
        }
        catch (Exception ex)
        {
            // Logged, not rethrown, so the finally block still writes the shutdown line and
            // flushes Serilog.
            app.Services.GetRequiredService<ILogger<App>>().Error(ex, "Exception in Program raised!");
        }
        finally
        {
            app.Services.GetRequiredService<ILogger<App>>().Info($"UI App is shutdown{Environment.NewLine}");
            
            Serilog.Log.CloseAndFlush();
        }
    }

    private static void LogVersionInfo(IServiceProvider services)
    {
        var versionService = services.GetRequiredService<Application.Versioning.IVersionService>();
        versionService.SetVersion();
        var text = versionService.GetCommonInfo();
                
        var logger = services.GetRequiredService<ILogger<App>>();
        logger.Info($"UI App is running, {text}");
    }
    
    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
