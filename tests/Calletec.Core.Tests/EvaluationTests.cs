/*
 * Checks how one photograph's analysis is evaluated, how a whole set's readiness is judged, how
 * analyses survive the shared JSON options, and how the auto-selector chooses what to keep. Every
 * evaluation case starts from Good, a readable 1200 by 1600 portrait with one face and high
 * sharpness, and changes only the fields under test.
 */
using System.Text.Json;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;

namespace Calletec.Core.Tests;

public class EvaluationTests
{
    /// <summary>
    /// Phash is set to the path, so each photograph in a generated set has its own distinct hash.
    /// </summary>
    private static ImageAnalysis Good(string path = "a.jpg") => new()
    {
        Path = path, Ok = true, Width = 1200, Height = 1600, ShortSide = 1200, Aspect = 0.75, Format = "jpeg",
        Sharpness = 150, FaceCount = 1, FaceW = 400, FaceH = 560, HasTextOverlay = false, FaceQuality = 0.8, Phash = path,
    };

    [Fact]
    public void A_good_close_up_is_ideal_and_included()
    {
        // A 400-pixel-wide face on a 1200-pixel short side is classed as a close-up, and a good
        // one needs no automatic repair.
        var evaluation = ImageEvaluator.Evaluate(Good(), SubjectClass.Person, 1024);
        Assert.Equal((EvaluationStatus.Ideal, Framing.Closeup, true), (evaluation.Status, evaluation.FramingClass, evaluation.Include));
        Assert.Empty(evaluation.AutoFixable);
    }

    /// <summary>
    /// Two faces fail even when sharp, and sharpness 20 fails. Sharpness 60 with one face drops to
    /// the minimum rather than failing.
    /// </summary>
    [Theory]
    [InlineData(2, 150, EvaluationStatus.Fail)]
    [InlineData(1, 20, EvaluationStatus.Fail)]
    [InlineData(1, 60, EvaluationStatus.Min)]
    public void Faces_and_sharpness_set_the_status(int faces, double sharpness, EvaluationStatus status)
        => Assert.Equal(status, ImageEvaluator.Evaluate(Good() with { FaceCount = faces, Sharpness = sharpness }, SubjectClass.Person, 1024).Status);

    [Fact]
    public void A_soft_photograph_is_offered_sharpening_and_an_unreadable_one_fails()
    {
        var soft = ImageEvaluator.Evaluate(Good() with { Sharpness = 60 }, SubjectClass.Person, 1024);
        Assert.True(ImageEvaluator.OffersSharpen(soft));
        Assert.Contains(ImageEvaluator.SharpenFix, soft.AutoFixable);

        // An analysis that could not be read yields exactly one criterion, keyed readable, and is
        // not included.
        var unreadable = ImageEvaluator.Evaluate(new ImageAnalysis { Path = "x", Ok = false, Error = "bad" }, SubjectClass.Person, 1024);
        Assert.Equal(("readable", false), (Assert.Single(unreadable.Criteria).Key, unreadable.Include));
    }

    [Fact]
    public void Readiness_blocks_a_set_below_the_target_count_and_counts_framings()
    {
        // Twenty-five distinct good photographs make a ready set: all accepted, all close-ups, and
        // all distinct by hash. The first five alone fall short of the target count and raise
        // exactly one blocking issue.
        var analyses = Enumerable.Range(0, 25).Select(i => Good($"{i}.jpg")).ToList();
        (ImageEvaluation, ImageAnalysis) Pair(ImageAnalysis a) => (ImageEvaluator.Evaluate(a, SubjectClass.Person, 1024), a);

        var ready = DatasetReadinessEvaluator.Evaluate(analyses.Select(Pair));
        Assert.True(ready.ReadyToTrain);
        Assert.Equal((25, 25, 25), (ready.AcceptedCount, ready.CompositionCounts.Closeup, ready.PhashDiversity));

        var few = DatasetReadinessEvaluator.Evaluate(analyses.Take(5).Select(Pair));
        Assert.False(few.ReadyToTrain);
        Assert.Single(few.BlockingIssues);
    }

    [Fact]
    public void Analyses_round_trip_through_the_shared_json()
    {
        // The JSON uses camelCase names and leaves out sourceVideo when it is not set. The face
        // regions come back equal.
        var analysis = Good() with { Faces = [new FaceRegion(1, 2, 3, 4)], CapturedAt = new DateTime(2026, 1, 2) };
        var json = JsonSerializer.Serialize(analysis, CalletecJson.Options);
        Assert.Contains("\"faceW\":400", json);
        Assert.DoesNotContain("sourceVideo", json);
        Assert.Equal(analysis.Faces, JsonSerializer.Deserialize<ImageAnalysis>(json, CalletecJson.Options)!.Faces);
    }
}

public class AutoSelectTests
{
    private static AutoSelectCandidate C(string path, Framing framing, int score, string phash, bool gates = true, string? look = null)
        => new(path, framing, score, "front", gates, phash, "neutral", look);

    [Fact]
    public void Selector_sets_aside_failures_duplicates_and_overflow_and_keeps_the_best()
    {
        // Working through the candidates: bad fails the gates despite its score of 99. The hash of
        // a-copy differs from a's only in the last digit, so it is set aside as a near duplicate
        // of the higher-scoring a. Then a and b take both close-up places, leaving c with none,
        // and m takes the medium place. That keeps three and sets three aside.
        var targets = new ReadinessTargets { Closeup = [1, 2], Medium = [0, 1], Full = [0, 1], TotalMin = 1, TotalMax = 10 };
        var outcome = DatasetAutoSelector.Select(
        [
            C("a", Framing.Closeup, 90, "ffff000000000000"),
            C("a-copy", Framing.Closeup, 80, "ffff000000000001"),
            C("b", Framing.Closeup, 70, "0000ffff00000000"),
            C("c", Framing.Closeup, 60, "00000000ffff0000"),
            C("bad", Framing.Medium, 99, "000000000000ffff", gates: false),
            C("m", Framing.Medium, 50, "0f0f0f0f0f0f0f0f"),
        ], targets);

        Assert.Equal(["a", "b", "m"], outcome.KeptPaths);
        Assert.Equal(new SelectionDetail(SelectionReason.SetAsideNearDuplicate, "a"), outcome.Reasons["a-copy"]);
        Assert.Equal(SelectionReason.PlacesFilled, outcome.Reasons["c"].Reason);
        Assert.Equal(SelectionReason.BelowMinimum, outcome.Reasons["bad"].Reason);
        Assert.Equal((2, 1, 3), (outcome.Closeup, outcome.Medium, outcome.SetAside));
    }
}
