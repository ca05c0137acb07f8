/*
 * Holds the viewer's shared static pieces: text converters for a photograph's choice and check,
 * crossfade and wheel timings, entrance and exit easing curves, the panning cursor, and an
 * attached property kept on a TopLevel. Zoom animations are built from key frames that set scale
 * and translation together, and keyboard focus is moved into the correction surface.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Calletec.Core;
using Calletec.Worker;
using Cursor = Avalonia.Input.Cursor;

namespace DradeDor.Controls;

/// <summary>
/// The full-screen photograph viewer overlay.
/// </summary>
public partial class ImageViewerOverlay : UserControl, IDisposable
{
    /// <summary>
    /// Lowercased once at type initialisation, giving "Change what this photograph is".
    /// </summary>
    public static readonly string ChangeSpoken =
        $"Change {"What this photograph is".ToLowerInvariant()}";

    /// <summary>The sentence each choice sits under.</summary>
    public static readonly FuncValueConverter<PhotographChoice, string> ChoiceLine =
        new(choice => choice switch
        {
            PhotographChoice.Train => "Calletec learns the face from it.",
            PhotographChoice.SetAside => "It stays in the set. It is not trained on.",
            _ => "It is marked. You remove marked photographs on Review."
        });

    /// <summary>
    /// Each conversion is handed to ReadingOf.
    /// </summary>
    public static readonly FuncValueConverter<PhotographCheck, string> CheckReading =
        new(ReadingOf);

    private static readonly TimeSpan WheelGesture = TimeSpan.FromMilliseconds(300);

    public static readonly TimeSpan DefaultCrossfade = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// A shorter alternative to DefaultCrossfade, 160 ms against 250 ms.
    /// </summary>
    public static readonly TimeSpan DefaultReducedCrossfade =
        TimeSpan.FromMilliseconds(160);
    private static readonly Easing EntranceCurve = Motion.SplineEasingFactory.FromControlPoints(0.33, 0, 0.10, 1);
    private static readonly Easing ExitCurve = Motion.SplineEasingFactory.FromControlPoints(0.80, 0, 0.78, 1);
    internal static readonly Cursor PanCursor = new(StandardCursorType.SizeAll);

    /// <summary>
    /// Registered on TopLevel with inherits set to false, so it is read from the TopLevel itself
    /// and not from its descendants.
    /// </summary>
    private static readonly AttachedProperty<ImageViewerOverlay?> StandingProperty =
        AvaloniaProperty.RegisterAttached<ImageViewerOverlay, TopLevel, ImageViewerOverlay?>(
            "Standing", inherits: false);

    /// <summary>Moves keyboard focus to the first focusable, visible and enabled element
    /// of the correction surface.</summary>
    private void FocusCorrection()
    {
        // Copied to a local so the null check and the search use the same reference.
        var correction = _correction;
        if (correction is null)
            return;

        // Effective visibility and enablement also rule out elements whose ancestors are hidden or
        // disabled; if none qualifies, focus stays where it is.
        correction.GetVisualDescendants()
            .OfType<InputElement>()
            .FirstOrDefault(element => element.Focusable && element.IsEffectivelyVisible && element.IsEffectivelyEnabled)
            ?.Focus(NavigationMethod.Tab, KeyModifiers.None);
    }

    /// <summary>A key frame that scales by <paramref name="scale"/> and translates to
    /// <paramref name="at"/> at the given cue.</summary>
    internal static KeyFrame ScaleKeyFrame(double cue, double scale, Vector at)
    {
        // Both axes get the same scale, so ScaleKeyFrame(1, 2, new Vector(-50, 20)) ends at double
        // size, shifted 50 left and 20 down.
        var frame = new KeyFrame { Cue = new Cue(cue) };
        frame.Setters.Add(new Setter(ScaleTransform.ScaleXProperty, scale));
        frame.Setters.Add(new Setter(ScaleTransform.ScaleYProperty, scale));
        frame.Setters.Add(new Setter(TranslateTransform.XProperty, at.X));
        frame.Setters.Add(new Setter(TranslateTransform.YProperty, at.Y));
        return frame;
    }
}
