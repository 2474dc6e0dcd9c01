/*
 * Lets commands shut the app down or bring its main window forward, but only when the app runs
 * under a classic desktop lifetime; under any other lifetime both do nothing. The [RelayCommand]
 * methods become ExitCommand and ClickCommand for binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;

namespace ixvoTra.Sync.UI.ViewModels
{
    public partial class ApplicationViewModel : ViewModelBase
    {
        private readonly IServiceProvider serviceProvider;
        public ApplicationViewModel(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        [RelayCommand]
        private void Exit()
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
            {
                desktopLifetime.Shutdown();
            }
        }

        [RelayCommand]
        private void Click()
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
            {
                if (desktopLifetime.MainWindow == null)
                {
                    // The main window is built from the service provider only on first use, so
                    // later clicks reuse the same window.
                    desktopLifetime.MainWindow = serviceProvider.GetRequiredService<MainWindow>();
                }

                Window window = desktopLifetime.MainWindow;

                if (!window.IsVisible)
                {
                    window.Show();
                }

                // Showing a minimized window leaves it minimized, so its state is restored to
                // Normal before Activate brings it to the front.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Activate();
            }
        }
    }
}
