/*
 * The lit nameplate shown when a retired likeness earned its marking: a content control that,
 * while lit, goes out when the person clicks it, fading unless motion is reduced, and then tells
 * the view through Extinguished.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace DradeDor.Sections.Retirement.Views;

/// <summary>The nameplate of a retired likeness; clicking it puts it out.</summary>
public sealed class RetirementNameplate : ContentControl
{
    public static readonly StyledProperty<bool> IsLitProperty =
        AvaloniaProperty.Register<RetirementNameplate, bool>(nameof(IsLit));

    public static readonly StyledProperty<bool> ReducedMotionProperty =
        AvaloniaProperty.Register<RetirementNameplate, bool>(nameof(ReducedMotion));

    private static readonly TimeSpan FadeOut = TimeSpan.FromMilliseconds(600);

    public RetirementNameplate()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>Raised once the nameplate has gone out.</summary>
    public event EventHandler? Extinguished;

    public bool IsLit
    {
        get => GetValue(IsLitProperty);
        set => SetValue(IsLitProperty, value);
    }

    public bool ReducedMotion
    {
        get => GetValue(ReducedMotionProperty);
        set => SetValue(ReducedMotionProperty, value);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!IsLit)
            return;
        e.Handled = true;
        if (ReducedMotion)
        {
            Extinguished?.Invoke(this, EventArgs.Empty);
            return;
        }
        Transitions = [new Avalonia.Animation.DoubleTransition { Property = OpacityProperty, Duration = FadeOut }];
        Opacity = 0;
        DispatcherTimer.RunOnce(() => Extinguished?.Invoke(this, EventArgs.Empty), FadeOut);
    }
}
