/*
 * Keeps, per control, a flight of movement terms and an optional fade, and turns them into a
 * render transform and an opacity each frame. Move and Fade record work and call Request, which
 * asks the clock for one frame at a time. OnFrame runs queued work first, then Tick stamps new
 * terms with a start time, drops finished ones, reapplies the rest and ends flights with nothing
 * left. A generation counter, bumped by Stop and by swapping the clock, makes callbacks from
 * earlier requests do nothing. Layout code calls Holds, Drawn, OpacityOf and FadesOut to decide
 * where, and whether, to place each control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Animation.Easings;

namespace DradeDor.Motion;

/// <summary>
/// Draws controls sliding between layout slots and fades them entering or leaving.
/// </summary>
/// <remarks>
/// <para>
/// Wall time measures how far along each term and fade is; each one's clock starts with the
/// first frame that draws it.
/// </para>
/// <para>
/// A control it does not hold at all draws at its layout slot and is never touched.
/// </para>
/// <para>
/// A control's flight may hold several movement terms at once, because it can be moved again
/// before an earlier move has finished.
/// </para>
/// </remarks>
/// <param name="easing">The curve a flight eases along.</param>
/// <param name="duration">How long one flight runs.</param>
/// <param name="clock">Frames to draw with.</param>
public sealed class LayoutGlide(Easing easing, TimeSpan duration, IFrameClock clock)
{
    /// <summary>One frame at the shared 60 Hz clock, which keeps delays on the same grid.</summary>
    internal static readonly TimeSpan OneFrame = TimeSpan.FromMilliseconds(1000.0 / 60.0);

    /// <summary>
    /// Keyed by control reference. An entry exists from the first Move or Fade until its flight
    /// ends or Stop runs, and IsGliding, Holds and the Started and Landed events all follow its
    /// count.
    /// </summary>
    private readonly Dictionary<Control, Flight> _flights = new();
    /// <summary>
    /// Each frame swaps in a fresh list instead of clearing this one, so work queued from inside a
    /// running item lands in the new list and waits for the next frame.
    /// </summary>
    private List<Action<TimeSpan>> _scheduled = [];
    private IFrameClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    /// <summary>
    /// Stop and a new clock both bump this. Each frame request captures the value, so a callback
    /// from an older request sees a mismatch and returns without touching anything.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while a frame is requested and not yet delivered, so several Move, Fade or Schedule
    /// calls within one frame share a single request.
    /// </summary>
    private bool _requested;
    /// <summary>
    /// Instant of the latest frame. It is null until the first frame, which makes every Progress
    /// read zero.
    /// </summary>
    private TimeSpan? _now;

    /// <summary>Settings-driven glide; uses the reflow tokens so pacing controls still apply.</summary>
    public static LayoutGlide FromTokens(AppMotionTokens tokens, IFrameClock clock)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        // SplineEasingFactory parses the token, so a malformed curve throws ArgumentException
        // here. A ReflowMs of zero or less is refused by the Duration check.
        return new(
            SplineEasingFactory.FromToken(tokens.ReflowCurveToken),
            TimeSpan.FromMilliseconds(tokens.ReflowMs),
            clock);
    }

    /// <summary>What a flight is carried along by.</summary>
    public Easing Easing { get; } = easing ?? throw new ArgumentNullException(nameof(easing));

    /// <summary>How long one flight runs.</summary>
    public TimeSpan Duration { get; } = duration > TimeSpan.Zero
        ? duration
        : throw new ArgumentOutOfRangeException(nameof(duration), duration, "A glide needs a duration above zero.");

    /// <summary>Whether any control is still being drawn somewhere else.</summary>
    public bool IsGliding => _flights.Count > 0;

    /// <summary>Frames rendered since <see cref="LayoutGlide"/> was created.</summary>
    public long FrameCount { get; private set; }

    /// <summary>Replaces the clock a later glide draws with. Flights in progress continue on it.</summary>
    public IFrameClock Clock
    {
        get => _clock;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (ReferenceEquals(_clock, value)) return;
            _clock = value;
            // Voids any callback the old clock may still deliver, and clearing the flag lets
            // Request ask the new clock.
            _generation++;
            _requested = false;
            // Whatever was pending waits for a clock; nothing may wait for one that has gone.
            if (_flights.Count > 0 || _scheduled.Count > 0) Request();
        }
    }

    /// <summary>A flight began from a resting layout.</summary>
    public event EventHandler? Started;

    /// <summary>The last flight ended; from here on every control is its layout slot again.</summary>
    public event EventHandler? Landed;

    /// <summary>
    /// Whether <paramref name="element"/> holds a flight, so layout is skipped for it until that ends.
    /// </summary>
    public bool Holds(Control element) => _flights.ContainsKey(element);

    /// <summary>
    /// Where <paramref name="element"/> is drawn this frame, or <paramref name="layout"/> at rest.
    /// </summary>
    public Rect Drawn(Control element, Rect layout)
        => _flights.TryGetValue(element, out var flight) ? DrawnAt(flight, layout) : layout;

    /// <summary>
    /// How translucent <paramref name="element"/> is drawn this frame: 1 at rest, partway through
    /// a fade, and the fade's start value until its first frame.
    /// </summary>
    public double OpacityOf(Control element)
        => !_flights.TryGetValue(element, out var flight) || !flight.Fading
            ? 1
            : CurrentOpacity(flight);

    /// <summary>
    /// Whether the control is fading toward zero, so layout may remove the control rather than
    /// leaving an invisible hole.
    /// </summary>
    public bool FadesOut(Control element)
        => _flights.TryGetValue(element, out var flight) && flight.Fading && flight.OpacityTo <= 0;

    /// <summary>
    /// Draws a move's entire length from the first frame: <paramref name="from"/> is the slot the
    /// control occupied, <paramref name="to"/> the slot it last took. A re-plan adds a term beside
    /// those still running; it never restarts the travel.
    /// </summary>
    public void Move(Control element, Rect from, Rect to)
    {
        ArgumentNullException.ThrowIfNull(element);

        var held = _flights.TryGetValue(element, out var flight);
        // Nothing to draw, but a control still held toward a stale slot must land on the new one.
        if (Close(from, to))
        {
            if (held) flight!.Layout = to;
            return;
        }

        // Creates the flight at the new slot if none exists, and raises Started when it is the
        // first control held.
        flight = FlightFor(element, to);
        // The delta is from minus to, so the term starts fully applied and eases to zero: from X
        // 100 and to X 40 give delta 60, drawn first at 100 and finally at 40. At the moment of a
        // re-plan the new term is at full weight, so the drawn position does not jump.
        flight.Terms.Add(new(Subtract(from, to), Start: null));
        // DrawnAt adds every term to this slot, so moving it to the newest target keeps earlier
        // terms' remaining offsets relative to where the control now lands.
        flight.Layout = to;
        Apply(element, flight);
        Request();
    }

    /// <summary>
    /// Fades the control between two opacities over a rest at <paramref name="layout"/>. Uses the
    /// control's flight and leaves any movement it is drawing alone.
    /// </summary>
    public void Fade(Control element, Rect layout, double from, double to)
    {
        ArgumentNullException.ThrowIfNull(element);
        var flight = FlightFor(element, layout);
        flight.Layout = layout;
        // Values outside 0 to 1 are clamped, so a fade from 1.4 to -0.2 runs from 1 to 0. A second
        // Fade restarts the curve from its own from value, not from the opacity currently drawn.
        flight.OpacityFrom = Math.Clamp(from, 0, 1);
        flight.OpacityTo = Math.Clamp(to, 0, 1);
        // The curve clock starts with the first frame, not when the fade was requested: a fade
        // that waits for its slot must ease when it draws, or it jumps when it arrives.
        flight.OpacityStart = null;
        flight.Fading = true;
        // With no start yet, Progress is zero, so the opacity written now is the fade's starting
        // point.
        Apply(element, flight);
        Request();
    }

    /// <summary>
    /// Runs <paramref name="work"/> at the start of a frame that draws, before anything is rendered,
    /// or never if the glide is stopped first.
    /// </summary>
    /// <returns>Whether <paramref name="work"/> is still waiting; if not, it has run or never will.</returns>
    public bool Schedule(Action<TimeSpan> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        _scheduled.Add(work);
        // A clock that calls back inside RequestFrame runs the work before this returns, and a
        // refused request stops the glide. Both leave the work out of the list.
        Request();
        // Stop drops the list, so membership is the answer to "did it run": it ran, or never will.
        return _scheduled.Contains(work);
    }

    /// <summary>Ends the glide and removes every drawn offset.</summary>
    public void Stop()
    {
        _generation++;
        _requested = false;
        // Scheduled work is dropped and never runs.
        _scheduled.Clear();
        // Read before clearing, so Landed fires only when something was actually held.
        var was = _flights.Count > 0;
        foreach (var (element, flight) in _flights) Clear(element, flight);
        _flights.Clear();
        if (was) Landed?.Invoke(this, EventArgs.Empty);
    }

    private Flight FlightFor(Control element, Rect layout)
    {
        if (_flights.TryGetValue(element, out var flight)) return flight;
        flight = new Flight { Layout = layout };
        _flights[element] = flight;
        // Started fires when the count goes from zero held controls to one, and Landed when it
        // goes back to zero.
        if (_flights.Count == 1) Started?.Invoke(this, EventArgs.Empty);
        return flight;
    }

    private void Request()
    {
        if (_requested) return;
        var generation = _generation;
        _requested = true;
        // RequestFrame reports whether a frame will come. The captured generation ties the
        // callback to this particular request.
        if (!_clock.RequestFrame(now => OnFrame(now, generation)))
        {
            // The clock refused the frame, so nothing would ever tick again: come to rest now.
            Stop();
        }
    }

    private void OnFrame(TimeSpan now, int generation)
    {
        if (generation != _generation) return;
        // Cleared before any work runs, so anything that work schedules can request the next
        // frame.
        _requested = false;
        _now = now;
        // Counted only for frames of the current generation.
        FrameCount++;

        // Scheduled work runs first, on this frame's instant.
        if (_scheduled.Count > 0)
        {
            var scheduled = _scheduled;
            _scheduled = [];
            foreach (var work in scheduled) work(now);
        }

        Tick(now);
        // Keeps asking while anything is held or queued. When both are empty the glide goes quiet
        // until the next Move, Fade or Schedule.
        if (_flights.Count > 0 || _scheduled.Count > 0) Request();
    }

    private void Tick(TimeSpan now)
    {
        if (_flights.Count == 0) return;
        // A new term's clock starts one frame back, so its first draw has already moved.
        var draw = now - OneFrame;
        List<Control>? done = null;
        var redrawn = false;

        foreach (var (element, flight) in _flights)
        {
            // Every term's clock starts with this frame's first draw.
            for (var index = 0; index < flight.Terms.Count; index++)
                if (flight.Terms[index].Start is null)
                    flight.Terms[index] = flight.Terms[index] with { Start = draw };

            // The ??= stamps only the first frame after Fade; later frames keep that start.
            if (flight.Fading) flight.OpacityStart ??= draw;

            // Walks backwards so RemoveAt never shifts an index still to be visited.
            for (var index = flight.Terms.Count - 1; index >= 0; index--)
                if (Progress(flight.Terms[index].Start) >= 1)
                    flight.Terms.RemoveAt(index);

            var opacityDone = !flight.Fading || Progress(flight.OpacityStart) >= 1;
            if (flight.Terms.Count == 0 && opacityDone)
            {
                // A finished fade-out stays held at zero, so layout can remove its control.
                if (flight.Fading && flight.OpacityTo <= 0) Apply(element, flight); else (done ??= []).Add(element);
                continue;
            }
            redrawn = true;
            Apply(element, flight);
        }

        // Collected during the loop and removed afterwards because the dictionary cannot change
        // while it is enumerated. Clear takes back the transform and opacity.
        if (done is not null) foreach (var element in done) { Clear(element, _flights[element]); _flights.Remove(element); }

        // When nothing is still moving, every remaining flight except a held fade-out comes to
        // rest, so no control carries an offset nobody maintains.
        if (!redrawn && _flights.Count > 0)
        {
            foreach (var element in _flights.Where(pair => !(pair.Value.Fading && pair.Value.OpacityTo <= 0)).Select(pair => pair.Key).ToList())
            {
                Clear(element, _flights[element]);
                _flights.Remove(element);
            }
        }

        // Also fires after the final-rest sweep above. Tick returns early with no flights, so this
        // does not fire on idle frames.
        if (_flights.Count == 0) Landed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Points the flight's transform at the position this frame: one transform per control.</summary>
    private void Apply(Control element, Flight flight)
    {
        var layout = flight.Layout;
        // A fade-only flight never attaches the transform. Once attached, it keeps being written
        // after the last term ends, which brings it back to no offset and scale 1.
        if (flight.Terms.Count > 0 || ReferenceEquals(element.RenderTransform, flight.Transform))
        {
            var drawn = DrawnAt(flight, layout);
            // Scale about the centre, then carry it to where the control is drawn.
            var sx = layout.Width > 0 ? drawn.Width / layout.Width : 1;
            var sy = layout.Height > 0 ? drawn.Height / layout.Height : 1;
            var fit = new Matrix(sx, 0, 0, sy, drawn.X - layout.X, drawn.Y - layout.Y);
            var centre = new Vector(layout.Width / 2, layout.Height / 2);
            flight.Transform.Matrix = Matrix.CreateTranslation(centre) * fit * Matrix.CreateTranslation(-centre);
            if (!ReferenceEquals(element.RenderTransform, flight.Transform))
                element.RenderTransform = flight.Transform;
        }

        if (flight.Fading)
        {
            element.Opacity = CurrentOpacity(flight);
            flight.WroteOpacity = true;
        }
    }

    private static void Clear(Control element, Flight flight)
    {
        // Removed only while the control still shows this flight's transform, so a transform set
        // elsewhere in the meantime stays.
        if (ReferenceEquals(element.RenderTransform, flight.Transform)) element.ClearValue(Visual.RenderTransformProperty);
        // Only what this glide wrote, and only if there is something to take back.
        if (flight.WroteOpacity) element.ClearValue(Visual.OpacityProperty);
    }

    /// <summary>
    /// Where a flight has moved the layout rect to: each term's remaining movement eased away.
    /// Every term is drawn from layout, so an overlapping flight never becomes the start of the next.
    /// </summary>
    private Rect DrawnAt(Flight flight, Rect layout)
    {
        double x = layout.X, y = layout.Y, width = layout.Width, height = layout.Height;
        foreach (var term in flight.Terms)
        {
            // Terms add up: delta X 60 at remaining 0.5, plus a newer delta X -20 at remaining 1,
            // draws at layout X + 10.
            var remaining = 1 - Easing.Ease(Progress(term.Start));
            x += term.Delta.X * remaining;
            y += term.Delta.Y * remaining;
            width += term.Delta.Width * remaining;
            height += term.Delta.Height * remaining;
        }
        // Sizes are floored at zero when the terms together would shrink a dimension past nothing.
        return new Rect(x, y, Math.Max(0, width), Math.Max(0, height));
    }

    private double CurrentOpacity(Flight flight)
        => flight.OpacityFrom + (flight.OpacityTo - flight.OpacityFrom) * Easing.Ease(Progress(flight.OpacityStart));

    /// <summary>
    /// Fraction of Duration elapsed since start, clamped to 0 through 1. A null start, or no frame
    /// yet, reads 0. With a 300 ms duration, 150 ms after start gives 0.5.
    /// </summary>
    private double Progress(TimeSpan? start)
        => start is { } begun && _now is { } now
            ? Math.Clamp((now - begun).TotalMilliseconds / Duration.TotalMilliseconds, 0, 1)
            : 0;

    /// <summary>
    /// Every edge and size must differ by under half a unit for the move to count as no move.
    /// </summary>
    private static bool Close(Rect a, Rect b)
        => Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5
           && Math.Abs(a.Width - b.Width) < 0.5 && Math.Abs(a.Height - b.Height) < 0.5;

    private static Delta Subtract(Rect a, Rect b) => new(a.X - b.X, a.Y - b.Y, a.Width - b.Width, a.Height - b.Height);

    /// <summary>One control's movement and fade, with the transform it draws through.</summary>
    private sealed class Flight
    {
        /// <summary>
        /// The slot the flight is drawn against; Move and Fade overwrite it.
        /// </summary>
        public Rect Layout;
        public double OpacityFrom = 1;
        public double OpacityTo = 1;
        public bool Fading;
        /// <summary>
        /// Set by Apply once it writes opacity, so Clear leaves an opacity this glide never touched
        /// alone.
        /// </summary>
        public bool WroteOpacity;
        public TimeSpan? OpacityStart;
        // Attached to the control only once it moves: a flight that only fades leaves the
        // control's transform alone.
        public readonly MatrixTransform Transform = new();
        public readonly List<Term> Terms = [];
    }

    /// <summary>One leg of movement, drawn as <c>Delta</c> times the easing's remainder, clocked from its first draw.</summary>
    private readonly record struct Term(Delta Delta, TimeSpan? Start);

    /// <summary>The movement still to be drawn, as position and size differences.</summary>
    private readonly record struct Delta(double X, double Y, double Width, double Height);
}
