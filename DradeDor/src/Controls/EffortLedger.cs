/*
 * Shows an effort ledger: its rows, each marked waiting, working, done or stopped, the running
 * time and the percent when measured. Compact shows only the working row. Its data context is
 * the EffortLedgerViewModel; views tick it every TickPeriod so the running time moves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using DradeDor.Navigation;

namespace DradeDor.Controls;

/// <summary>The rows of a piece of work and how far it has come.</summary>
public sealed class EffortLedger : UserControl
{
    /// <summary>How often a view refreshes the running time.</summary>
    public static TimeSpan TickPeriod { get; } = TimeSpan.FromSeconds(1);

    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<EffortLedger, bool>(nameof(Compact));

    /// <summary>Shows only the working row and the time.</summary>
    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    public EffortLedger()
    {
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<EffortRow>((_, _) =>
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var mark = new TextBlock();
                mark.Bind(TextBlock.TextProperty, new Binding(nameof(EffortRow.State)));
                var title = new TextBlock();
                title.Bind(TextBlock.TextProperty, new Binding(nameof(EffortRow.Title)));
                line.Children.Add(mark);
                line.Children.Add(title);
                return line;
            }),
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(EffortLedgerViewModel.Rows)));
        rows.Bind(IsVisibleProperty, new Binding(nameof(Compact)) { Source = this, Converter = Avalonia.Data.Converters.BoolConverters.Not });

        var active = new TextBlock();
        active.Bind(TextBlock.TextProperty, new Binding("Active.Title"));
        active.Bind(IsVisibleProperty, new Binding(nameof(Compact)) { Source = this });

        var time = new TextBlock();
        time.Bind(TextBlock.TextProperty, new Binding(nameof(EffortLedgerViewModel.ElapsedText)));

        var percent = new ProgressBar { Minimum = 0, Maximum = 100 };
        percent.Bind(ProgressBar.ValueProperty, new Binding(nameof(EffortLedgerViewModel.Percent)));
        percent.Bind(IsVisibleProperty, new Binding(nameof(EffortLedgerViewModel.Percent)) { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull });

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(rows);
        panel.Children.Add(active);
        panel.Children.Add(time);
        panel.Children.Add(percent);
        Content = panel;
    }
}
