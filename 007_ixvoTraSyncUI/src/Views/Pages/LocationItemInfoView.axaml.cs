using Avalonia.Controls;
namespace ixvoTra.Sync.UI.Views.Pages;

public partial class LocationItemInfoView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; all content comes from data-context bindings.
    /// </summary>
    public LocationItemInfoView()
    {
        InitializeComponent();
    }
}
