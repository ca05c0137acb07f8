/*
 * Chooses whether the horizontal row in CardsPanel is centred or left-anchored, by comparing the
 * summed width of its visible children with the Scroller viewport width. The constructor loads the
 * markup, applies this once, and then applies it again whenever the panel's children change or the
 * data context changes.
 */
using DradeDor.Sections.Library.Voice.ViewModels;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;

namespace DradeDor.Sections.Library.Voice.Views;

public partial class VoiceView : UserControl
{
    public VoiceView()
    {
        AvaloniaXamlLoader.Load(this);
        var panel = CardsPanel;
        // Without the named panel, no handlers are attached, so the alignment is never recomputed.
        if (panel is null) return;

        // Before any measure pass, the widths read as zero, so 0 <= 0 picks Center.
        Apply(panel);

        if (panel.Children is INotifyCollectionChanged observable)
            observable.CollectionChanged += OnCardsCollectionChanged;
        this.DataContextChanged += OnDataContextChanged;
    }

    void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (CardsPanel is { } panel) Apply(panel);
    }

    void OnCardsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Layout may not have invalidated yet; schedule on Render priority so the
        // count-conditional bindings have been recalculated before HorizontalAlignment fires.
        Dispatcher.UIThread.Post(() =>
        {
            if (CardsPanel is { } panel) Apply(panel);
        }, DispatcherPriority.Render);
    }

    // Center the row when content fits the viewport; left-anchor + scroll when it doesn't.
    void Apply(StackPanel panel)
    {
        var total = 0.0;
        var kids = panel.Children;
        var spacing = panel.Spacing;
        for (var i = 0; i < kids.Count; i++)
        {
            if (!kids[i].IsVisible) continue;
            // Example: visible widths of 100 and 120 with spacing 0 give 220; a 200 viewport then
            // selects Left.
            total += kids[i].DesiredSize.Width;
            if (i < kids.Count - 1) total += spacing;
        }
        // A null Scroller counts as zero width, so any row with nonzero width is left-anchored.
        var viewport = Scroller?.Viewport.Width ?? 0;
        panel.HorizontalAlignment = total <= viewport
            ? HorizontalAlignment.Center
            : HorizontalAlignment.Left;
    }
}
