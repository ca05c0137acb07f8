/*
 * The chosen-versions history: each time a training run's checkpoint is chosen (by the crown's
 * recommendation or the owner's pick), one record is kept of it. The history is what the trained
 * runs, the likeness registry and the identity store read; Current is the last record written.
 */
namespace DradeDor.Likeness;

/// <summary>One chosen checkpoint of one training run.</summary>
public sealed record ChosenVersionRecord
{
	public DateTimeOffset ChosenUtc { get; init; }
	public string CheckpointPath { get; init; } = string.Empty;
	public string? LikenessName { get; init; }
	public string? LikenessId { get; init; }
	public string? ProjectPath { get; init; }
	public string? Trigger { get; init; }
	public bool OwnerPicked { get; init; }
	public string? Descriptor { get; init; }
	public string? BaseModelKey { get; init; }
	public string? ModelRecipeKey { get; init; }
	public IReadOnlyList<string> Candidates { get; init; } = [];
	public IReadOnlyList<string> ArtifactPaths { get; init; } = [];
}

/// <summary>The chosen-versions history and the way a choice is written into it.</summary>
public interface IChosenVersion
{
	/// <summary>Every record written, oldest first.</summary>
	IReadOnlyList<ChosenVersionRecord> History { get; }

	/// <summary>Whether every choice made has reached the journal, so the history is the whole of it.</summary>
	bool HistoryIsWhole { get; }

	/// <summary>The last record written, or null before any.</summary>
	ChosenVersionRecord? Current { get; }

	/// <summary>Raised after the history changed; may come on any thread.</summary>
	event EventHandler? Changed;

	/// <summary>Writes the choice of <paramref name="checkpointPath"/> for the likeness named <paramref name="likenessName"/>.</summary>
	void Choose(string likenessName, string checkpointPath, string? trigger, IReadOnlyList<string> candidates,
		bool ownerPicked, IReadOnlyList<string> artifactPaths, string? descriptor, string? baseModelKey, string? modelRecipeKey);

	/// <summary>Tries again to write choices an earlier write could not land.</summary>
	void RetryUnwritten();
}
