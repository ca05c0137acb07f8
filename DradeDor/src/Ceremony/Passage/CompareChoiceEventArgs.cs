/*
 * Packs the confirmed pick into three get-only properties, each set once from the matching
 * constructor parameter and never changed afterwards.
 */
using System;

namespace DradeDor.Ceremony.Passage;

/// <summary>
/// Raised when the owner confirms a pick in the compare panel. The champion is one
/// checkpoint either way (<c>CompareEpoch.IsChampion</c> — the zip's
/// <c>is_champion</c> decides); <paramref name="ownerPicked"/> distinguishes the two
/// real grounds: the owner clicked the highlighted card itself, or they named a
/// different epoch explicitly ("or epoch 1, if the owner prefers an earlier
/// checkpoint").
/// </summary>
public sealed class CompareChoiceEventArgs(
    string checkpointPath,
    bool isRecommended,
    bool ownerPicked) : EventArgs
{
    public string CheckpointPath { get; } = checkpointPath;
    /// <summary>
    /// The constructor sets this separately from OwnerPicked, so any combination of the two flags
    /// can arrive.
    /// </summary>
    public bool IsRecommended { get; } = isRecommended;
    public bool OwnerPicked { get; } = ownerPicked;
}
