/*
 * Code-behind for the login view; its constructor only loads the markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ixvoTra.Sync.UI.Views.Pages;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
