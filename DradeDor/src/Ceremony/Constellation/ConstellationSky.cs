/*
 * Hashes a trimmed name into a 64-bit seed, then drives one SplitMix64 generator through a fixed
 * sequence of draws: star count, then each star's position and radius, then every star's twinkle
 * phase. Each position is retried at random until it keeps a minimum distance from the stars
 * already placed, and an ordered grid scan is used if that fails. All randomness passes by ref
 * through one generator, so the number and order of draws decide the result for every name.
 */
using System;
using System.Collections.Generic;

namespace DradeDor.Ceremony.Constellation;

public sealed class ConstellationSky
{
    public const int MaxPoints = 7;
    public const int MinPoints = 3;
    public const double RadiusMin = 1;
    public const double RadiusMax = 2;
    public const double RadiusMid = 1.5;

    private const double Inset = 0.08;
    private const double MinSeparation = 0.11;
    private const int MaxPlacementAttempts = 48;
    private const int FallbackGridSteps = 8;

    public string Name { get; }
    public ulong Seed { get; }
    public IReadOnlyList<StarPoint> Stars { get; }

    private ConstellationSky(string name, ulong seed, IReadOnlyList<StarPoint> stars)
    {
        Name = name;
        Seed = seed;
        Stars = stars;
    }

    /// <summary>Visual-only constellation from agent name. Does not affect read/write side effects.</summary>
    public static ConstellationSky ForName(string name)
    {
        // A null, empty or whitespace name falls back to a fixed seed text, but the stored Name
        // stays the trimmed, possibly empty, string.
        var seedText = (name ?? string.Empty).Trim();
        var seed = Fnv1a64(seedText.Length == 0 ? "\0calletec" : seedText);
        var rng = new SplitMix64(seed);

        // A draw modulo 5 plus 3 gives 3 to 7 stars; for example, a remainder of 4 gives 7.
        var count = MinPoints + (int)(rng.NextUInt64() % (MaxPoints - MinPoints + 1));
        var stars = new StarPoint[count];

        for (var i = 0; i < count; i++)
        {
            var pos = DrawSeparatedPosition(ref rng, stars, i);
            var x = pos.x;
            var y = pos.y;
            // The first star always gets the largest radius and consumes no radius draw.
            var radius = i == 0 ? RadiusMax : PickRadius(ref rng);
            stars[i] = new StarPoint(x, y, radius);
        }

        // Deterministic twinkle phase from seed.
        for (var i = 0; i < count; i++)
        {
            // Phases are drawn only after all positions and radii, so inserting or reordering any
            // draw changes the pattern for every existing name.
            stars[i].Phase = rng.NextUnitDouble();
        }

        return new ConstellationSky(seedText, seed, stars);
    }

    private static (double x, double y) DrawSeparatedPosition(
        ref SplitMix64 rng,
        StarPoint[] stars,
        int index)
    {
        // Each axis spans 0.84, keeping coordinates within [0.08, 0.92).
        var usable = 1 - 2 * Inset;
        double x;
        double y;

        for (var attempt = 0; attempt < MaxPlacementAttempts; attempt++)
        {
            x = Inset + rng.NextUnitDouble() * usable;
            y = Inset + rng.NextUnitDouble() * usable;
            // The first star has nothing to keep clear of, so its first draw is always accepted.
            if (index == 0 || IsSeparated(x, y, stars, index))
            {
                return (x, y);
            }
        }

        // Fallback: deterministic grid fill, still respecting the minimum separation when possible.
        var step = usable / FallbackGridSteps;
        // Scans cell centres row by row, about 0.105 apart, starting at 0.1325, and takes the
        // first one that is far enough from the placed stars.
        for (var row = 0; row < FallbackGridSteps; row++)
        {
            for (var col = 0; col < FallbackGridSteps; col++)
            {
                x = Inset + (col + 0.5) * step;
                y = Inset + (row + 0.5) * step;
                if (index == 0 || IsSeparated(x, y, stars, index))
                {
                    return (x, y);
                }
            }
        }

        throw new InvalidOperationException(
            $"Could not place constellation point {index + 1} with minimum separation ({MinSeparation:P0}).");
    }

    /// <summary>
    /// Only the first count entries are checked, because later slots are not filled yet.
    /// </summary>
    private static bool IsSeparated(double x, double y, StarPoint[] stars, int count)
    {
        var minSq = MinSeparation * MinSeparation;
        for (var i = 0; i < count; i++)
        {
            var dx = x - stars[i].X;
            var dy = y - stars[i].Y;
            // Comparing squared distances gives the same result as comparing distances and avoids
            // a square root.
            if (dx * dx + dy * dy < minSq)
            {
                return false;
            }
        }

        return true;
    }

    private static double PickRadius(ref SplitMix64 rng)
    {
        // Rolls 0 and 1 give the largest radius, 2 and 3 the middle one, and 4 the smallest.
        var roll = rng.NextUInt64() % 5;
        return roll switch
        {
            0 or 1 => RadiusMax,
            2 or 3 => RadiusMid,
            _ => RadiusMin,
        };
    }

    private static ulong Fnv1a64(string text)
    {
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        var hash = offset;
        // FNV-1a applied to the UTF-8 bytes, one byte at a time.
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
        {
            hash ^= b;
            hash *= prime;
        }

        return hash;
    }

    private struct SplitMix64
    {
        private ulong _state;

        public SplitMix64(ulong seed) => _state = seed;

        public ulong NextUInt64()
        {
            _state += 0x9E3779B97F4A7C15UL;
            var z = _state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public double NextUnitDouble()
        {
            // Keeps the top 53 bits and scales them into [0, 1), so the result never reaches 1.
            return (NextUInt64() >> 11) * (1.0 / (1UL << 53));
        }
    }
}
