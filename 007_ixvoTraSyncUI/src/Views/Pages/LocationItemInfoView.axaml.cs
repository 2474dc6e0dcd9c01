using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ixvoTra.Sync.UI.Model.Acl;
namespace ixvoTra.Sync.UI.Views.Pages;

public partial class LocationItemInfoView : UserControl
{
    /// <summary>
    /// The converters go into Resources before the XAML loads, because the ACL rows look them up
    /// when they are built. Each access-list row is built in code by BuildAclRow.
    /// </summary>
    public LocationItemInfoView()
    {
        AddConverterResources();
        InitializeComponent();
        AclItemsList.ItemTemplate = new FuncDataTemplate<AclIdentityModel>((_, _) => BuildAclRow());
    }
}
