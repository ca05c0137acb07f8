/*
 * Immutable pair of pool and card names, validated once at construction so a stored choice never
 * holds a blank name.
 */
namespace Calletec.Infrastructure.RunPod;

using System;

/// <summary>The operator's chosen rented-hardware pool and card.</summary>
public sealed record RentedGpuChoice
{
    /// <summary>Records a pool and a card; neither may be blank.</summary>
    /// <param name="pool">The pool the card is rented from.</param>
    /// <param name="card">The card chosen within the pool.</param>
    public RentedGpuChoice(string pool, string card)
    {
        // Null throws ArgumentNullException; empty or whitespace-only throws ArgumentException.
        // The pool is checked before the card.
        ArgumentException.ThrowIfNullOrWhiteSpace(pool);
        ArgumentException.ThrowIfNullOrWhiteSpace(card);

        Pool = pool;
        Card = card;
    }

    /// <summary>The pool the card is rented from.</summary>
    public string Pool { get; }

    /// <summary>The card chosen within the pool.</summary>
    public string Card { get; }
}
