/*
 * The words and shapes the Pass page is written in: the standing a licence reads as, how its
 * ticket is laid out, the tip a press opens, the formats the ticket's sentences fill, the name of
 * a term, and the plain words for each catalogue feature.
 */
using System.Text;
using Calletec.Core.Licensing.Features;

namespace DradeDor.Licensing;

/// <summary>The standing a licence on this computer reads as.</summary>
public enum PassStanding
{
	/// <summary>No licence here.</summary>
	None,
	/// <summary>A licence whose signature or payload did not hold.</summary>
	NotVerified,
	/// <summary>A licence tied to another computer.</summary>
	AnotherComputer,
	/// <summary>A licence whose term has not begun.</summary>
	NotStarted,
	/// <summary>A running pass.</summary>
	Active,
	/// <summary>An ended pass still in its grace.</summary>
	Grace,
	/// <summary>An ended pass past its grace.</summary>
	Ended,
}

/// <summary>How a pass ticket is laid out.</summary>
public enum PassTicketKind
{
	/// <summary>No pass to show: a name and a tip only.</summary>
	Empty,
	/// <summary>A pass that is running or about to.</summary>
	Live,
	/// <summary>A pass that is spent: ended, in grace, or tied elsewhere.</summary>
	Spent,
}

/// <summary>What a press on a ticket or an unlock row opens: a heading, its lines, a list of
/// items, and a quiet closing sentence.</summary>
public sealed record PassTip(string Heading, IReadOnlyList<string> Lines, IReadOnlyList<string> Items, string QuietText)
{
	public bool HasItems => Items.Count > 0;

	public bool HasQuietText => QuietText.Length > 0;

	/// <summary>A tip of one line and a quiet closing sentence.</summary>
	public static PassTip Of(string heading, string line, string quietText) => new(heading, [line], [], quietText);

	/// <summary>A tip of lines alone.</summary>
	public static PassTip Of(string heading, IReadOnlyList<string> lines) => new(heading, lines, [], string.Empty);
}

/// <summary>The sentences of the Pass page that take a value, parsed once.</summary>
public static class PassFormats
{
	public static readonly CompositeFormat Starts = CompositeFormat.Parse("Starts {0}");
	public static readonly CompositeFormat TipStarts = CompositeFormat.Parse("This pass starts on {0}.");
	public static readonly CompositeFormat Ends = CompositeFormat.Parse("Ends {0}");
	public static readonly CompositeFormat TipEnds = CompositeFormat.Parse("This pass ends on {0}, {1} from now.");
	public static readonly CompositeFormat Ended = CompositeFormat.Parse("Ended {0}");
	public static readonly CompositeFormat TipEnded = CompositeFormat.Parse("This pass ended on {0}.");
	public static readonly CompositeFormat TipGrace = CompositeFormat.Parse("Its features stay open until {0}.");
	public static readonly CompositeFormat DaysLeft = CompositeFormat.Parse("{0} days left");
	public static readonly CompositeFormat TipDaysAway = CompositeFormat.Parse("{0} days");
	public static readonly CompositeFormat SomeFeatures = CompositeFormat.Parse("{0} more features");
}

/// <summary>The name a pass's term goes by.</summary>
public static class PassTermNaming
{
	/// <summary>The name of the term with no end.</summary>
	public const string NoExpiry = "No expiry";

	/// <summary>The term's own name, or <see cref="NoExpiry"/> for a term with no end.</summary>
	public static string Describe(string? termName) => string.IsNullOrWhiteSpace(termName) ? NoExpiry : termName;
}

/// <summary>Plain words for the catalogue's features, as the Pass page speaks them.</summary>
public static class PassCopy
{
	/// <summary>The words for <paramref name="featureId"/>, or null for an id the page does not name.</summary>
	public static string? FeatureWords(string featureId) => featureId switch
	{
		FeatureId.SceneAdapters => "scene styles",
		FeatureId.RepairAll or FeatureId.RepairOne => "repairs",
		FeatureId.CropCloseup => "crops",
		FeatureId.ExpressionReread => "expression rereads",
		FeatureId.TrainingHighFidelity => "high-fidelity training",
		FeatureId.TrainingAdvanced => "advanced settings",
		FeatureId.ModelsUpdate => "model updates",
		_ => null,
	};
}
