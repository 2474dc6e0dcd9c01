/*
 * Avalonia user control whose code-behind only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using CommunityToolkit.Mvvm.Input;
using ixvoTra.Sync.UI.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using TheArtOfDev.HtmlRenderer.Avalonia;

namespace ixvoTra.Sync.UI.Views.Pages;

public partial class MessageSearchView : UserControl
{
    public MessageSearchView()
    {
        // Builds the controls declared in the paired XAML; without this call the view stays empty.
        this.InitializeComponent();
    }
}
