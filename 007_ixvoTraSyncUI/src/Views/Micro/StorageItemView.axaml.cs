using Avalonia.Controls;

namespace ixvoTra.Sync.UI.Views.Micro;

/// <summary>
/// User control for displaying an individual storage item in the list.
/// </summary>
public partial class StorageItemView : UserControl
{
    public StorageItemView()
    {
        // Builds the control tree from the paired XAML, so it must run before any child is
        // touched.
        this.InitializeComponent();
    }
}
