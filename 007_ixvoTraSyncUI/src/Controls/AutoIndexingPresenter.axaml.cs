/*
 * Keeps a start time in step with separate hour and minute fields, alongside a header, an enabled
 * flag, an interval and the last successful scan time. Setting StartTime splits it into Hour and
 * Minute. Editing either part rebuilds StartTime from both. A shared flag stops the split from
 * feeding back into the rebuild.
 */
using System;
using System.Reactive.Linq;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using ixvoTra.Sync.Shared.Extensions;

namespace ixvoTra.Sync.UI.Controls;

public partial class AutoIndexingPresenter : TimeSpanUserControl
{
    public static readonly StyledProperty<string> HeaderProperty = AvaloniaProperty.Register<AutoIndexingPresenter, string>(nameof(Header), string.Empty, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public string Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public static readonly StyledProperty<bool> IsEnableProperty = AvaloniaProperty.Register<AutoIndexingPresenter, bool>(nameof(IsEnable), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public bool IsEnable
    {
        get => GetValue(IsEnableProperty);
        set => SetValue(IsEnableProperty, value);
    }

    public static readonly StyledProperty<TimeSpan> IntervalProperty = AvaloniaProperty.Register<AutoIndexingPresenter, TimeSpan>(nameof(Interval), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public TimeSpan Interval
    {
        get => GetValue(IntervalProperty);
        set => SetValue(IntervalProperty, value);
    }

    public static readonly StyledProperty<TimeOnly> StartTimeProperty = AvaloniaProperty.Register<AutoIndexingPresenter, TimeOnly>(nameof(StartTime), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public TimeOnly StartTime
    {
        get => GetValue(StartTimeProperty);
        set => SetValue(StartTimeProperty, value);
    }

    public static readonly StyledProperty<int?> HoursProperty = AvaloniaProperty.Register<AutoIndexingPresenter, int?>(name: nameof(Hour), defaultValue: 0, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// The setter stores null as 0, so a cleared value assigned here reads back as 0.
    /// </summary>
    public int? Hour
    {
        get => GetValue(HoursProperty);
        set => SetValue(HoursProperty, value.GetValueOrDefault());
    }


    public static readonly StyledProperty<int?> MinutesProperty = AvaloniaProperty.Register<AutoIndexingPresenter, int?>(name: nameof(Minute), defaultValue: 0, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public int? Minute
    {
        get => GetValue(MinutesProperty);
        set => SetValue(MinutesProperty, value.GetValueOrDefault());
    }


    public static readonly StyledProperty<DateTime?> LastSuccessfulScanAtProperty = AvaloniaProperty.Register<AutoIndexingPresenter, DateTime?>(nameof(LastSuccessfulScanAt), defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public DateTime? LastSuccessfulScanAt
    {
        get => GetValue(LastSuccessfulScanAtProperty);
        set => SetValue(LastSuccessfulScanAtProperty, value);
    }

    /// <summary>
    /// True only while the StartTime subscription writes Hour and Minute, so the filtered Hour and
    /// Minute subscriptions skip those writes.
    /// </summary>
    private bool _isUpdating;

    public AutoIndexingPresenter()
    {
        InitializeComponent();

        // Without the guard, moving from 08:10 to 09:45 would set Hour to 9 and rebuild 09:10 from
        // the old minute, overwriting StartTime before Minute became 45.
        this.GetObservable(StartTimeProperty).Subscribe(time =>
        {
            _isUpdating = true;
            SetCurrentValue(HoursProperty, time.Hour);
            SetCurrentValue(MinutesProperty, time.Minute);
            _isUpdating = false;
        });

        // Only edits made to Hour itself, not the split above, rebuild StartTime.
        this.GetObservable(HoursProperty).Where(_ => _isUpdating == false).Subscribe(_ =>
        {
            UpdateStartTime();
        });

        this.GetObservable(MinutesProperty).Where(_ => _isUpdating == false).Subscribe(_ =>
        {
            UpdateStartTime();
        });

        // Both numeric inputs share one focus-loss handler.
        HoursNumericUpDown.LostFocus += OnNumericUpDownLostFocus;
        MinutesNumericUpDown.LostFocus += OnNumericUpDownLostFocus;
    }

    private void UpdateStartTime()
    {
        // Null parts count as 0, so Hour 7 with Minute null gives 07:00. TimeOnly throws if the
        // hour is outside 0–23 or the minute outside 0–59.
        SetCurrentValue(StartTimeProperty, new TimeOnly(Hour.GetValueOrDefault(), Minute.GetValueOrDefault()));
    }
}
