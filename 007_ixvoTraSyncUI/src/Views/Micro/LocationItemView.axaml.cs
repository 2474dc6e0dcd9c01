using Avalonia.Controls;

namespace ixvoTra.Sync.UI.Views.Micro;

/// <summary>
/// One folder search result row.
/// </summary>
public partial class LocationItemView : UserControl
{
    public LocationItemView()
    {
        InitializeComponent();
    }
}
