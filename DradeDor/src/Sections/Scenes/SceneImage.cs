/*
 * Holds one rendered image together with what was recorded when it was made, and turns those
 * recorded facts into the text a scene card shows and speaks. Every display property is computed
 * on read from the record's positional values, so a card changes only by making a new copy with
 * `with`, as WithLook and WithoutLook do. Blank and null recorded values are treated alike
 * throughout: some lines then show fixed copy, while others read empty and drop out of the joined
 * FactsLine and SpokenName. Shape and size names are looked up in the shape and size catalogues
 * again on each read, so FrameLine, SizeLine and PixelSize resolve against whatever those
 * catalogues hold at that moment.
 */
using Avalonia;
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>One rendered image: its path plus what the workspace knew when
/// it was made, so the card can say which run, day, and prompt made it.</summary>
/// <param name="LikenessDisplay">The likeness's display text at the moment
/// this image was rendered. <c>null</c> (and a blank <c>LikenessId</c>) is an
/// image rendered with nothing recorded about the likeness.</param>
/// <param name="Subject">What this scene was asked to be a scene of, for the
/// card's line under it. <c>null</c> and blank are accepted without error;
/// <see cref="SubjectLine"/> names the absence honestly rather than guessing.</param>
/// <param name="RunMadeOn">The trained run this image's likeness was trained
/// on, for <see cref="RunLine"/>. <c>null</c> and blank are accepted without
/// error and put nothing on the card rather than an invented placeholder.</param>
/// <param name="SceneText">The scene part of the prompt as the user chose it,
/// without the trigger or the subject. <c>null</c> and blank are accepted
/// without error: <see cref="SceneLine"/> then reads the scene back off the
/// prompt (<see cref="ScenePrompt.TryExtractScene"/>), or says nothing.</param>
/// <param name="ShapeName">The name of the <see cref="SceneShape"/> at the
/// moment this image was asked for. <c>null</c> and blank are an image whose
/// shape was not recorded.</param>
/// <param name="SizeName">The name of the <see cref="SceneSize"/> at the moment
/// this image was asked for. See <paramref name="ShapeName"/>.</param>
/// <param name="RenderedAt">When this image was rendered, for
/// <see cref="RenderedLine"/>. <c>null</c> when the time was not recorded.</param>
/// <param name="FaceCount">The face count recorded with this image's attempt.
/// <c>null</c> is every image whose attempt recorded none:
/// <see cref="HasFaceBadge"/> and <see cref="FaceBadgeText"/> name the absence
/// honestly rather than guessing one.</param>
/// <param name="Look">The <see cref="SceneLook"/> colour-grade this card's
/// working copy is rendered through, if any. <c>null</c> is every image
/// whose run did not ask for one: <see cref="HasLook"/> and
/// <see cref="DisplayPath"/> name the absence honestly.</param>
/// <param name="GradedPath">Where this card's look-applied working copy
/// lives on disk. While there is none, <see cref="DisplayPath"/> falls back
/// to <paramref name="Path"/>.</param>
/// <param name="IdentityVerdict">The printed verdict on whether this render
/// resembles the subject, if one is known. <c>null</c> together with
/// <paramref name="IdentityScore"/> <c>null</c> is every image whose attempt
/// carried no identity score: <see cref="HasIdentityFigure"/> names the absence.</param>
/// <param name="LikenessId">Which likeness this image belongs to, so two
/// likenesses do not pool their scenes under one subject name. A blank
/// value is an image rendered with nothing recorded about the likeness.</param>
public sealed partial record SceneImage(
    string Path,
    string Prompt,
    bool IsFirstScene,
    string? LikenessDisplay = null,
    string? Subject = null,
    string? RunMadeOn = null,
    string? SceneText = null,
    string? ShapeName = null,
    string? SizeName = null,
    DateTimeOffset? RenderedAt = null,
    int? FaceCount = null,
    SceneLook? Look = null,
    string? GradedPath = null,
    IdentityScoreVerdict? IdentityVerdict = null,
    double? IdentityScore = null,
    string? LikenessId = null)
{
    /// <summary>The shown copy for a scene whose likeness was never recorded.</summary>
    public const string LikenessUnknownCopy = "Likeness not recorded";

    /// <summary>The shown copy for a scene whose subject was not recorded.</summary>
    public const string SubjectUnknownCopy = "Subject not recorded";

    /// <summary>Just the file's name, for small captions.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>Where to show this card from: its look-applied copy when it
    /// has one (<see cref="HasLook"/>), otherwise its raw render.</summary>
    public string DisplayPath => HasLook ? GradedPath! : Path;

    /// <summary>Whether this card asked for a real colour grade (a non-
    /// <see cref="SceneLook.None"/> look) and has a path for its working copy.</summary>
    public bool HasLook => Look is { IsNone: false } && !string.IsNullOrWhiteSpace(GradedPath);

    /// <summary>The look this card actually has applied: its
    /// <see cref="Look"/> when <see cref="HasLook"/>, <see cref="SceneLook.None"/>
    /// otherwise.</summary>
    public SceneLook LookApplied => HasLook ? Look! : SceneLook.None;

    /// <summary>This card with no look asked for: <see cref="HasLook"/> false,
    /// <see cref="DisplayPath"/> back to <see cref="Path"/>. The inverse of
    /// <see cref="WithLook"/>.</summary>
    public SceneImage WithoutLook() => this with { Look = null, GradedPath = null };

    /// <summary>This card with <paramref name="look"/> and <paramref name="gradedPath"/>
    /// applied; a <see cref="SceneLook.None"/> look or a blank path collapses back to
    /// <see cref="WithoutLook"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="look"/> was <c>null</c>.</exception>
    public SceneImage WithLook(SceneLook look, string gradedPath)
    {
        // A null look is refused here rather than quietly collapsing to WithoutLook, which the
        // pattern below would otherwise do, because a null never matches { IsNone: false }.
        ArgumentNullException.ThrowIfNull(look);
        // These are the same two tests as HasLook, so a copy made here has HasLook true exactly
        // when it stores a look. A None look or a blank path clears both Look and GradedPath
        // instead of storing half a pair. For example, WithLook(SceneLook.None, somePath) returns
        // the same card as WithoutLook().
        return look is { IsNone: false } && !string.IsNullOrWhiteSpace(gradedPath)
            ? this with { Look = look, GradedPath = gradedPath }
            : WithoutLook();
    }

    /// <summary>Whether this card's face count is shown as a badge
    /// (<see cref="FaceCountBadge.IsShown"/>).</summary>
    public bool HasFaceBadge => FaceCountBadge.IsShown(FaceCount);

    /// <summary>The card's shown badge, or empty when there is nothing to show,
    /// through the one rule every caller agrees on
    /// (<see cref="FaceCountBadge.Text"/>).</summary>
    public string FaceBadgeText => FaceCountBadge.Text(FaceCount);

    /// <summary>The badge's own automation name and tooltip
    /// (<see cref="FaceCountBadge.Advice"/>).</summary>
    public string FaceBadgeAdvice => FaceCountBadge.Advice(FaceCount);

    /// <summary>Whether this card carries an identity score with a verdict
    /// that can be shown (<see cref="IdentityScoreReadout.IsShown"/>).</summary>
    public bool HasIdentityFigure => IdentityScoreReadout.IsShown(IdentityVerdict, IdentityScore);

    /// <summary>The card's shown number, or empty when there is no
    /// trustworthy number at all (<see cref="IdentityScoreReadout.Figure"/>).</summary>
    public string IdentityFigure => IdentityScoreReadout.Figure(IdentityVerdict, IdentityScore);

    /// <summary>The card's words about the identity readout
    /// (<see cref="IdentityScoreReadout.Phrase"/>), never the number.</summary>
    public string IdentityPhrase => IdentityScoreReadout.Phrase(IdentityVerdict, IdentityScore);

    /// <summary>What band this card's own score and verdict put it in
    /// (<see cref="IdentityFloorSink.Band"/>).</summary>
    public IdentityFloorBand FloorBand => IdentityFloorSink.Band(this);

    /// <summary>This scene's likeness display copy for the list line: the
    /// recorded likeness's display text, or <see cref="LikenessUnknownCopy"/>.
    /// A blank recorded value reads as unrecorded too, not only
    /// <c>null</c>.</summary>
    public string LikenessLine =>
        !string.IsNullOrWhiteSpace(LikenessDisplay) ? LikenessDisplay : LikenessUnknownCopy;

    /// <summary>When this image was rendered, phrased the same way a trained
    /// run's own stamp is (<see cref="TrainedRunOption.FormatStamp"/>). Empty
    /// while unrecorded.</summary>
    public string RenderedLine => RenderedAt is { } at ? TrainedRunOption.FormatStamp(at) : string.Empty;

    /// <summary>The trained run this card's likeness was trained on, for the
    /// list line. Empty while unrecorded rather than a shown placeholder, the
    /// same choice <see cref="RenderedLine"/> makes for a stamp.</summary>
    public string RunLine => !string.IsNullOrWhiteSpace(RunMadeOn) ? RunMadeOn : string.Empty;

    /// <summary>Whether this card's likeness names a source run at all:
    /// <c>false</c> exactly while <see cref="RunLine"/> would read empty.</summary>
    public bool HasRunLine => !string.IsNullOrWhiteSpace(RunMadeOn);

    /// <summary>This scene's subject for the list line: the recorded subject,
    /// or <see cref="SubjectUnknownCopy"/>. A blank recorded value reads as
    /// unrecorded too, the same rule <see cref="LikenessLine"/> keeps.</summary>
    public string SubjectLine =>
        !string.IsNullOrWhiteSpace(Subject) ? Subject : SubjectUnknownCopy;

    /// <summary>This scene's recorded scene text as the user chose it. Empty
    /// while unrecorded; unlike <see cref="SceneLine"/>, nothing is read back
    /// off the prompt here.</summary>
    public string SceneTextLine =>
        !string.IsNullOrWhiteSpace(SceneText) ? SceneText! : string.Empty;

    /// <summary>Whether this card carries both the render's shape and size
    /// names.</summary>
    public bool HasFrameRecord =>
        !string.IsNullOrWhiteSpace(ShapeName) && !string.IsNullOrWhiteSpace(SizeName);

    /// <summary>This render's own size read back by name, followed by the
    /// resolved pixels when <see cref="ShapeName"/>/<see cref="SizeName"/>
    /// resolve to a <see cref="SceneFrame"/>. Empty while there is no size
    /// name; the bare name when the names no longer resolve.</summary>
    public string SizeLine
    {
        get
        {
            // A blank size name yields empty even when the shape name would resolve. HasSizeLine
            // uses the same test, so the two always agree.
            if (string.IsNullOrWhiteSpace(SizeName))
            {
                return string.Empty;
            }

            // Resolving needs both names, so a size name recorded without a shape, or with a shape
            // no longer in the catalogue, shows bare. The shown name is always the recorded text
            // rather than the catalogue's spelling, because the match ignores case and only
            // PixelLabel is taken from the lookup.
            return TryResolveFrame(out SceneFrame frame)
                ? $"{SizeName} · {frame.PixelLabel}"
                : SizeName;
        }
    }

    /// <summary>Whether <see cref="SizeLine"/> has anything real to name:
    /// false for a blank <see cref="SizeName"/>.</summary>
    public bool HasSizeLine => !string.IsNullOrWhiteSpace(SizeName);

    /// <summary>This scene's scene text for the spoken phrase
    /// (<see cref="SpokenName"/>): the recorded <see cref="SceneText"/>, else
    /// read back off <see cref="Prompt"/>
    /// (<see cref="ScenePrompt.TryExtractScene"/>), else empty rather than a
    /// guessed scene.</summary>
    public string SceneLine =>
        string.IsNullOrWhiteSpace(SceneText)
            ? ScenePrompt.TryExtractScene(Prompt, Subject ?? ScenePrompt.DefaultDescriptor, out string scene)
                ? scene
                : string.Empty
            : SceneText.Trim();

    /// <summary>This scene's subject as a suffix for the card's visible line:
    /// <c>" · "</c> plus the trimmed subject, or empty while unknown.</summary>
    public string SubjectSuffix =>
        !string.IsNullOrWhiteSpace(Subject) ? " · " + Subject.Trim() : string.Empty;

    /// <summary>This card's own facts glued in one stable order (frame shape
    /// and pixels, render stamp): each present part joined, absent ones left
    /// out (<see cref="FrameLine"/>, <see cref="RenderedLine"/>).</summary>
    public string FactsLine => string.Join(
        " · ",
        new[]
        {
            FrameLine,
            RenderedLine,
        }
        .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>The name of this card's identity readout, or <c>null</c> when
    /// there is no identity score to say (<see cref="HasIdentityFigure"/>).</summary>
    public string? ResemblanceKey => HasIdentityFigure ? "Resemblance" : null;

    /// <summary>The sentence for the first scene of a likeness, or <c>null</c>
    /// for every other scene.</summary>
    public string? FirstSceneLine => IsFirstScene ? "The first scene of this likeness." : null;

    /// <summary>The screen-reader name: the likeness line, the scene line and
    /// the render stamp, each present part joined by a comma.</summary>
    public string SpokenName => string.Join(
        ", ",
        new[]
        {
            LikenessLine,
            SceneLine,
            RenderedLine,
        }
        .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>This card's own shape name and resolved pixel size, joined by
    /// <c>"·"</c>. Empty while there is no shape name at all; the bare name
    /// alone while the names do not resolve to a frame.</summary>
    public string FrameLine
    {
        get
        {
            // An empty result here is filtered out of FactsLine, so a card with no recorded shape
            // shows only its render stamp there.
            if (string.IsNullOrWhiteSpace(ShapeName))
            {
                return string.Empty;
            }

            // This follows the same pattern as SizeLine with the shape name in front, so the same
            // PixelLabel appears in both lines when both names resolve. A recorded name that
            // differs from the catalogue entry only in letter case still resolves, and is shown as
            // recorded.
            return TryResolveFrame(out SceneFrame frame)
                ? $"{ShapeName} · {frame.PixelLabel}"
                : ShapeName;
        }
    }

    /// <summary>The thumbnail extent for <paramref name="shapeName"/>: the
    /// named shape's ratio scaled so its longer edge is
    /// <paramref name="longEdge"/>. An unknown shape falls back to
    /// <see cref="SceneShapes.Square"/>. Clamped to at least one pixel per
    /// edge.</summary>
    public static (int Width, int Height) ThumbExtent(string? shapeName, int longEdge)
    {
        // Zero or negative edges become one, so no caller input can produce a zero or negative
        // extent from the scaling below.
        int edge = Math.Max(1, longEdge);
        // Unlike TryResolveFrame, only the shape is needed here. A blank or unmatched name still
        // yields a usable square extent instead of failing.
        SceneShape shape = ResolveShape(shapeName) ?? SceneShapes.Square;
        // Dividing by the larger ratio component maps the longer side to exactly edge and scales
        // the other side in proportion.
        double longRatioEdge = Math.Max(shape.RatioWidth, shape.RatioHeight);
        // Example: a 3 by 2 ratio with longEdge 120 gives longRatioEdge 3, width round(120*3/3) =
        // 120 and height round(120*2/3) = 80. The outer Max keeps a very thin ratio from rounding
        // its short edge to zero.
        int width = Math.Max(1, (int)Math.Round(edge * shape.RatioWidth / longRatioEdge));
        // Math.Round without a mode rounds midpoints to even, so an exact 112.5 becomes 112, not
        // 113.
        int height = Math.Max(1, (int)Math.Round(edge * shape.RatioHeight / longRatioEdge));
        return (width, height);
    }

    /// <summary>This card's own render's pixel size, resolved through the same
    /// seam <see cref="FrameLine"/> uses. <c>null</c> whenever
    /// <see cref="ShapeName"/>/<see cref="SizeName"/> do not both name
    /// something real.</summary>
    internal Size? PixelSize =>
        TryResolveFrame(out SceneFrame frame) ? new Size(frame.Width, frame.Height) : null;

    /// <summary>
    /// SizeLine, FrameLine and PixelSize all share this method, so they agree on when a frame
    /// exists: only when both recorded names match catalogue entries, compared without regard to
    /// case.
    /// </summary>
    private bool TryResolveFrame(out SceneFrame frame)
    {
        SceneShape? shape = ResolveShape(ShapeName);
        SceneSize? size = ResolveSize(SizeName);
        // Pixels need both a shape and a size, so either lookup failing ends the resolution here.
        if (shape is null || size is null)
        {
            // frame is left null on failure, and every caller reads it only after a true return.
            frame = null!;
            return false;
        }

        // SceneFrame.Resolve supplies the Width, Height and PixelLabel used by PixelSize and the
        // two lines above.
        frame = SceneFrame.Resolve(shape, size);
        return true;
    }

    /// <summary>
    /// Returns the first shape in SceneShapes.All whose Name equals the given name ignoring case,
    /// or null for a blank or unknown name.
    /// </summary>
    private static SceneShape? ResolveShape(string? shapeName) =>
        string.IsNullOrWhiteSpace(shapeName)
            ? null
            : SceneShapes.All.FirstOrDefault(shape =>
                shape.Name.Equals(shapeName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This is the same lookup against SceneSizes.All. A null here is enough to make
    /// TryResolveFrame fail even when the shape matches.
    /// </summary>
    private static SceneSize? ResolveSize(string? sizeName) =>
        string.IsNullOrWhiteSpace(sizeName)
            ? null
            : SceneSizes.All.FirstOrDefault(size =>
                size.Name.Equals(sizeName, StringComparison.OrdinalIgnoreCase));
}
