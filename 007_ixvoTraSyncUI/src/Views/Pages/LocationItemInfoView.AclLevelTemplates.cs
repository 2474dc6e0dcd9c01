/*
 * Supplies two static templates shared by every instance: a horizontal, vertically centred wrap
 * panel for laying out items, and an item template that places each bound item in a border
 * carrying the "aclLevelBadge" style class.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace ixvoTra.Sync.UI.Views.Pages;

public partial class LocationItemInfoView : UserControl
{
    private static readonly FuncTemplate<Panel?> AclLevelsPanelTemplate = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center
    });

    private static readonly FuncDataTemplate<object> AclLevelBadgeTemplate = new((_, _) =>
    {
        var badge = new Border { VerticalAlignment = VerticalAlignment.Center };
        badge.Classes.Add("aclLevelBadge");

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // A binding with no path targets the item's data context itself, so the badge shows the
        // item as text.
        label.Bind(TextBlock.TextProperty, new Binding());

        badge.Child = label;
        return badge;
    });
}
