/*
 * Gives a MainViewModel fixed sample state without any services: a loading page, a version text
 * and a red status.
 */
using Avalonia.Media;
using ixvoTra.Sync.UI.ViewModels.Pages;

namespace ixvoTra.Sync.UI.ViewModels
{
    public class DesignMainViewModel : MainViewModel
    {
        public DesignMainViewModel()
        {
            CurrentPage = new LoadingViewModel(null!, null!, null!, null!);
            BottomText = "Standalone, v1.0.0.0";
            ConnectionStateColor = Brushes.Red;
        }
    }
}
