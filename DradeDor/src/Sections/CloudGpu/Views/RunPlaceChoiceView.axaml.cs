/*
 * Asks the bound RunPlaceChoiceViewModel to refresh whenever the view may newly be on screen: on
 * load, on a data context change, on tree attachment and when IsVisible turns true, all through
 * one guard.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.CloudGpu.Views;

/// <summary>
/// The run-place choice: the question, a tick for anywhere and one for each
/// region, the notes under them and the live answer.
/// </summary>
public sealed partial class RunPlaceChoiceView : UserControl
{
    public RunPlaceChoiceView()
    {
        InitializeComponent();
        // A model assigned while the view is already showing is refreshed at once.
        DataContextChanged += (_, _) => TryRefresh();
        Loaded += (_, _) => TryRefresh();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A change that lands while the view is hidden would otherwise stay
        // off the screen, so refresh again once it is shown.
        if (change.Property == IsVisibleProperty && change.NewValue is true)
        {
            TryRefresh();
        }
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        TryRefresh();
    }

    private void TryRefresh()
    {
        // IsEffectivelyVisible is false under a hidden ancestor, so those calls are skipped; a
        // null data context or one of another type is ignored.
        if (IsEffectivelyVisible && DataContext is RunPlaceChoiceViewModel view)
        {
            view.Refresh();
        }
    }
}
