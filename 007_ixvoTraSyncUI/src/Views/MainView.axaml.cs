/*
 * Code-behind for a user control that only loads its markup layout.
 */
using Avalonia.Controls;

namespace ixvoTra.Sync.UI.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}
