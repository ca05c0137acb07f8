namespace DradeDor.Sections.NewLikeness;

using System.Globalization;
using System.Runtime.CompilerServices;

using Avalonia;

using DradeDor.Controls;
using DradeDor.Wizard;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;

/// <summary>
/// The words the review of a photograph is written in — the framings, the facings, the reasons
/// the set may not train, and the checks themselves — kept apart from the view that displays them.
/// </summary>
internal static class PhotographVerdictText
{
    /// <summary>The line every surface of a photograph Calletec will not train on says.</summary>
    internal const string RefusedText = "Calletec will not train on this photograph.";

    /// <summary>The name of the size check, on its own and behind a count of pixels.</summary>
    internal const string SizeLabel = "Size";

    /// <summary>The name of the face-size check.</summary>
    internal const string FaceLabel = "Face";

    /// <summary>The name of the check of how sharp the photograph is.</summary>
    internal const string SharpnessLabel = "Sharpness";

    /// <summary>The name of the check of the frame's shape.</summary>
    internal const string ShapeLabel = "Shape";

    /// <summary>The name of the format check.</summary>
    internal const string FormatLabel = "Format";

    /// <summary>The name given to a source whose pixels could not be read.</summary>
    internal const string UnreadableLabel = "Unreadable";

    /// <summary>The line a check of a source Calletec could not read gives as its reason.</summary>
    internal const string UnreadableText = "This file could not be read.";

    /// <summary>The line given for a photograph with no face in it.</summary>
    internal const string NoFaceFoundText = "No face was found in it, and a likeness is built from a face.";

    /// <summary>The line given when a photograph is smaller than wanted.</summary>
    internal const string LargerOriginalText = "A larger original would train better.";

    /// <summary>The line given when the photograph is not as sharp as wanted.</summary>
    internal const string SharperShotText = "A sharper shot of it would train better.";

    /// <summary>The line given when the frame has a caption or a watermark on it.</summary>
    internal const string CaptionOnItText = "A caption or watermark is on it.";

    /// <summary>A facing is scarce while fewer than one in this many trained photographs share it.</summary>
    private const int ScarceShare = 4;

    /// <summary>The fewest photographs that will train before a facing is counted against them.</summary>
    private const int TallyFloor = 2;

    /// <summary>The widest proportion still called square.</summary>
    private const double SquareAspectMaxRatio = 1.15;

    /// <summary>The word that opens every line about the way a face is turned.</summary>
    private const string FacingPrefix = "facing";

    /// <summary>The line given for a photograph whose file is not on this computer.</summary>
    internal const string NotReadText = "Not read: the file is not on this computer.";

    /// <summary>The line shown when a correction has been recorded.</summary>
    internal const string CorrectionReport = "Recorded. Calletec chooses the set from this reading.";

    /// <summary>The line shown when a correction is not recorded because photographs are still arriving.</summary>
    internal const string CorrectionRefused = "Photographs are still arriving, so this was not recorded.";

    /// <summary>The line given when the face is turned away or partly covered.</summary>
    private const string FaceUsabilityShortfall =
        "The face is turned away from the camera or partly covered, and a likeness is built from a face in full view.";

    /// <summary>The line given when no face was found to measure.</summary>
    internal const string BuiltFromAFaceText = "A likeness is built from a face.";

    /// <summary>The line a photograph with more or fewer faces than a likeness needs is said to need.</summary>
    internal const string ExactlyOneFaceText = "A likeness needs exactly one face in the frame.";

    /// <summary>How the look of a photograph that does not join the set is said to fill up.</summary>
    internal const string LookFullWord = "Enough of this look";

    /// <summary>Why the look of a photograph that does not join the set is already filled.</summary>
    internal const string LookFullReason =
        "Its look already had its share of the set, so a picture of another look took the place.";

    /// <summary>How a photograph that does not join the set is said to fall out of it.</summary>
    internal const string SetAsideWord = "Set aside";

    /// <summary>How a photograph behind the one the set keeps is said to be.</summary>
    internal const string TooAlikeWord = "Too alike";

    /// <summary>How a photograph left over because its framing is filled is said to be.</summary>
    internal const string KindFullWord = "Kind full";

    /// <summary>
    /// The review of one photograph against one set assembly: its standing, the measured checks,
    /// the notes on it, and the advice on it.
    /// </summary>
    internal static PhotographVerdict For(DraftImage image, PhotographSetReading set)
    {
        ArgumentNullException.ThrowIfNull(image);

        return For(image, set, image.WillTrain, image.Choice != OwnerChoice.Unset);
    }

    /// <summary>
    /// The review of one photograph for a set Calletec is reading as <paramref name="set"/> said
    /// to be: <paramref name="willTrain"/> and <paramref name="ownerRuled"/> are how that set is
    /// put against what the sources say, which is not the sources' own record because a source
    /// Calletec could not read has none.
    /// </summary>
    internal static PhotographVerdict For(
        DraftImage image,
        PhotographSetReading set,
        bool willTrain,
        bool ownerRuled)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(set);

        var resolution = Measurement(image.Evaluation.Criteria, "resolution");
        var faceSize = Measurement(image.Evaluation.Criteria, "faceSize");
        var implied = ShortSideOwed(image, resolution, faceSize);

        return new PhotographVerdict(
            CardFor(image, willTrain, set.Detail, ownerRuled),
            ChecksOf(image, resolution, faceSize, implied),
            BringsToTheSet(image, set),
            PhotographTipText.Advised(image, set.Detail),
            PhotographTipText.AdviceLine(image, set.Detail),
            FaceOf(image, resolution, faceSize, implied),
            RulerOf(resolution),
            image.CanTrain || image.IsMissing ? null : NewLikenessTileViewModel.RefusalWord(image));
    }

    /// <summary>
    /// Every applicable criterion Calletec read off a photograph, labelled and given the reading the
    /// check carries of it; a photograph whose file is missing reads each check as unread.
    /// </summary>
    internal static IReadOnlyList<PhotographCheck> ChecksOf(
        DraftImage image,
        Criterion? resolution,
        Criterion? faceSize,
        double? implied)
    {
        ArgumentNullException.ThrowIfNull(image);

        var criteria = image.Evaluation.Criteria;
        var quality = Measurement(criteria, "faceQuality");

        var checks = new List<PhotographCheck>();
        foreach (var criterion in criteria)
        {
            if (!criterion.Applicable)
            {
                continue;
            }

            var check = criterion.Key switch
            {
                "resolution" => SizeCheck(criterion),
                "faceSize" => FaceCheck(image, criterion, resolution, quality, implied),
                "sharpness" => SharpnessCheck(criterion),
                "singleFace" => OneFaceCheck(criterion),
                "format" => FormatCheck(criterion),
                "aspect" => ShapeCheck(criterion),
                "textOverlay" => TextCheck(criterion),
                "readable" => new PhotographCheck(
                    criterion.Key,
                    UnreadableLabel,
                    PhotographReading.Refused,
                    new PhotographTipCard(UnreadableLabel, [new PhotographLine(UnreadableText, PhotographTone.Plain)])),
                _ => null,
            };

            if (check is not null)
            {
                checks.Add(image.IsMissing
                    ? check with
                    {
                        Reading = PhotographReading.Unread,
                        Tip = new PhotographTipCard(check.Label, [new PhotographLine(NotReadText, PhotographTone.Plain)]),
                    }
                    : check);
            }
        }

        return checks;
    }

    /// <summary>Whether the photograph is large enough on its short side.</summary>
    private static PhotographCheck SizeCheck(Criterion size)
    {
        var reading = ReadingOf(size);
        var lines = new List<PhotographLine>
        {
            new($"On the short side, drawn as the ruler on the photograph. {Wanted(size, here: true)}", PhotographTone.Plain),
        };
        switch (reading)
        {
            case PhotographReading.BelowIdeal:
                lines.Add(new PhotographLine(LargerOriginalText, PhotographTone.Advice));
                break;
            case PhotographReading.Refused:
                lines.Add(new PhotographLine(
                    "Add its larger original and Calletec will use it.",
                    PhotographTone.Advice));
                break;
        }

        return new PhotographCheck(
            size.Key,
            SizeLabel,
            reading,
            new PhotographTipCard($"{SizeLabel} {Value(size.Actual)} px", lines));
    }

    /// <summary>The size of the face in the frame, read below ideal where the face is not in full view.</summary>
    private static PhotographCheck FaceCheck(
        DraftImage image,
        Criterion faceSize,
        Criterion? resolution,
        Criterion? quality,
        double? implied)
    {
        var (reading, card, _, _) = FaceBySize(image, faceSize, resolution, quality, implied);

        // A face large enough that is turned away or partly covered still falls short of the ideal.
        if (reading == PhotographReading.Met && quality is { Applicable: true, MeetsIdeal: false })
        {
            reading = PhotographReading.BelowIdeal;
        }

        return new PhotographCheck(faceSize.Key, FaceLabel, reading, card);
    }

    /// <summary>How sharp the photograph is, against the sharpness wanted.</summary>
    private static PhotographCheck SharpnessCheck(Criterion sharpness)
    {
        var reading = ReadingOf(sharpness);
        var lines = new List<PhotographLine>
        {
            new(Wanted(sharpness, here: false), PhotographTone.Plain),
        };
        if (reading == PhotographReading.BelowIdeal)
        {
            lines.Add(new PhotographLine(SharperShotText, PhotographTone.Advice));
        }

        return new PhotographCheck(
            sharpness.Key,
            SharpnessLabel,
            reading,
            new PhotographTipCard($"{SharpnessLabel} {Value(sharpness.Actual)}", lines));
    }

    /// <summary>Whether the photograph holds exactly one face.</summary>
    private static PhotographCheck OneFaceCheck(Criterion single)
    {
        var label = Number(single.Actual) switch
        {
            1 => "One face",
            0 => "No face",
            2 => "Two faces",
            { } count => $"{count:0} faces",
            null => "One face",
        };

        return new PhotographCheck(
            single.Key,
            label,
            ReadingOf(single),
            new PhotographTipCard(label, [new PhotographLine(ExactlyOneFaceText, PhotographTone.Plain)]));
    }

    /// <summary>Whether the file is saved in a format Calletec trains on.</summary>
    private static PhotographCheck FormatCheck(Criterion format)
    {
        var saved = format.Actual is { Kind: CriterionValueKind.Text, TextValue: { Length: > 0 } text }
            ? text
            : FormatLabel;
        var reading = ReadingOf(format);

        var because = reading switch
        {
            PhotographReading.Met => $"A {Value(format.Ideal)} original is wanted.",
            PhotographReading.BelowIdeal => $"Saved as {saved}, where a {Value(format.Ideal)} original is wanted.",
            _ => $"Saved as {saved}, which Calletec cannot train on.",
        };

        return new PhotographCheck(
            format.Key,
            saved,
            reading,
            new PhotographTipCard(saved, [new PhotographLine(because, PhotographTone.Plain)]));
    }

    /// <summary>How uneven the frame's shape is, against the proportion wanted.</summary>
    private static PhotographCheck ShapeCheck(Criterion aspect)
    {
        var reading = ReadingOf(aspect);
        var shape = AspectShape(Number(aspect.Actual));
        var text = reading switch
        {
            PhotographReading.Refused =>
                $"{shape}. Calletec can train on {Value(aspect.Min)} or less.",
            _ => $"{shape}. {Value(aspect.Ideal)} or less wanted.",
        };
        return new PhotographCheck(
            aspect.Key,
            ShapeLabel,
            reading,
            new PhotographTipCard($"{ShapeLabel} {Value(aspect.Actual)}", [new PhotographLine(text, PhotographTone.Plain)]));
    }

    /// <summary>Whether a caption or watermark is on the photograph.</summary>
    private static PhotographCheck TextCheck(Criterion text)
    {
        var reading = ReadingOf(text);
        var met = reading == PhotographReading.Met;
        var label = met ? "No text" : "Text on it";
        return new PhotographCheck(
            text.Key,
            label,
            reading,
            new PhotographTipCard(label, [new PhotographLine(met ? "No caption or watermark on it." : CaptionOnItText, PhotographTone.Plain)]));
    }

    /// <summary>What the measure wants for this photograph, in the user's own words.</summary>
    private static string Wanted(Criterion criterion, bool here)
    {
        if (!criterion.MeetsMin)
        {
            return $"Under the {Value(criterion.Min)} Calletec can train on.";
        }

        return $"{Value(criterion.Ideal)} wanted{(here ? " here" : string.Empty)}.";
    }

    /// <summary>
    /// The size the short side would have to reach for the size and face checks to meet what they
    /// ask, or <see langword="null"/> where neither falls short.
    /// </summary>
    internal static double? ShortSideOwed(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var criteria = image.Evaluation.Criteria;
        return ShortSideOwed(
            image,
            Measurement(criteria, "resolution"),
            Measurement(criteria, "faceSize"));
    }

    /// <summary>The size the short side would have to reach, named only when it is larger.</summary>
    private static double? ShortSideOwed(DraftImage image, Criterion? resolution, Criterion? faceSize)
    {
        var analysis = image.Analysis;
        if (analysis.Width <= 0 || analysis.Height <= 0)
        {
            return null;
        }

        // The larger of the growths the size check and the face check ask for.
        if (Enlargement(Growth(resolution), Growth(faceSize)) is not { } growth)
        {
            return null;
        }

        return Math.Min(analysis.Width, analysis.Height) * growth;
    }

    /// <summary>
    /// The reading and the card of the face in the photograph — <see langword="null"/> where the
    /// photograph has no applicable face check.
    /// </summary>
    internal static PhotographFace? FaceOf(
        DraftImage image,
        Criterion? resolution,
        Criterion? faceSize,
        double? implied)
    {
        ArgumentNullException.ThrowIfNull(image);

        if (faceSize is null)
        {
            return null;
        }

        var criteria = image.Evaluation.Criteria;
        var quality = Measurement(criteria, "faceQuality");
        if (image.IsMissing)
        {
            return new PhotographFace(
                PhotographReading.Unread,
                new PhotographTipCard(FaceLabel, [new PhotographLine(NotReadText, PhotographTone.Plain)]),
                null,
                0);
        }

        // A photograph with too many faces has no single face to read off.
        var single = Measurement(criteria, "singleFace");
        if (single is { Applicable: true, MeetsMin: false }
            && Number(single.Actual) is { } counted and > 1)
        {
            var countWord = counted switch
            {
                2 => "Two faces",
                _ => $"{Value(single.Actual)} faces",
            };
            return new PhotographFace(
                PhotographReading.Refused,
                new PhotographTipCard(
                    countWord,
                    [new PhotographLine(ExactlyOneFaceText, PhotographTone.Plain)]),
                null,
                0);
        }

        if (!faceSize.Applicable)
        {
            return null;
        }

        var (reading, card, box, fraction) =
            FaceBySize(image, faceSize, resolution, quality, implied);
        return new PhotographFace(reading, card, box, fraction);
    }

    /// <summary>The reading, the card, the size text and the share of the wanted size of a face.</summary>
    private static (PhotographReading Reading, PhotographTipCard Card, string? Where, double Fraction) FaceBySize(
        DraftImage image,
        Criterion faceSize,
        Criterion? resolution,
        Criterion? quality,
        double? implied)
    {
        var lines = new List<PhotographLine>();
        string where;
        var reading = PhotographReading.Met;
        string? faceText = null;
        var wantedFraction = 0.0;

        if (faceSize.Note == "no face detected")
        {
            where = "No face";
            reading = PhotographReading.Refused;
            lines.Add(new PhotographLine(NoFaceFoundText, PhotographTone.Plain));
        }
        else
        {
            where = $"{FaceLabel} {Value(faceSize.Actual)} px across";
            var inShot = ShotWord(image.Evaluation.FramingClass) is { } shot ? $" in a {shot}" : string.Empty;

            if (!faceSize.MeetsMin)
            {
                reading = PhotographReading.Refused;
                lines.Add(new PhotographLine($"Under the {Value(faceSize.Min)} Calletec can train on.", PhotographTone.Plain));
                lines.Add(new PhotographLine(FaceGrowth(faceSize, resolution, implied), PhotographTone.Advice));
            }
            else if (faceSize.MeetsIdeal)
            {
                lines.Add(new PhotographLine(
                    $"{Value(faceSize.Ideal)} wanted{inShot}. It is enough.",
                    PhotographTone.Plain));
            }
            else
            {
                reading = PhotographReading.BelowIdeal;
                lines.Add(new PhotographLine($"{Value(faceSize.Ideal)} wanted{inShot}.", PhotographTone.Plain));
                lines.Add(new PhotographLine(FaceGrowth(faceSize, resolution, implied), PhotographTone.Advice));
                faceText = $"{FaceLabel} {Value(faceSize.Actual)} of {Value(faceSize.Ideal)} px";
                wantedFraction = Number(faceSize.Actual) is { } measuredSide
                        && Number(faceSize.Ideal) is { } wantedSide and > 0
                    ? Math.Clamp(measuredSide / wantedSide, 0, 1)
                    : 0;
            }
        }

        if (quality is { Applicable: true, MeetsIdeal: false })
        {
            lines.Add(new PhotographLine(FaceUsabilityShortfall, PhotographTone.Advice));
        }

        return (reading, new PhotographTipCard(where, lines), faceText, wantedFraction);
    }

    /// <summary>
    /// The ruler of the size check — the size reached and the size it is measured against —
    /// or <see langword="null"/> until the size has been measured.
    /// </summary>
    internal static PhotographRuler? RulerOf(Criterion? resolution)
    {
        if (resolution is not { Applicable: true }
            || Number(resolution.Actual) is not { } reached
            || reached <= 0
            || Number(Bound(resolution)) is not { } wanted
            || wanted <= 0)
        {
            return null;
        }

        return new PhotographRuler(reached, wanted, ReadingOf(resolution));
    }

    /// <summary>Where a measurement reads against its ideal and its minimum.</summary>
    private static PhotographReading ReadingOf(Criterion criterion)
    {
        if (!criterion.MeetsMin)
        {
            return PhotographReading.Refused;
        }

        return criterion.MeetsIdeal ? PhotographReading.Met : PhotographReading.BelowIdeal;
    }

    /// <summary>The word that names a shot the way a person does — an unclear framing has none.</summary>
    private static string? ShotWord(Framing framing)
    {
        return framing switch
        {
            Framing.Closeup => "close-up",
            Framing.Medium => "medium shot",
            Framing.Full => "full-body shot",
            _ => null,
        };
    }

    /// <summary>
    /// What it would take for the face to reach the size wanted: the frame's own growth where that
    /// covers the face's, else the short side the frame owes, else a general line.
    /// </summary>
    private static string FaceGrowth(Criterion? face, Criterion? resolution, double? implied)
    {
        if (Growth(face) is { } own && Growth(resolution) is { } frame && frame >= own)
        {
            return $"It reaches {Target(face!, here: true)} when the frame does.";
        }

        if (Growth(face) is not null && implied is { } owed)
        {
            var past = resolution is { Applicable: true } && Number(Bound(resolution)) is { } reach && owed > reach
                ? $", past the {Value(Bound(resolution))}"
                : string.Empty;
            return $"That asks the frame for {ShortSide(owed)}px on the short side{past}.";
        }

        return "A larger original of it, or a closer shot, would train better.";
    }

    /// <summary>The review card a photograph is given — its standing and the words the account of it is written in.</summary>
    internal static PhotographCard CardFor(
        DraftImage image,
        bool willTrain,
        SelectionDetail? curation,
        bool ownerRuled)
    {
        ArgumentNullException.ThrowIfNull(image);

        var tip = PhotographTipText.For(image, willTrain, curation, ownerRuled);
        var status = tip.Verdict switch
        {
            PhotographTipVerdict.WillTrain => PhotographStanding.Trains,
            PhotographTipVerdict.SetAside => PhotographStanding.SetAside,
            _ => PhotographStanding.Refused,
        };
        return new PhotographCard(status, tip.Heading, tip.Score, tip.Why, tip.Ask, PathLeaf.Of(image.Path));
    }

    /// <summary>The measured criterion with the given key, if the photograph was measured against it.</summary>
    private static Criterion? Measurement(IReadOnlyList<Criterion> criteria, string key)
    {
        for (var i = 0; i < criteria.Count; i++)
        {
            if (criteria[i].Key == key)
            {
                return criteria[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Where the detected face sits, inside the frame Calletec measured against — <see
    /// langword="null"/> when the frame is not known with it, so there is no face worth drawing.
    /// </summary>
    internal static Rect? FaceBox(DraftImage photograph)
    {
        ArgumentNullException.ThrowIfNull(photograph);

        var measured = photograph.Analysis;
        if (measured.FaceCount <= 0 || measured.Width <= 0 || measured.Height <= 0
            || measured.FaceW <= 0 || measured.FaceH <= 0)
        {
            return null;
        }

        // A face at the origin with no direction was never placed by a measurement.
        if (measured is { FaceX: 0, FaceY: 0, FaceDirection: null })
        {
            return null;
        }

        var box = new Rect(
            measured.FaceX,
            measured.FaceY,
            measured.FaceW,
            measured.FaceH);
        return Placed(box, measured) ? box : null;
    }

    /// <summary>
    /// Every face Calletec measured, each inside the frame it was measured against, in the
    /// measurement's own order, up to the number of faces counted. A photograph measured without
    /// its faces listed holds the one primary face, where <see cref="FaceBox"/> is the whole of
    /// what there is to show.
    /// </summary>
    internal static IReadOnlyList<Rect> FaceBoxes(DraftImage photograph)
    {
        ArgumentNullException.ThrowIfNull(photograph);

        var measured = photograph.Analysis;
        if (measured.Faces is not { Count: > 0 } carried)
        {
            return FaceBox(photograph) is { } single ? [single] : [];
        }

        if (measured.FaceCount <= 0 || measured.Width <= 0 || measured.Height <= 0)
        {
            return [];
        }

        // The face count check decides how many faces are shown; any beyond it are left out.
        var counted = CountedFaces(photograph.Evaluation.Criteria);
        var shown = counted is { } n ? n : measured.FaceCount;

        return [.. carried
            .Take(Math.Max(1, shown))
            .Where(face => face.W > 0 && face.H > 0)
            .Select(face => new Rect(face.X, face.Y, face.W, face.H))
            .Where(box => Placed(box, measured))];
    }

    /// <summary>How many faces the one-face check counted, where it counted any.</summary>
    private static int? CountedFaces(IReadOnlyList<Criterion> criteria)
    {
        return Measurement(criteria, "singleFace") is { Applicable: true } count
                && Number(count.Actual) is { } found
            ? (int)found
            : null;
    }

    /// <summary>Whether a box's centre is inside the frame it was measured against.</summary>
    private static bool Placed(Rect box, ImageAnalysis measured)
    {
        var centre = box.Center;
        return centre.X >= 0 && centre.X <= measured.Width && centre.Y >= 0 && centre.Y <= measured.Height;
    }

    /// <summary>How a framing is named to a person.</summary>
    internal static string FramingText(Framing framing) => framing switch
    {
        Framing.Closeup => "Close-up",
        Framing.Medium => "Medium",
        Framing.Full => "Full body",
        _ => "Unclear",
    };

    /// <summary>What a photograph shows, in the words the correction reads — its framing then its way.</summary>
    internal static string Describe(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var framing = FramingText(image.EffectiveFraming);
        return FacingPhrase(image.EffectiveFacing) is { } facing
            ? $"{framing}, {facing}"
            : framing;
    }

    /// <summary>
    /// The three framings there are, and the five ways a face can be turned, as the picture row
    /// is given them — and which one of each the photograph is.
    /// </summary>
    internal static PhotographCorrection CorrectionFor(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        var shot = Array.IndexOf(Shots, image.EffectiveFraming);
        var facing = image.EffectiveFacing is { } way ? Array.IndexOf(Directions, way) : -1;
        return new PhotographCorrection(
            ShotTraits,
            FacingTraits,
            shot < 0 ? null : ShotTraits[shot],
            facing < 0 ? null : FacingTraits[facing]);
    }

    /// <summary>
    /// The three framing examples, with the framing the photograph is read to be marked — or none
    /// of them, where it is not an example of any.
    /// </summary>
    internal static IReadOnlyList<PhotographFramingExample> FramingsFor(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        var shot = Array.IndexOf(Shots, image.EffectiveFraming);
        return FramingRows[shot < 0 ? FramingRows.Length - 1 : shot];
    }

    /// <summary>The framing a shot is a trait of, or none of them.</summary>
    internal static Framing? FramingOf(PhotographTrait shot)
    {
        var at = IndexOf(ShotTraits, shot);
        return at >= 0 ? Shots[at] : null;
    }

    /// <summary>The direction a way of turning the face is a trait of, or none of them.</summary>
    internal static string? DirectionOf(PhotographTrait? facing)
    {
        var at = facing is null ? -1 : IndexOf(FacingTraits, facing);
        return at >= 0 ? Directions[at] : null;
    }

    /// <summary>One refused criterion, said as a reason the photograph cannot go in.</summary>
    private static string GateSentence(Criterion criterion) => criterion.Key switch
    {
        "resolution" =>
            $"{Value(criterion.Actual)}px on the short side, {Bar(criterion, here: true)}.",
        "sharpness" =>
            $"Sharpness measures {Value(criterion.Actual)}, {Bar(criterion, here: false)}.",
        "aspect" => AspectShortfall(criterion),
        "format" =>
            $"Saved as {Value(criterion.Actual)}, where a {Value(criterion.Ideal)} original is wanted.",
        "textOverlay" => CaptionOnItText,
        "readable" => UnreadableText,
        "faceQuality" => FaceUsabilityShortfall,
        _ => $"{criterion.Label}: {Value(criterion.Actual)}, where {Value(criterion.Ideal)} is wanted.",
    };

    /// <summary>A criterion's position against the bound it falls under, in the user's own words.</summary>
    private static string Bar(Criterion criterion, bool here) => $"under {Target(criterion, here)}";

    /// <summary>The bound a criterion has to reach, in words.</summary>
    private static string Target(Criterion criterion, bool here)
    {
        if (!criterion.MeetsMin)
        {
            return $"the {Value(Bound(criterion))} Calletec can train on";
        }

        return $"the {Value(Bound(criterion))} wanted{(here ? " here" : string.Empty)}";
    }

    /// <summary>The aspect check's reason for keeping a photograph out, with the ratio in it.</summary>
    private static string AspectShortfall(Criterion criterion)
    {
        var shape = AspectShape(Number(criterion.Actual));
        var ratio = Value(criterion.Actual);
        return criterion.MeetsMin
            ? $"{shape}, past the shape wanted at {ratio}, where {Value(criterion.Ideal)} or less is wanted."
            : $"{shape}, past what Calletec can train on at {ratio}, where {Value(criterion.Min)} or less is wanted.";
    }

    /// <summary>How a frame's shape is named to a person, by how uneven the frame is.</summary>
    private static string AspectShape(double? ratio) => ratio switch
    {
        // A frame a little past square is still called square.
        null => "The frame shape",
        <= SquareAspectMaxRatio => "A square frame",
        <= 1.9 => "A natural frame shape",
        <= 2.6 => "A long frame",
        _ => "An extreme frame",
    };

    /// <summary>The bound a criterion fails against, or the one it is measured to reach.</summary>
    private static CriterionValue? Bound(Criterion criterion)
        => criterion.MeetsMin ? criterion.Ideal : criterion.Min;

    /// <summary>A size as Calletec writes it, rounded up to a whole pixel.</summary>
    private static string ShortSide(double implied)
        => ((long)Math.Ceiling(implied - 0.000000001d)).ToString(CultureInfo.InvariantCulture);

    /// <summary>The larger of the two growths, where there is one to owe.</summary>
    private static double? Enlargement(double? frame, double? face)
    {
        if (frame is null)
        {
            return face;
        }

        return face is null ? frame : Math.Max(frame.Value, face.Value);
    }

    /// <summary>How many times the measured value has to grow to reach its bound, where it falls short.</summary>
    private static double? Growth(Criterion? criterion)
    {
        if (criterion is not { Applicable: true, MeetsIdeal: false }
            || Number(criterion.Actual) is not { } measured
            || measured <= 0
            || Number(Bound(criterion)) is not { } wanted
            || wanted <= measured)
        {
            return null;
        }

        return wanted / measured;
    }

    /// <summary>The number a value carries, where it carries one rather than words.</summary>
    private static double? Number(CriterionValue value)
        => value.Kind == CriterionValueKind.Number ? value.NumberValue : null;

    /// <summary>
    /// What this photograph brings to the set, in the owner's own terms: the way its face is turned
    /// and how many of the photographs that will train share it, how curation kept or refused it,
    /// and how many others look much like it.
    /// </summary>
    private static List<PhotographNote> BringsToTheSet(DraftImage image, PhotographSetReading set)
    {
        var notes = new List<PhotographNote>();

        // The facing is counted among photographs that will train.
        var facing = Facing(image.EffectiveFacing);
        if (facing is not null)
        {
            notes.Add(new PhotographNote(
                set is { TrainedCount: >= TallyFloor, SameFacingCount: var same } && same * ScarceShare > set.TrainedCount
                    ? $"{facing} That is {same} of the {Photographs(set.TrainedCount)} that will train."
                    : set is { TrainedCount: >= TallyFloor, SameFacingCount: var alike }
                        ? $"{facing} That is {alike} of the {Photographs(set.TrainedCount)} that will train, so it covers an angle the set has few of."
                        : facing));
        }

        if (Curation(set.Detail, image.EffectiveFraming) is { } curation)
        {
            notes.Add(new PhotographNote(curation));
        }

        if (set.LookalikeCount > 0)
        {
            notes.Add(new PhotographNote(set.LookalikeCount == 1
                ? "One other photograph looks much like this one, and this is the better of the two."
                : $"{Count(set.LookalikeCount)} other photographs look much like this one, and this is the best of them."));
        }

        return notes;
    }

    /// <summary>
    /// The first refused measurement, said as a reason the photograph cannot go into a likeness —
    /// or <see langword="null"/> where the photograph is not refused.
    /// </summary>
    internal static string? RefusalLine(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);

        if (image.CanTrain || image.IsMissing)
        {
            return null;
        }

        foreach (var criterion in image.Evaluation.Criteria)
        {
            if (!criterion.Applicable || criterion.MeetsMin)
            {
                continue;
            }

            return criterion.Key switch
            {
                "faceSize" when criterion.Note != "no face detected" =>
                    $"The face is {Value(criterion.Actual)}px across, {Bar(criterion, here: true)}.",
                "singleFace" => ExactlyOneFaceText,
                _ => criterion.Key == "faceSize" ? BuiltFromAFaceText : GateSentence(criterion),
            };
        }

        return null;
    }

    /// <summary>How curation refused the photograph, as the word the review shows it by.</summary>
    internal static string DropWord(SelectionDetail? detail, Framing framing = Framing.Unknown) => detail?.Reason switch
    {
        SelectionReason.SetAsideNearDuplicate => detail.DominatedBy is { } better
            ? $"Too like {PathLeaf.Of(better)}"
            : TooAlikeWord,
        SelectionReason.PlacesFilled => KindFullWordFor(framing),
        SelectionReason.LookFilled => LookFullWord,
        SelectionReason.Unframed => FramingText(Framing.Unknown),
        _ => SetAsideWord,
    };

    /// <summary>How a framing's own box being filled is said as a word in the set.</summary>
    internal static string KindFullWordFor(Framing framing) => framing switch
    {
        Framing.Closeup => "Close-ups full",
        Framing.Medium => "Medium full",
        Framing.Full => "Full body full",
        _ => KindFullWord,
    };

    /// <summary>How a photograph curation kept or refused is kept, in the user's own words.</summary>
    internal static string? CurationLine(SelectionDetail? detail, Framing framing = Framing.Unknown) => Curation(detail, framing);

    /// <summary>How a photograph curation kept or refused is kept, in the user's own words.</summary>
    private static string? Curation(SelectionDetail? detail, Framing framing = Framing.Unknown)
    {
        return detail?.Reason switch
        {
            SelectionReason.KeptForVariety =>
                "Kept for the angle and expression it brings, as the best of its group.",
            SelectionReason.KeptOnScore =>
                "Kept on score, among the best of its framing.",
            SelectionReason.SetAsideNearDuplicate =>
                detail.DominatedBy is { } better
                    ? $"Nearly the same shot as {PathLeaf.Of(better)}, which scored higher."
                    : "Nearly the same shot as one that scored higher.",
            SelectionReason.PlacesFilled => KindFullReason(framing),
            SelectionReason.LookFilled => LookFullReason,
            SelectionReason.Unframed => "No face was measured, so it has no framing group to sit in.",
            _ => null,
        };
    }

    /// <summary>The reason one framing's box is filled, in the user's own words.</summary>
    private static string KindFullReason(Framing framing) => framing switch
    {
        Framing.Closeup => "Its close-ups already had enough better scoring photographs.",
        Framing.Medium => "Its medium shots already had enough better scoring photographs.",
        Framing.Full => "Its full body shots already had enough better scoring photographs.",
        _ => "Its framing already had enough better scoring photographs.",
    };

    /// <summary>Which way a face is turned, in the words the review sentence uses.</summary>
    private static string? FacingPhrase(string? direction)
    {
        return direction switch
        {
            "front" => "facing the camera",
            "left" => "facing left",
            "right" => "facing right",
            "up" => "facing up",
            "down" => "facing down",
            _ => null,
        };
    }

    /// <summary>Which way the face of a photograph is turned, named as an angle the set can track.</summary>
    private static string? FacingLabel(string? direction)
    {
        return FacingPhrase(direction) is not { } phrase
            ? null
            : $"Faces{phrase[FacingPrefix.Length..]}";
    }

    /// <summary>The angle the photograph adds, where it adds one, as a sentence.</summary>
    private static string? Facing(string? direction)
    {
        return FacingLabel(direction) is { } label ? $"{label}." : null;
    }

    // MARK: - Picture rows

    /// <summary>The three framings, as the picture row and the correction name them.</summary>
    internal static readonly IReadOnlyList<PhotographTrait> ShotTraits =
    [
        new PhotographTrait(FramingText(Framing.Closeup)),
        new PhotographTrait(FramingText(Framing.Medium)),
        new PhotographTrait(FramingText(Framing.Full)),
    ];

    /// <summary>The five ways a face can be turned, as the correction names them.</summary>
    internal static readonly IReadOnlyList<PhotographTrait> FacingTraits =
    [
        new PhotographTrait(FacingLabel("front")),
        new PhotographTrait(FacingLabel("left")),
        new PhotographTrait(FacingLabel("right")),
        new PhotographTrait(FacingLabel("up")),
        new PhotographTrait(FacingLabel("down")),
    ];

    /// <summary>The directions a face can be turned, in the order of <see cref="FacingTraits"/>.</summary>
    private static readonly string[] Directions = ["front", "left", "right", "up", "down"];

    /// <summary>The framings, in the order of <see cref="ShotTraits"/>.</summary>
    private static readonly Framing[] Shots = [Framing.Closeup, Framing.Medium, Framing.Full];

    /// <summary>The figure each framing is drawn as, in the order of <see cref="ShotTraits"/>.</summary>
    private static readonly PhotographFramingShape[] ShotShapes =
        [PhotographFramingShape.HeadAndShoulders, PhotographFramingShape.WaistUp, PhotographFramingShape.WholeBody];

    /// <summary>The picture rows with each framing marked, and last the row with none marked.</summary>
    private static readonly IReadOnlyList<PhotographFramingExample>[] FramingRows =
        [Examples(0), Examples(1), Examples(2), Examples(-1)];

    /// <summary>
    /// The picture row's three framings, the slot at <paramref name="marked"/> marked — or none of
    /// them, where the photograph is not an example of a framing.
    /// </summary>
    private static PhotographFramingExample[] Examples(int marked)
    {
        return [.. ShotShapes.Select((shape, at) => new PhotographFramingExample(ShotTraits[at].Text, shape, at == marked))];
    }

    /// <summary>Where a trait sits in a row of traits, or -1 where it is not in it.</summary>
    private static int IndexOf(IReadOnlyList<PhotographTrait> traits, PhotographTrait trait)
    {
        for (var i = 0; i < traits.Count; i++)
        {
            if (traits[i] == trait)
            {
                return i;
            }
        }

        return -1;
    }

    // MARK: - Counting in words

    /// <summary>How a count reads, in words.</summary>
    private static string Count(int howMany) => howMany switch
    {
        2 => "Two",
        3 => "Three",
        _ => howMany.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>How many photographs a count reads as, in words.</summary>
    private static string Photographs(int howMany) =>
        $"{(howMany == 1 ? "1 photograph" : $"{howMany} photographs")}";

    /// <summary>A measured value as a person would read it.</summary>
    private static string Value(CriterionValue value) => CriterionValueFormatter.Format(value);

    /// <summary>Joins interpolated text the one invariant way the review's words are composed in.</summary>
    private static string Compose(ref DefaultInterpolatedStringHandler text)
        => string.Create(CultureInfo.InvariantCulture, ref text);
}
