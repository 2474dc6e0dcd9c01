using Avalonia.Controls;

namespace ixvoTra.Sync.UI.Views.Pages;

public partial class LoadingView : UserControl
{
    /// <summary>
    /// Code-behind only loads the markup; progress and retry are bound to LoadingViewModel.
    /// </summary>
    public LoadingView()
    {
        InitializeComponent();
    }
}
