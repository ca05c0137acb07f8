/*
 * Judges one analysed photograph against the training resolution: each check (readable, size,
 * sharpness, one face, face size, format, shape, caption text, face quality) becomes a Criterion
 * with its least trainable and its ideal value. A photograph failing any minimum is Fail and left
 * out; one meeting every ideal is Ideal. DatasetReadinessEvaluator then reads the whole set
 * against the ReadinessTargets.
 */
using Calletec.Core.Analysis;

namespace Calletec.Core.Evaluation;

/// <summary>The bounds photographs are judged against.</summary>
public static class EvaluationThresholds
{
    /// <summary>The short side a photograph needs, as a share of the training edge, at least and ideally.</summary>
    public const double ResolutionMinShare = 0.5, ResolutionIdealShare = 1.0;

    public const double SharpnessMin = 40, SharpnessIdeal = 100;

    /// <summary>The face's short side in pixels, at least and ideally.</summary>
    public const int FaceMinPixels = 96, FaceIdealPixels = 256;

    /// <summary>The long-to-short side ratio Calletec trains on, at most and ideally.</summary>
    public const double AspectMax = 2.5, AspectIdeal = 1.8;

    public const double FaceQualityMin = 0.3, FaceQualityIdeal = 0.6;

    /// <summary>Face height as a share of the photograph's height from which it is a close-up, a medium shot.</summary>
    public const double CloseupFaceShare = 0.3, MediumFaceShare = 0.12;

    /// <summary>The size under which a photograph that meets the minimum still reads as soft: a third above it.</summary>
    public static int ResolutionSoftForGate(int minimumShortSide) => minimumShortSide + minimumShortSide / 3;
}

/// <summary>Evaluates single photographs.</summary>
public static class ImageEvaluator
{
    /// <summary>The fix token for sharpening a photograph.</summary>
    public const string SharpenFix = "sharpen";

    private static readonly string[] IdealFormats = ["JPEG", "PNG"];

    /// <summary>
    /// Each check becomes a Criterion, and only the applicable ones count. A photograph missing any
    /// applicable minimum is Fail, and one meeting every applicable ideal is Ideal. Its score gives
    /// 1 for an ideal met, 0.5 for a minimum only and 0 otherwise, then scales the average to
    /// 0-100. For example, six applicable checks with four ideals, one minimum only and one failure
    /// score round(100 × 4.5 / 6) = 75, yet the status is Fail and Include is false.
    /// </summary>
    public static ImageEvaluation Evaluate(ImageAnalysis analysis, SubjectClass subject, int trainingResolution)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        // An unreadable photograph gets only the "readable" check, with the analysis error as its
        // note; IdealScore and Include keep their defaults, so it scores 0 and is left out.
        if (!analysis.Ok)
        {
            return new ImageEvaluation
            {
                Path = analysis.Path,
                ThumbPath = analysis.ThumbPath,
                FramingClass = Framing.Unknown,
                Status = EvaluationStatus.Fail,
                Criteria = [new Criterion { Key = "readable", Label = "Readable", Actual = CriterionValue.Bool(false), Min = CriterionValue.Bool(true), Ideal = CriterionValue.Bool(true), Note = analysis.Error }],
            };
        }

        // Face checks (one face, face size, face usability) and framing apply only to these three
        // classes; for any other class those criteria are not applicable and framing is Unknown.
        var faces = subject is SubjectClass.Person or SubjectClass.Woman or SubjectClass.Man;
        // For a training resolution of 1024 the short side must be at least 512 and ideally 1024.
        var minSide = (int)Math.Round(trainingResolution * EvaluationThresholds.ResolutionMinShare);
        var idealSide = (int)Math.Round(trainingResolution * EvaluationThresholds.ResolutionIdealShare);
        var faceSide = Math.Min(analysis.FaceW, analysis.FaceH);
        // Folds the ratio to at least 1, so a portrait at 0.5 and a landscape at 2.0 both read
        // 2.0; a zero or negative aspect reads as square.
        var aspect = analysis.Aspect > 0 ? Math.Max(analysis.Aspect, 1 / analysis.Aspect) : 1;
        // The format check copies the actual format into Min and sets MeetsMin to true, so format
        // can lower the score but never fails a photograph; upper-casing lets "jpeg" meet the
        // ideal.
        var format = (analysis.Format ?? string.Empty).ToUpperInvariant();

        // The order of this list matters: criteria[1] is read below as the sharpness check.
        List<Criterion> criteria =
        [
            AtLeast("resolution", "Size", analysis.ShortSide, minSide, idealSide),
            AtLeast("sharpness", "Sharpness", analysis.Sharpness, EvaluationThresholds.SharpnessMin, EvaluationThresholds.SharpnessIdeal),
            new Criterion
            {
                Key = "singleFace", Label = "One face", Applicable = faces && !analysis.FaceDetectFailed,
                Actual = CriterionValue.Number(analysis.FaceCount), Min = CriterionValue.Number(1), Ideal = CriterionValue.Number(1),
                MeetsMin = analysis.FaceCount == 1, MeetsIdeal = analysis.FaceCount == 1,
            },
            AtLeast("faceSize", "Face", faceSide, EvaluationThresholds.FaceMinPixels, EvaluationThresholds.FaceIdealPixels)
                with { Applicable = faces && analysis.FaceCount == 1 },
            new Criterion
            {
                Key = "format", Label = "Format", Actual = CriterionValue.Text(format), Min = CriterionValue.Text(format),
                Ideal = CriterionValue.Text(IdealFormats[0]), MeetsMin = true, MeetsIdeal = IdealFormats.Contains(format),
            },
            AtMost("aspect", "Shape", Math.Round(aspect, 2), EvaluationThresholds.AspectMax, EvaluationThresholds.AspectIdeal),
            new Criterion
            {
                Key = "textOverlay", Label = "Text on it", Applicable = analysis.HasTextOverlay is not null,
                Actual = CriterionValue.Bool(analysis.HasTextOverlay == true), Min = CriterionValue.Bool(true), Ideal = CriterionValue.Bool(false),
                MeetsMin = true, MeetsIdeal = analysis.HasTextOverlay != true,
            },
            AtLeast("faceQuality", "Face usability", analysis.FaceQuality ?? 0, EvaluationThresholds.FaceQualityMin, EvaluationThresholds.FaceQualityIdeal)
                with { Applicable = faces && analysis.FaceQuality is not null },
        ];

        var applicable = criteria.Where(c => c.Applicable).ToList();
        var status = applicable.All(c => c.MeetsMin)
            ? applicable.All(c => c.MeetsIdeal) ? EvaluationStatus.Ideal : EvaluationStatus.Min
            : EvaluationStatus.Fail;
        // A photograph with no applicable check scores 0 rather than dividing by zero.
        var score = applicable.Count == 0 ? 0
            : (int)Math.Round(100.0 * applicable.Sum(c => c.MeetsIdeal ? 1.0 : c.MeetsMin ? 0.5 : 0) / applicable.Count);
        // This index depends on sharpness staying second in the list above; reordering the list
        // must move it too.
        var sharpness = criteria[1];

        // Sharpening is offered only when sharpness meets its minimum but not its ideal, for
        // example 60 against 40 and 100; Include is true for Ideal and Min.
        return new ImageEvaluation
        {
            Path = analysis.Path,
            ThumbPath = analysis.ThumbPath,
            FramingClass = FramingOf(analysis, faces),
            Status = status,
            IdealScore = score,
            Criteria = criteria,
            AutoFixable = sharpness.MeetsMin && !sharpness.MeetsIdeal ? [SharpenFix] : [],
            Include = status != EvaluationStatus.Fail,
        };
    }

    /// <summary>Whether sharpening is offered: the photograph is sharp enough to train on but short of the ideal.</summary>
    public static bool OffersSharpen(ImageEvaluation? evaluation)
        => evaluation?.Criteria.FirstOrDefault(c => c.Key == "sharpness") is { Applicable: true, MeetsMin: true, MeetsIdeal: false };

    /// <summary>
    /// Framing is set by face height as a share of image height: with a height of 1000, a face 350
    /// high (0.35) is a close-up, 150 high (0.15) is medium, and 100 high (0.10) is full-length.
    /// </summary>
    private static Framing FramingOf(ImageAnalysis analysis, bool faces)
    {
        // Returns Unknown when face checks are off, no face was found or the height is not
        // positive, which also guards the division below.
        if (!faces || analysis.FaceCount < 1 || analysis.Height <= 0) return Framing.Unknown;
        var share = analysis.FaceH / (double)analysis.Height;
        return share >= EvaluationThresholds.CloseupFaceShare ? Framing.Closeup
            : share >= EvaluationThresholds.MediumFaceShare ? Framing.Medium : Framing.Full;
    }

    /// <summary>
    /// Both bounds are inclusive, so a value equal to the minimum or the ideal meets it.
    /// </summary>
    private static Criterion AtLeast(string key, string label, double actual, double min, double ideal) => new()
    {
        Key = key, Label = label, Actual = CriterionValue.Number(actual), Min = CriterionValue.Number(min),
        Ideal = CriterionValue.Number(ideal), MeetsMin = actual >= min, MeetsIdeal = actual >= ideal,
    };

    /// <summary>
    /// The maximum is stored in the Min slot so the review shows it where other minimums go; an
    /// aspect of 2.0 meets 2.5 but misses the ideal 1.8.
    /// </summary>
    private static Criterion AtMost(string key, string label, double actual, double max, double ideal) => new()
    {
        Key = key, Label = label, Actual = CriterionValue.Number(actual), Min = CriterionValue.Number(max),
        Ideal = CriterionValue.Number(ideal), MeetsMin = actual <= max, MeetsIdeal = actual <= ideal,
    };
}

/// <summary>Reads a whole set of evaluated photographs against the targets.</summary>
public static class DatasetReadinessEvaluator
{
    /// <summary>
    /// Only a shortfall below TotalMin blocks training; framing bands below their minimum and a set
    /// above TotalMax only warn.
    /// </summary>
    public static DatasetReadiness Evaluate(
        IEnumerable<(ImageEvaluation Evaluation, ImageAnalysis Analysis)> images, ReadinessTargets? targets = null)
    {
        ArgumentNullException.ThrowIfNull(images);
        targets ??= ReadinessTargets.Default;
        // Both conditions are needed: a photograph marked Include still does not count if its
        // status is Fail.
        var accepted = images.Where(i => i.Evaluation.Include && i.Evaluation.Status != EvaluationStatus.Fail).ToList();

        var counts = new CompositionCounts
        {
            Closeup = accepted.Count(i => i.Evaluation.FramingClass == Framing.Closeup),
            Medium = accepted.Count(i => i.Evaluation.FramingClass == Framing.Medium),
            Full = accepted.Count(i => i.Evaluation.FramingClass == Framing.Full),
            Unknown = accepted.Count(i => i.Evaluation.FramingClass == Framing.Unknown),
        };

        var blocking = new List<string>();
        if (accepted.Count < targets.TotalMin)
        {
            // With 17 accepted and TotalMin 20 this writes "Add 3 more usable photographs: at
            // least 20 are needed."; with 19 it uses the singular.
            var more = targets.TotalMin - accepted.Count;
            blocking.Add(string.Create(CultureInfo.InvariantCulture,
                $"Add {more} more usable photograph{(more == 1 ? "" : "s")}: at least {targets.TotalMin} are needed."));
        }

        var warnings = new List<string>();
        // Only the lower end of each band is checked here, so too many of one framing raises no
        // warning.
        Short(warnings, "close-ups", counts.Closeup, targets.Closeup);
        Short(warnings, "medium shots", counts.Medium, targets.Medium);
        Short(warnings, "full-length shots", counts.Full, targets.Full);
        if (accepted.Count > targets.TotalMax)
            warnings.Add(string.Create(CultureInfo.InvariantCulture, $"More than {targets.TotalMax} photographs makes training longer without a closer likeness."));

        // PhashDiversity counts exactly distinct hash strings, not near-duplicates, and LookCount
        // counts distinct non-null looks; OverallScore is the rounded mean of the accepted
        // photographs' scores, or 0 when none are accepted.
        return new DatasetReadiness
        {
            CompositionCounts = counts,
            Targets = targets,
            AcceptedCount = accepted.Count,
            OverallScore = accepted.Count == 0 ? 0 : (int)Math.Round(accepted.Average(i => i.Evaluation.IdealScore)),
            PhashDiversity = accepted.Select(i => i.Analysis.Phash).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.Ordinal).Count(),
            BlockingIssues = blocking,
            Warnings = warnings,
            ReadyToTrain = blocking.Count == 0,
            LookCount = accepted.Select(i => i.Analysis.Look).Where(l => l is not null).Distinct(StringComparer.Ordinal).Count(),
        };
    }

    private static void Short(List<string> warnings, string what, int count, IReadOnlyList<int> band)
    {
        // An empty band yields no warning instead of failing on band[0].
        if (band.Count > 0 && count < band[0])
            warnings.Add(string.Create(CultureInfo.InvariantCulture, $"{count} {what}; {band[0]} or more work best."));
    }
}
