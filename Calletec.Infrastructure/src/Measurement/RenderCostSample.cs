/*
 * Immutable record whose required properties must all be set in the object initializer, and whose
 * value equality compares every property, including the optional session id and ordinal.
 */
namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// A single render-cost observation: one submission to one target and how
/// long it took.
/// </summary>
public sealed record RenderCostSample
{
	/// <summary>
	/// Where the sample was taken: the engine that ran, or the target the
	/// render was submitted through.
	/// </summary>
	public required string Source { get; init; }

	/// <summary>
	/// The size name, carried verbatim as the operator typed it.
	/// </summary>
	public required string SizeName { get; init; }

	/// <summary>The shape key.</summary>
	public required string ShapeName { get; init; }

	public required RenderCostKind Kind { get; init; }

	/// <summary>
	/// Elapsed time as a double, so fractions of a second are kept; nothing here checks its range,
	/// so zero or negative values are accepted.
	/// </summary>
	public required double Seconds { get; init; }

	/// <summary>
	/// DateTimeOffset keeps whatever offset it is given; nothing here converts it to UTC.
	/// </summary>
	public required DateTimeOffset ObservedUtc { get; init; }

	/// <summary>
	/// The session id, when this sample produced one; otherwise absent.
	/// </summary>
	public string? SittingId { get; init; }

	/// <summary>
	/// Zero-based position in the sequence, when this sample carries one;
	/// otherwise absent.
	/// </summary>
	public int? ChunkOrdinal { get; init; }
}
