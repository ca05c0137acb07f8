/*
 * Holds the shared services once and builds a new RetirementViewModel for each library entry, so
 * no panel state carries over from one deletion to the next. The four required services are
 * null-checked when the factory is built. The optional run and work sources are passed through
 * unchanged, and either may be null.
 */
using System;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Sections.Library;

namespace DradeDor.Sections.Retirement;

/// <summary>Supplies a fresh retirement panel model per library entry.</summary>
public sealed class RetirementViewModelFactory(
    IRetirementService retirement,
    IUiDispatcher dispatcher,
    ILikenessLibrary library,
    IMotionSettings motion,
    IRunInFlight? runInFlight = null,
    IWorkInProgress? work = null)
{
    private readonly IRetirementService _retirement = retirement ?? throw new ArgumentNullException(nameof(retirement));
    private readonly IUiDispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    private readonly ILikenessLibrary _library = library ?? throw new ArgumentNullException(nameof(library));
    private readonly IMotionSettings _motion = motion ?? throw new ArgumentNullException(nameof(motion));
    /// <summary>
    /// Handed to the model's run-state parameter; when it is null, the model skips the training-run
    /// block entirely.
    /// </summary>
    private readonly IRunInFlight? _runInFlight = runInFlight;
    private readonly IWorkInProgress? _work = work;

    /// <summary>Creates a model bound to one library entry.</summary>
    public RetirementViewModel Create(LibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The model checks the entry again and keeps its own references to every service, so each
        // call yields an independent panel.
        return new RetirementViewModel(entry, _retirement, _dispatcher, _library, _motion, _runInFlight, _work);
    }
}
