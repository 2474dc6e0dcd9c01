/*
 * A user control that shows a dialog over an overlay, driven by the IsOpen styled property. The
 * constructor watches IsOpen: opening sets IsDialogVisible and OverlayOpacity right away, while
 * closing drops the opacity first and clears visibility only after 150 ms, and only if IsOpen is
 * still false by then. A press on the overlay closes the dialog through CloseCommand when that
 * command can run, or else by setting IsOpen to false. IsDialogVisible and OverlayOpacity have
 * private setters, so only this class changes them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace ixvoTra.Sync.UI.Controls;

public partial class DialogHost : UserControl
{
    /// <summary>
    /// Backing field for IsDialogVisible, changed only through SetAndRaise so that bindings are
    /// notified.
    /// </summary>
    private bool _isDialogVisible;
    private double _overlayOpacity;

    public static readonly StyledProperty<bool> IsOpenProperty =
        AvaloniaProperty.Register<DialogHost, bool>(nameof(IsOpen), false);

    public static readonly StyledProperty<object?> DialogContentProperty =
        AvaloniaProperty.Register<DialogHost, object?>(nameof(DialogContent));

    public static readonly StyledProperty<ICommand?> CloseCommandProperty =
        AvaloniaProperty.Register<DialogHost, ICommand?>(nameof(CloseCommand));

    public static readonly StyledProperty<bool> CloseOnOverlayClickProperty =
        AvaloniaProperty.Register<DialogHost, bool>(nameof(CloseOnOverlayClick), true);

    public static readonly StyledProperty<IBrush?> OverlayBackgroundProperty =
        AvaloniaProperty.Register<DialogHost, IBrush?>(nameof(OverlayBackground),
            new SolidColorBrush(Color.Parse("#80000000")));

    public static readonly StyledProperty<IBrush?> DialogBackgroundProperty =
        AvaloniaProperty.Register<DialogHost, IBrush?>(nameof(DialogBackground),
            new SolidColorBrush(Color.Parse("#80000000")));

    public static readonly StyledProperty<CornerRadius> CornerRadiusProperty =
        AvaloniaProperty.Register<DialogHost, CornerRadius>(nameof(CornerRadius), new CornerRadius(6));

    public static readonly StyledProperty<Thickness> PaddingProperty =
        AvaloniaProperty.Register<DialogHost, Thickness>(nameof(Padding), new Thickness(12));

    /// <summary>
    /// Registered with a getter only, so outside code can read and bind this value but cannot set
    /// it.
    /// </summary>
    public static readonly DirectProperty<DialogHost, bool> IsDialogVisibleProperty =
        AvaloniaProperty.RegisterDirect<DialogHost, bool>(nameof(IsDialogVisible),
            host => host.IsDialogVisible);

    public static readonly DirectProperty<DialogHost, double> OverlayOpacityProperty =
        AvaloniaProperty.RegisterDirect<DialogHost, double>(nameof(OverlayOpacity),
            host => host.OverlayOpacity);

    public bool IsOpen
    {
        get => GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public object? DialogContent
    {
        get => GetValue(DialogContentProperty);
        set => SetValue(DialogContentProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    public bool CloseOnOverlayClick
    {
        get => GetValue(CloseOnOverlayClickProperty);
        set => SetValue(CloseOnOverlayClickProperty, value);
    }

    public IBrush? OverlayBackground
    {
        get => GetValue(OverlayBackgroundProperty);
        set => SetValue(OverlayBackgroundProperty, value);
    }

    public IBrush? DialogBackground
    {
        get => GetValue(DialogBackgroundProperty);
        set => SetValue(DialogBackgroundProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Thickness Padding
    {
        get => GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    public bool IsDialogVisible
    {
        get => _isDialogVisible;
        private set => SetAndRaise(IsDialogVisibleProperty, ref _isDialogVisible, value);
    }

    public double OverlayOpacity
    {
        get => _overlayOpacity;
        private set => SetAndRaise(OverlayOpacityProperty, ref _overlayOpacity, value);
    }

    public DialogHost()
    {
        InitializeComponent();

        // Each change of IsOpen starts a show or a hide; the handler is async and nothing awaits
        // it, so a hide can still be waiting when a later show runs.
        this.GetObservable(IsOpenProperty).Subscribe(async (bool isOpen) =>
        {
            if (isOpen)
            {
                await ShowAsync();
            }
            else
            {
                await HideAsync();
            }
        });
    }

    private async Task ShowAsync()
    {
        IsDialogVisible = true;
        OverlayOpacity = 1;
    }

    private async Task HideAsync()
    {
        // Opacity drops at once, while the dialog itself stays visible until the delay below has
        // passed.
        OverlayOpacity = 0;

        await Task.Delay(150);

        // IsOpen may have turned true again during the wait. For example, if it is closed and then
        // reopened 100 ms later, this check keeps the later show from being undone.
        if (!IsOpen)
        {
            IsDialogVisible = false;
        }
    }

    private void DialogOverlay_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // With overlay closing turned off, the press is left unhandled and keeps routing.
        if (!CloseOnOverlayClick) return;

        // An executable CloseCommand takes precedence and IsOpen is left to it; a null command or
        // one whose CanExecute is false falls back to clearing IsOpen directly.
        if (CloseCommand?.CanExecute(null) == true)
        {
            CloseCommand.Execute(null);
        }
        else
        {
            IsOpen = false;
        }

        // Marked handled only when a close was attempted, so the press routes no further.
        e.Handled = true;
    }

    private void DialogContent_OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Marks every press on the dialog content handled, which stops it from routing further up
        // the tree.
        e.Handled = true;
    }
}
