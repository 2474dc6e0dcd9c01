/*
 * Builds, in code, one row of an access-control table whose cells bind to the row item's
 * DisplayId, Email, PermissionLevels, HasPermissionLevels, IsCurrentUser, Id and Status.
 * BuildAclRow makes a three-column grid and fills it with the three Build*Cell results. Each cell
 * gets its bordered, status-colored Border from CreateAclCell. The id and email cells also get a
 * button from CreateCopyButton. Bindings without an explicit source resolve against the row item's
 * DataContext. The copy command instead comes from the DataContext of the element named Root.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using ixvoTra.Sync.UI.ViewModels.Pages;

namespace ixvoTra.Sync.UI.Views.Pages;

public partial class LocationItemInfoView : UserControl
{
    /// <summary>
    /// Converter parameter for the Status background binding: three semicolon-separated
    /// entries, two color brushes and "Unset". The converter chooses among them, so the count and
    /// order must match what it expects.
    /// </summary>
    private const string AclRowBackgroundColors = "#99223F2A;#994A2323;Unset";

    /// <summary>
    /// Each cell sets its own Grid column (0, 1, 2), so those indices must stay in step with the
    /// column definitions added here.
    /// </summary>
    private Control BuildAclRow()
    {
        var row = new Grid();
        // SharedSizeGroup makes this Auto column as wide as the widest same-named column in other
        // grids within a shared-size scope, so separate rows line up. MinWidth keeps it at least
        // 220 when every id is short.
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto,
            MinWidth = 220,
            SharedSizeGroup = "AclProfileIdColumn"
        });
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto,
            MinWidth = 260,
            SharedSizeGroup = "AclEmailColumn"
        });
        // The star column has no shared group and takes whatever width is left in each row, never
        // under 280.
        row.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 280
        });

        row.Children.Add(BuildProfileIdCell());
        row.Children.Add(BuildEmailCell());
        row.Children.Add(BuildLevelsCell());
        return row;
    }

    private Border BuildProfileIdCell()
    {
        // Cells draw only right and bottom borders, so neighbouring cells never double a line.
        // Padding is zeroed so the marker reaches the cell edge.
        var cell = CreateAclCell(0, "tableCell", new Thickness(0, 0, 1, 1));
        cell.Padding = new Thickness(0);

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };

        var marker = new Border
        {
            Width = 4,
            Background = Brush.Parse("#993B82F6")
        };
        // The marker sits in the Auto column, so when IsCurrentUser is false it collapses to zero
        // width and the content shifts left by 4 pixels.
        marker.Bind(Visual.IsVisibleProperty, new Binding("IsCurrentUser"));
        layout.Children.Add(marker);

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 8, 10, 8)
        };
        // The content sits in the star column, to the right of the marker.
        Grid.SetColumn(content, 1);

        // Ids longer than 400 pixels are cut with an ellipsis rather than widening the shared
        // column without limit.
        var value = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 400
        };
        value.Bind(TextBlock.TextProperty, new Binding("DisplayId"));
        value.Classes.Add("tableValue");
        content.Children.Add(value);
        // The button's parameter binds to Id, not DisplayId, so it copies the Id value even where
        // the shown text differs.
        content.Children.Add(CreateCopyButton("Id"));

        layout.Children.Add(content);
        cell.Child = layout;
        return cell;
    }

    private Border BuildEmailCell()
    {
        // This cell keeps the default padding from its style classes, unlike the id cell.
        var cell = CreateAclCell(1, "tableCell", new Thickness(0, 0, 1, 1));

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            VerticalAlignment = VerticalAlignment.Center
        };

        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 360
        };
        value.Bind(TextBlock.TextProperty, new Binding("Email"));
        value.Classes.Add("tableValue");
        content.Children.Add(value);
        content.Children.Add(CreateCopyButton("Email"));

        cell.Child = content;
        return cell;
    }

    private Border BuildLevelsCell()
    {
        // The last cell drops its right border because no cell follows it; its class is
        // tableCellLast rather than tableCell.
        var cell = CreateAclCell(2, "tableCellLast", new Thickness(0, 0, 0, 1));

        var content = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        // MaxWidth 320 with left alignment keeps the badge panel from stretching across the whole
        // star column.
        var levels = new ItemsControl
        {
            MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = AclLevelsPanelTemplate,
            ItemTemplate = AclLevelBadgeTemplate
        };
        levels.Classes.Add("aclLevelsList");
        // PermissionLevels supplies one badge per item, laid out by the shared panel template.
        levels.Bind(ItemsControl.ItemsSourceProperty, new Binding("PermissionLevels"));
        levels.Bind(Visual.IsVisibleProperty, new Binding("HasPermissionLevels"));
        content.Children.Add(levels);

        var noLevels = new TextBlock
        {
            Text = "-",
            VerticalAlignment = VerticalAlignment.Center
        };
        noLevels.Classes.Add("tableValue");
        // The "!" prefix negates HasPermissionLevels, so exactly one of the list and the dash is
        // visible for a given row.
        noLevels.Bind(Visual.IsVisibleProperty, new Binding("!HasPermissionLevels"));
        content.Children.Add(noLevels);

        cell.Child = content;
        return cell;
    }

    /// <summary>
    /// Every cell binds its own background to Status, so the three cells of a row are always
    /// colored by the same status.
    /// </summary>
    private Border CreateAclCell(int column, string cellClass, Thickness borderThickness)
    {
        // Only the thickness is set here; the border brush comes from the style classes added
        // below.
        var cell = new Border
        {
            BorderThickness = borderThickness
        };
        Grid.SetColumn(cell, column);
        cell.Classes.Add(cellClass);
        cell.Classes.Add("aclRow");
        // The converter receives Status and the three-entry parameter string, and its result
        // becomes the cell background.
        cell.Bind(Border.BackgroundProperty, new Binding("Status")
        {
            Converter = (IValueConverter?)this.FindResource("AclIdentityChangeStatusToColorConverter"),
            ConverterParameter = AclRowBackgroundColors
        });
        return cell;
    }

    private Button CreateCopyButton(string valuePath)
    {
        // The icon geometry is looked up by resource key from this control.
        var icon = new PathIcon
        {
            Data = (Geometry?)this.FindResource("copy_regular")
        };
        icon.Classes.Add("copyIcon");

        var button = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = icon
        };
        Grid.SetColumn(button, 1);
        button.Classes.Add("baseButton");
        // The "#Root" path goes through the named element's DataContext, so the command comes from
        // the page-level view model, not the row item.
        button.Bind(Button.CommandProperty, new Binding("#Root.DataContext.CopyToClipboardCommand")
        {
            // A binding built in code has no name scope of its own; this view's holds Root.
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        // valuePath is relative to the row item, so "Id" or "Email" selects which property is
        // passed to the command.
        button.Bind(Button.CommandParameterProperty, new Binding(valuePath));
        return button;
    }
}
