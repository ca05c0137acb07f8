/*
 * The preparation passes' small types: what the pass may do (the pass on this computer decides
 * repair and close-up crop), which photographs it covers, each step it reports, what it did, and
 * the failure that carries what was done before it.
 */
using Calletec.Core.Licensing.Features;
using DradeDor.Licensing;

namespace DradeDor.Wizard;

/// <summary>What a preparation pass may do.</summary>
public sealed record PreparationPermissions(bool MayRepair, bool MayCrop)
{
    /// <summary>
    /// Repair needs the "repair everything" feature and a place for repaired copies; a close-up
    /// crop needs its own feature. With no watch, everything is open.
    /// </summary>
    public static PreparationPermissions For(IEntitlementWatch? entitlements, IDatasetFixService fixer)
    {
        ArgumentNullException.ThrowIfNull(fixer);
        bool Open(string feature) => entitlements?.ForFeature(feature).IsAvailable ?? true;
        return new PreparationPermissions(Open(FeatureId.RepairAll) && fixer.RepairRoot is not null, Open(FeatureId.CropCloseup));
    }
}

/// <summary>The photographs a preparation pass covers: the whole set, or the named ones.</summary>
public sealed class PreparationScope
{
    private readonly string[]? _paths;

    private PreparationScope(string[]? paths) => _paths = paths;

    public static PreparationScope WholeSet { get; } = new(null);

    public static PreparationScope Of(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return new PreparationScope([.. paths]);
    }

    /// <summary>The paths in scope as a set that can grow, or null for the whole set.</summary>
    public HashSet<string>? ToWorkingSet(bool foldCase) =>
        _paths is null
            ? null
            : new HashSet<string>(_paths, foldCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
}

/// <summary>One step of a preparation pass, with its percentage.</summary>
public sealed record PreparationStep(string Message, double Percent);

/// <summary>What a preparation run did.</summary>
public sealed record PreparationOutcome(int Repaired, int Cropped, bool NothingLeft, int Declined);

/// <summary>A preparation run failed; <see cref="Outcome"/> is what it did before.</summary>
public sealed class DatasetPreparationException : Exception
{
    public DatasetPreparationException(PreparationOutcome outcome, Exception inner)
        : base(inner?.Message, inner)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        Outcome = outcome;
    }

    public PreparationOutcome Outcome { get; }
}
