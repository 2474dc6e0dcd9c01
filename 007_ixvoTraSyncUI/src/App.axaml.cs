/*
 * Starts the Avalonia app from a service provider that must be assigned before framework
 * initialization completes; if it is null, no data context, window or view is set. The application
 * view model becomes the app-wide data context. Desktop runs open the main window unless
 * configuration asks for a minimized start, and single-view runs get the main view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using ixvoTra.Sync.UI.ViewModels;
using ixvoTra.Sync.UI.Extensions;
using ixvoTra.Sync.UI.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ixvoTra.Sync.UI;

public class App : Avalonia.Application
{
    public IServiceProvider? Services { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (Services is not null)
        {
            DataContext = Services.GetService<ApplicationViewModel>();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // Closing windows no longer ends the process, so the app can run with no main
                // window; only an explicit shutdown call stops it.
                lifetime.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // When this is true, MainWindow stays unset and no window opens at startup.
                if (!Services.GetRequiredService<IConfiguration>().IsMinimizedWindow())
                {
                    lifetime.MainWindow = Services.GetRequiredService<MainWindow>();
                }
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewLifetime)
            {
                singleViewLifetime.MainView = Services.GetService<MainView>()!;
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
