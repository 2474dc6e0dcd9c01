/*
 * Avalonia user control code-behind whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ixvoTra.Sync.UI.Views.Pages;

public partial class FolderSearchView : UserControl
{
    public FolderSearchView()
    {
        InitializeComponent();
    }
}
