using System;

namespace DradeDor.Sections.CloudGpu;

/// <summary>
///     What the wizard and the Cloud GPU section know about what a rented run will cost to start,
///     read off the account.
/// </summary>
/// <remarks>
///     Five honest states. The account can be read and still hold nothing on it, so a zero balance
///     is a <see cref="RunPodCreditState.Read" /> of a number and never an absence posing as one; and
///     the reasons a balance is missing, not asked for yet and asked for but not answered, are
///     told apart by the <see cref="State" />.
/// </remarks>
/// <param name="State">Which of the five this reading is.</param>
/// <param name="BalanceUsd">The balance in US dollars. Present only on a read.</param>
/// <param name="ReadAt">When the reader was asked. Present only on a read.</param>
/// <param name="TheirWords">The reader's own words when refused. Present only on a refusal.</param>
public sealed record RunPodCreditReading(
    RunPodCreditState State,
    decimal? BalanceUsd = null,
    DateTimeOffset? ReadAt = null,
    string? TheirWords = null)
{
    /// <summary>Whether this reading holds a balance RunPod read.</summary>
    public bool IsRead => State == RunPodCreditState.Read;

    /// <summary>The account's balance has not been asked for yet.</summary>
    public static RunPodCreditReading NotRead { get; } =
        new(RunPodCreditState.NotRead);

    /// <summary>No account key is held, so the credit cannot be read.</summary>
    public static RunPodCreditReading NoAccountKey { get; } =
        new(RunPodCreditState.NoAccountKey);

    /// <summary>RunPod did not answer at all.</summary>
    public static RunPodCreditReading Unreachable { get; } =
        new(RunPodCreditState.Unreachable);

    /// <summary>RunPod read the account at this balance, at this moment.</summary>
    public static RunPodCreditReading Read(decimal balanceUsd, DateTimeOffset readAt) =>
        new(RunPodCreditState.Read, balanceUsd, readAt);

    /// <summary>RunPod answered, and said no. Their words are kept, trimmed.</summary>
    public static RunPodCreditReading Refused(string theirWords) =>
        new(RunPodCreditState.Refused,
            TheirWords: string.IsNullOrWhiteSpace(theirWords) ? null : theirWords.Trim());
}
