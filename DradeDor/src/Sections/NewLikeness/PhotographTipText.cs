/*
 * Builds the short tip shown beside one photograph: a heading, an invariant score, a reason and
 * one advice sentence. For checks whether the file is missing, then whether the photograph is
 * untrainable, and only then uses willTrain. Advised turns the photograph's trainability and
 * curation reason into a recommendation. AdviceLine and Because turn that recommendation into a
 * sentence using PhotographVerdictText.CurationLine. A recommendation is shown only when it
 * disagrees with the actual outcome; otherwise the tip falls back to the ask for a larger
 * original.
 */
using System.Globalization;
using DradeDor.Controls;
using DradeDor.Wizard;
using Calletec.Core.Evaluation;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The words behind <see cref="PhotographTip"/>.
/// </summary>
internal static class PhotographTipText
{
    /// <summary>
    /// Each heading pairs with one PhotographTipVerdict value in For.
    /// </summary>
    internal const string WillTrainHeading = "Will train";
    internal const string SetAsideHeading = "Set aside";
    internal const string WillNotTrainHeading = "Will not train";

    /// <summary>The one refusal that needs none from the engine, because the owner made it himself.</summary>
    internal const string OwnerSetItAsideText = "You set it aside.";

    /// <summary>
    /// SmallAsk goes on photographs that soft-arrived but still train; TooSmallAsk goes only on
    /// refused photographs that arrived small.
    /// </summary>
    internal const string SmallAsk = "It is small. Add its larger original if you have one.";
    internal const string TooSmallAsk = "Add its larger original and Calletec will use it.";

    internal const string MissingAdvice = "Its file is not on this computer.";

    /// <summary>
    /// Because completes these openings with a colon and the curation line, or with a full stop
    /// when there is no line.
    /// </summary>
    internal const string SetAsideAdviceOpening = "Calletec would set it aside";
    internal const string TrainAdviceOpening = "Calletec would train on it";

    /// <summary>What the packet has to say about one photograph.</summary>
    internal static PhotographTip For(DraftImage image, bool willTrain, SelectionDetail curation)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Any owner choice other than Unset counts as a ruling, so SetAsideWhy ignores the
        // curation reason for it.
        return For(image, willTrain, curation, ownerRuled: image.Choice != OwnerChoice.Unset);
    }

    /// <summary>What the packet has to say about one photograph, given whether the owner ruled on it.</summary>
    internal static PhotographTip For(
        DraftImage image,
        bool willTrain,
        SelectionDetail curation,
        bool ownerRuled)
    {
        ArgumentNullException.ThrowIfNull(image);

        // Checked before CanTrain, so a missing file gets the prompt to choose its folder rather
        // than the refusal line.
        if (image.IsMissing)
            return new PhotographTip(
                PhotographTipVerdict.WillNotTrain,
                WillNotTrainHeading,
                null,
                null,
                "Choose its folder again to bring it back, or remove it.");

        // Refused photographs carry no score, because the number line is only built after this
        // check.
        if (!image.CanTrain)
            return new PhotographTip(
                PhotographTipVerdict.WillNotTrain,
                WillNotTrainHeading,
                null,
                PhotographVerdictText.RefusalLine(image),
                NewLikenessViewModel.ArrivedSmall(image) ? TooSmallAsk : null);

        // Invariant culture formats the score the same way whatever the user's regional settings.
        var number = string.Create(CultureInfo.InvariantCulture, $"Score {image.Score}");
        var suggestsLarger = NewLikenessViewModel.ArrivedSoft(image) ? SmallAsk : null;
        var advised = Advised(image, curation);

        if (!willTrain)
        {
            var setAsideWhy = SetAsideWhy(ownerRuled, curation, image.EffectiveFraming);
            // Advice shows only when Calletec recommended training a photograph that is set aside.
            // For example, with reason MidSpan Advised returns SetAside, which agrees, so the line
            // falls back to suggestsLarger or null.
            var adviceLine = advised == PhotographChoice.Train ? AdviceLine(image, curation) : suggestsLarger;
            return new PhotographTip(PhotographTipVerdict.SetAside, SetAsideHeading, number, setAsideWhy, adviceLine);
        }

        // This mirrors the set-aside case: a trained photograph shows Calletec's reasoning only
        // when Calletec would have set it aside.
        var did = advised is PhotographChoice.SetAside ? AdviceLine(image, curation) : suggestsLarger;
        return new PhotographTip(PhotographTipVerdict.WillTrain, WillTrainHeading, number, null, did);
    }

    /// <summary>A set aside's why is what did it — its filter reason, when that reason is a judgment — or, when the
    /// owner decided it, the one sentence that is true there.</summary>
    private static string SetAsideWhy(bool ownerRuled, SelectionDetail curation, Calletec.Core.Common.Framing framing)
    {
        // The curation line is used only when the owner did not rule and the reason is one of the
        // passed-over judgments. Every other case, including an empty curation line, reads as the
        // owner's own choice.
        if (!ownerRuled && curation is { } detail && PassedOver(detail.Reason))
        {
            var line = PhotographVerdictText.CurationLine(detail, framing);
            if (!string.IsNullOrEmpty(line)) return line;
        }

        return OwnerSetItAsideText;
    }

    /// <summary>What Calletec recommends for one photograph. Null for a trainable photograph with no curation
    /// detail.</summary>
    internal static PhotographChoice? Advised(DraftImage image, SelectionDetail curation)
    {
        ArgumentNullException.ThrowIfNull(image);
        // AdviceLine depends on this TakeOut result to pick the missing-file or refusal sentence.
        if (!image.CanTrain) return PhotographChoice.TakeOut;
        // With no curation detail there is no recommendation, so AdviceLine falls to its null arm.
        return curation is null ? null
            : PassedOver(curation.Reason) ? PhotographChoice.SetAside : PhotographChoice.Train;
    }

    /// <summary>The one advice sentence for what Calletec recommends.</summary>
    internal static string? AdviceLine(DraftImage image, SelectionDetail curation)
    {
        var advised = Advised(image, curation);
        return advised switch
        {
            PhotographChoice.TakeOut => image.IsMissing ? MissingAdvice : "Calletec will not train on this photograph.",
            PhotographChoice.SetAside => Because(SetAsideAdviceOpening, curation, image.EffectiveFraming),
            PhotographChoice.Train => Because(TrainAdviceOpening, curation, image.EffectiveFraming),
            _ => null,
        };
    }

    /// <summary>Whether there is advice to show for a photograph.</summary>
    internal static bool HasAdvice(DraftImage image, SelectionDetail curation)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A soft arrival always counts as advice, because For then offers SmallAsk. Otherwise
        // advice exists only when Calletec would set the photograph aside.
        if (image.CanTrain)
            return NewLikenessViewModel.ArrivedSoft(image) ? true : Advised(image, curation) is PhotographChoice.SetAside;

        // Untrainable photographs report no advice here.
        return false;
    }

    /// <summary>The five reasons for which a photograph was passed over in selection.</summary>
    private static bool PassedOver(SelectionReason reason) => reason is
        SelectionReason.SetAsideNearDuplicate
            or SelectionReason.BelowMinimum
            or SelectionReason.Unframed
            or SelectionReason.PlacesFilled
            or SelectionReason.LookFilled;

    /// <summary>The opening followed by the curation line, or the opening alone when there is none.</summary>
    private static string Because(string opening, SelectionDetail curation, Calletec.Core.Common.Framing framing)
    {
        var line = PhotographVerdictText.CurationLine(curation, framing);
        // With no curation line, the result is just, for example, "Calletec would train on it."
        if (string.IsNullOrEmpty(line)) return opening + ".";
        var invariant = CultureInfo.InvariantCulture;
        // The first letter is lowercased so the line reads on after the colon; a line "The light…"
        // becomes "…: the light…".
        return string.Create(invariant, $"{opening}: {char.ToLowerInvariant(line[0])}{line[1..]}");
    }
}

/// <summary>
/// What the whole set modelled for one photograph: its selection detail, the trained count, the photographs
/// facing the same way, and its lookalikes.
/// </summary>
internal sealed record PhotographSetReading(
    SelectionDetail? Detail = null,
    int TrainedCount = 0,
    int SameFacingCount = 0,
    int LookalikeCount = 0);
