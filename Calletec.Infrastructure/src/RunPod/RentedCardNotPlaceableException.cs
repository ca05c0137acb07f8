/*
 * A rented run refused because the ticked card is not in stock in any place the run may go. The
 * message carries the card, the pinned places and the places that do stock it as a bracketed wire
 * tail, so the refusal can still be read after it crossed to the app as text; WithoutWire gives
 * the sentence alone.
 */
using System.Text.RegularExpressions;

namespace Calletec.Infrastructure.RunPod;

/// <summary>What a placement refusal's wire tail carries.</summary>
public sealed record RentedCardPlacementLine(string Card, IReadOnlyList<string> PinnedDataCentres, IReadOnlyList<string> StockedElsewhere);

public sealed partial class RentedCardNotPlaceableException : InvalidOperationException
{
    public RentedCardNotPlaceableException(RentedGpuChoice ticked, IReadOnlyList<string> pinned, IReadOnlyList<string> stockedElsewhere)
        : base(Sentence(ticked, pinned, stockedElsewhere))
    {
        Ticked = ticked;
        PinnedDataCentres = pinned;
        StockedElsewhere = stockedElsewhere;
    }

    public RentedGpuChoice Ticked { get; }

    public IReadOnlyList<string> PinnedDataCentres { get; }

    public IReadOnlyList<string> StockedElsewhere { get; }

    /// <summary>The placement facts a refusal's message carries; null when it carries none.</summary>
    public static RentedCardPlacementLine? TryParse(string? message)
    {
        if (message is null || Tail().Match(message) is not { Success: true } match)
            return null;
        return new RentedCardPlacementLine(
            match.Groups["card"].Value,
            Split(match.Groups["pinned"].Value),
            Split(match.Groups["elsewhere"].Value));
    }

    /// <summary>The message without its wire tail.</summary>
    public static string WithoutWire(string? message) => message is null ? string.Empty : Tail().Replace(message, string.Empty);

    private static string Sentence(RentedGpuChoice ticked, IReadOnlyList<string> pinned, IReadOnlyList<string> elsewhere)
    {
        ArgumentNullException.ThrowIfNull(ticked);
        ArgumentNullException.ThrowIfNull(pinned);
        ArgumentNullException.ThrowIfNull(elsewhere);
        var said = $"RunPod has no {ticked.Card} in stock in the places this run may go, so it was not sent.";
        if (elsewhere.Count > 0)
            said += " It is in stock in " + string.Join(", ", elsewhere) + ".";
        return said + $" [placement card={Escape(ticked.Card)}|pinned={string.Join(',', pinned)}|elsewhere={string.Join(',', elsewhere)}]";
    }

    private static string Escape(string text) => text.Replace("|", "/", StringComparison.Ordinal).Replace("]", ")", StringComparison.Ordinal);

    private static IReadOnlyList<string> Split(string list) =>
        list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [GeneratedRegex(@" ?\[placement card=(?<card>[^|\]]*)\|pinned=(?<pinned>[^|\]]*)\|elsewhere=(?<elsewhere>[^\]]*)\]")]
    private static partial Regex Tail();
}
