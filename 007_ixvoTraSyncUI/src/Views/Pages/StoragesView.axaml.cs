/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup-defined
 * content.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ixvoTra.Sync.UI.ViewModels;
using ixvoTra.Sync.UI.Views.Pages;

namespace ixvoTra.Sync.UI.Views.Pages;

public partial class StoragesView : UserControl
{
    public StoragesView()
    {
        // Builds the controls declared in the matching AXAML file; without it the view stays
        // empty.
        InitializeComponent();
    }
}
