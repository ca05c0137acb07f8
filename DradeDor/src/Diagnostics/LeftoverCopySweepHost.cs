/*
 * At GUI start-up, runs two tidying sweeps on a background task, so the host does not wait for
 * them. The first sweep clears interrupted copies under the scratch folder whether or not a
 * projects root is decided. The second runs only when a root exists and removes leftover copies
 * from it through a marker file in the settings folder. When that second sweep removed anything,
 * one note is added to the job journal. Every step swallows its own exceptions, and StartupTask
 * exposes the background work so a caller can await it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Diagnostics;

/// <summary>
/// Once per install, at the GUI's start-up, deletes the copies of the user's photographs that
/// earlier builds left behind in the projects folder.
/// </summary>
/// <remarks>
/// <para>
/// It is keyed by an install-scoped marker, not by emptiness: the same folder legitimately holds
/// the user's own files after onboarding is done.
/// </para>
/// <para>
/// A failure to record in the journal is absorbed rather than propagated: the sweep is a tidying
/// step, its work has already been done, and a journal fault must never be what makes the GUI fail.
/// </para>
/// </remarks>
public sealed class LeftoverCopySweepHost : IHostedService
{
    private readonly IDataRootStore _roots;
    private readonly IAppDataPaths _paths;
    private readonly IJobJournal _journal;
    private readonly string _scratchRoot;
    private readonly TimeProvider _clock;
    /// <summary>
    /// It starts out completed, so StartupTask can be awaited even when StartAsync skipped the
    /// sweep or never ran.
    /// </summary>
    private Task _startup = Task.CompletedTask;

    public LeftoverCopySweepHost(IDataRootStore roots, IAppDataPaths paths, IJobJournal journal, TimeProvider? clock = null)
        : this(roots, paths, journal, clock, scratchRoot: null)
    {
    }

    /// <param name="scratchRoot">Where the interrupted file copies wrote to; null resolves through <see cref="Path.GetTempPath"/>.</param>
    internal LeftoverCopySweepHost(
        IDataRootStore roots, IAppDataPaths paths, IJobJournal journal, TimeProvider? clock, string? scratchRoot)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(journal);
        _roots = roots;
        _paths = paths;
        _journal = journal;
        // A null clock falls back to the system clock.
        _clock = clock ?? TimeProvider.System;
        // A null scratch root resolves to the temp path once, here, at construction.
        _scratchRoot = scratchRoot ?? Path.GetTempPath();
    }

    internal Task StartupTask => _startup;

    /// <summary>Kept in the settings folder: a per-install fact, and clear of every photograph in the projects folder.</summary>
    internal string MarkerPath => Path.Combine(_paths.Root, "settings", "leftover-copies-swept");

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The worker is never the owner of the data root: writing one entry about another
        // process's answer is not its part.
        if (ThisProcessIsTheWorker())
            return Task.CompletedTask;
        // CancellationToken.None is passed, so the host's start token never cancels the sweep, and
        // StartAsync returns at once.
        _startup = Task.Run(Record, CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private void Record()
    {
        // An empty ProjectsRoot counts as no root, as does a null Current.
        string? projects = _roots.Current?.ProjectsRoot is { Length: > 0 } root ? root : null;

        // The interrupted copies are swept whether or not a root is decided.
        try
        {
            // The current UTC time comes from the injected clock, so a test can fix it.
            PhotographIntake.SweepLeftovers(projects, _scratchRoot, _clock.GetUtcNow().UtcDateTime);
        }
        catch (Exception)
        {
        }

        // Without a root there is no folder to look through, and no marker to write.
        if (projects is null) return;
        LeftoverCopySweep swept;
        try
        {
            // The case-folding flag is passed so the sweep compares paths the way the platform
            // does.
            swept = PhotographCopies.SweepOnce(
                projects, MarkerPath, BackendPhotographReader.PlatformFoldsCase);
        }
        catch (Exception)
        {
            // When the sweep throws, nothing is written to the journal.
            return;
        }
        // When nothing was removed, no journal entry is made.
        if (swept.Removed == 0) return;

        try
        {
            // The first argument is left at its default, and the note's time comes from the same
            // clock.
            _journal.Append(JobJournalEntry.Noted(default, LeftoverCopySweepCopy.Note(swept.Deleted), _clock.GetUtcNow()));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// This is the same test the startup log uses: the worker is the process whose
    /// CALLETEC_TELEMETRY_SERVICE is exactly "calletec.worker", compared ordinally.
    /// </summary>
    private static bool ThisProcessIsTheWorker() =>
        string.Equals(
            Environment.GetEnvironmentVariable("CALLETEC_TELEMETRY_SERVICE"),
            "calletec.worker",
            StringComparison.Ordinal);
}
