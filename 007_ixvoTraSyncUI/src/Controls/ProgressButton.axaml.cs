/*
 * Declares a user control whose state is six Avalonia styled properties: a progress flag, an icon
 * geometry, upper and bottom text, and a command with its parameter. Each CLR property only
 * forwards to GetValue or SetValue, so values from styles, bindings and code share one store.
 */
using Avalonia.Controls;

namespace ixvoTra.Sync.UI.Controls;

public partial class ProgressButton : UserControl
{
    public bool InProgress
    {
        get => GetValue(InProgressProperty);
        set => SetValue(InProgressProperty, value);
    }

    public Avalonia.Media.Geometry Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string BottomText
    {
        get => GetValue(BottomTextProperty);
        set => SetValue(BottomTextProperty, value);
    }

    public string UpperText
    {
        get => GetValue(UpperTextProperty);
        set => SetValue(UpperTextProperty, value);
    }

    public System.Windows.Input.ICommand Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>
    /// InitializeComponent is generated from the paired markup and must run before the control's
    /// visual content exists.
    /// </summary>
    public ProgressButton()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Defaults to false, so a new button is not in progress until the flag is set.
    /// </summary>
    public static readonly Avalonia.StyledProperty<bool> InProgressProperty =
        Avalonia.AvaloniaProperty.Register<ProgressButton, bool>(nameof(InProgress), false);

    /// <summary>
    /// No default is given, so Icon stays null until assigned; Command and CommandParameter behave
    /// the same.
    /// </summary>
    public static readonly Avalonia.StyledProperty<Avalonia.Media.Geometry> IconProperty =
        Avalonia.AvaloniaProperty.Register<ProgressButton, Avalonia.Media.Geometry>(nameof(Icon));

    /// <summary>
    /// Both text properties default to an empty string rather than null.
    /// </summary>
    public static readonly Avalonia.StyledProperty<string> BottomTextProperty =
        Avalonia.AvaloniaProperty.Register<ProgressButton, string>(nameof(BottomText), string.Empty);

    public static readonly Avalonia.StyledProperty<string> UpperTextProperty =
        Avalonia.AvaloniaProperty.Register<ProgressButton, string>(nameof(UpperText), string.Empty);

    public static readonly Avalonia.StyledProperty<System.Windows.Input.ICommand> CommandProperty =
        Avalonia.AvaloniaProperty.Register<ProgressButton, System.Windows.Input.ICommand>(nameof(Command));

    public static readonly Avalonia.StyledProperty<object> CommandParameterProperty =
        Avalonia.AvaloniaProperty.Register<ProgressButton, object>(nameof(CommandParameter));
}
