/*
 * Code-behind that records whether focus sits inside the ConsentTicks control, re-runs a focus
 * step whenever the view becomes visible, and moves keyboard focus to a visible name box or
 * agreement box.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessView : UserControl
{
    /// <summary>
    /// Returns true for anything except that exact string, so null and non-string values also count
    /// as showing the summary.
    /// </summary>
    public static readonly FuncValueConverter<object?, bool> SummaryStands =
        new(given => given as string != "summary given up");

    void ConsentTicks_GotFocusChanged(object? a, FocusChangedEventArgs e)
    {
        // True only when the focus source is ConsentTicks itself or inside it; false if the source
        // isn't a Visual or the control isn't found.
        _focusWasInConsentTicks =
            e.Source is Visual visual
            && this.FindControl<Control>("ConsentTicks") is { } consentTicks
            && (consentTicks == visual || consentTicks.IsVisualAncestorOf(visual));
    }

    void NewLikenessView_PropertyChanged(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        // Runs only on becoming visible, and is posted rather than called, so it happens in a
        // later dispatcher pass.
        if (e.Property == IsVisibleProperty && e.NewValue is true)
            Dispatcher.UIThread.Post(KeepFocusThroughTheFold, DispatcherPriority.Loaded);
    }

    private void FocusAtomMeasure()
    {
        // The first visible TextBox with either name wins; hidden boxes are skipped.
        var nameBox = this.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(box =>
                box.Name is "NameBox" or "FirstStepNameBox" && box.IsEffectivelyVisible);
        if (nameBox != null)
        {
            nameBox.Focus(NavigationMethod.Tab);
            // Selecting all lets typing replace the existing name.
            nameBox.SelectAll();
        }
    }

    private void FocusMeasureProtectionAgreementBox()
    {
        // Does nothing when no visible AgreementBox exists.
        this.GetVisualDescendants()
            .OfType<CheckBox>()
            .FirstOrDefault(box =>
                box.Name == "AgreementBox" && box.IsEffectivelyVisible)
            ?.Focus(NavigationMethod.Tab);
    }
}
