/*
 * Edits a TimeSpan as separate day, hour and minute numbers and keeps both forms in step. Setting
 * Interval, which binds two-way, splits it into the three parts, and editing any part rebuilds
 * Interval from all three. A shared flag stops the part observers from writing back while a split
 * is in progress. Number boxes left empty reset to zero when they lose focus.
 */
using System;
using System.Reactive.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ixvoTra.Sync.UI.Controls;

public partial class TimeSpanPresenter : TimeSpanUserControl
{
    public static readonly StyledProperty<TimeSpan> IntervalProperty =
        AvaloniaProperty.Register<TimeSpanPresenter, TimeSpan>(nameof(Interval), TimeSpan.Zero, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<int?> DaysProperty =
        AvaloniaProperty.Register<TimeSpanPresenter, int?>(nameof(Days), 0);

    public static readonly StyledProperty<int?> HoursProperty =
        AvaloniaProperty.Register<TimeSpanPresenter, int?>(nameof(Hours), 0);

    public static readonly StyledProperty<int?> MinutesProperty =
        AvaloniaProperty.Register<TimeSpanPresenter, int?>(nameof(Minutes), 0);

    /// <summary>
    /// True only while the Interval observer writes the three parts, so that those writes do not
    /// call UpdateInterval.
    /// </summary>
    private bool _isUpdating;

    public TimeSpan Interval
    {
        get => GetValue(IntervalProperty);
        set => SetValue(IntervalProperty, value);
    }

    public int? Days
    {
        get => GetValue(DaysProperty);
        set => SetValue(DaysProperty, value ?? 0);
    }

    public int? Hours
    {
        get => GetValue(HoursProperty);
        set => SetValue(HoursProperty, value ?? 0);
    }

    public int? Minutes
    {
        get => GetValue(MinutesProperty);
        set => SetValue(MinutesProperty, value ?? 0);
    }

    public TimeSpanPresenter() : base()
    {
        InitializeComponent();

        // Without the flag, setting Days here would rebuild Interval from the new Days and the old
        // Hours and Minutes before those are set.
        this.GetObservable(IntervalProperty).Subscribe(time =>
        {
            _isUpdating = true;

            SetCurrentValue(DaysProperty, time.Days);
            SetCurrentValue(HoursProperty, time.Hours);
            SetCurrentValue(MinutesProperty, time.Minutes);

            _isUpdating = false;
        });

        this.GetObservable(DaysProperty)
            .Where(_ => !_isUpdating)
            .Subscribe(_ => UpdateInterval());
        this.GetObservable(HoursProperty)
            .Where(_ => !_isUpdating)
            .Subscribe(_ => UpdateInterval());
        this.GetObservable(MinutesProperty)
            .Where(_ => !_isUpdating)
            .Subscribe(_ => UpdateInterval());

        DaysNumericUpDown.LostFocus += OnNumericUpDownLostFocus;
        HoursNumericUpDown.LostFocus += OnNumericUpDownLostFocus;
        MinutesNumericUpDown.LostFocus += OnNumericUpDownLostFocus;
    }

    private void UpdateInterval()
    {
        // Seconds are dropped. An Interval of 1.02:30:45 shows as 1, 2 and 30, and the next part
        // edit rebuilds it without the 45 seconds.
        SetCurrentValue(IntervalProperty, new TimeSpan(Days ?? 0, Hours ?? 0, Minutes ?? 0, 0));
    }
}

public class TimeSpanUserControl : UserControl
{
    protected void OnNumericUpDownLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not NumericUpDown numericUpDown)
        {
            return;
        }

        // A cleared box can leave Value null or Text blank, and both cases set Value to zero.
        if (!numericUpDown.Value.HasValue || string.IsNullOrWhiteSpace(numericUpDown.Text))
        {
            numericUpDown.Value = default(decimal);
        }
    }
}
