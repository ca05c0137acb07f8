/*
 * At launch, a hosted service starts a background pass that applies record retention and then
 * deletes stored voices for likenesses whose consent is withdrawn or retired, or that the
 * retirement journal lists. A voice is kept whenever an active consent record still names that id.
 * SetAsideAgreementRetention.Prune separately deletes set-aside upload agreements whose retention
 * has lapsed. Each stage catches its own failures, so one bad record or store stops neither the
 * rest nor the launch. StartAsync returns at once, and StopAsync never waits for the pass.
 */
using DradeDor.Sections.NewLikeness;
using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Journal;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Sections.Retirement;

/// <summary>
/// A set-aside agreement whose retention has lapsed is deleted at the next launch,
/// through the store's <c>DeleteSetAside</c>, taken where launch's housekeeping already is.
/// </summary>
public static class SetAsideAgreementRetention
{
    /// <summary>
    /// Walks every set-aside agreement. Each record is judged and deleted inside its own try, so a
    /// failure only skips that record.
    /// </summary>
    public static void Prune(IUploadAgreementStore agreements, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(agreements);
        foreach (var record in agreements.SetAsideRecords())
        {
            try
            {
                // A record without a set-aside time is never deleted.
                // PicturedConsentRetention.IsPast alone decides whether that time is past
                // retention at the given moment.
                if (record.SetAsideAtUtc is { } setAside
                    && PicturedConsentRetention.IsPast(setAside, now))
                {
                    agreements.DeleteSetAside(record.Name);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // A future-dated detail: the clock is askew, and askew is not grounds to
                // delete anything — the agreement waits for the next launch.
            }
            catch (Exception exception)
                when (exception is IOException
                    or UnauthorizedAccessException or NotSupportedException)
            {
                // One unreadable detail cannot stop the retention of everyone else's.
            }
        }
    }
}

/// <summary>Launch's retention housekeeping as a startup task: records past their retention are
/// kept to the rule, and voices of likenesses that should be gone are deleted.</summary>
public sealed class RecordRetentionAtLaunchHost : IHostedService
{
    private readonly IRetirementJournal _journal;
    private readonly IUploadAgreementStore _agreements;
    private readonly IPicturedConsentStore _consent;
    private readonly TimeProvider _clock;
    /// <summary>
    /// When this is null, the voice pass does nothing, because it has no paths to delete from.
    /// </summary>
    private readonly IAppDataPaths? _paths;
    /// <summary>
    /// Starts as an already-completed task, so StartupTask can be awaited even before StartAsync
    /// runs.
    /// </summary>
    private Task _startup = Task.CompletedTask;

    public RecordRetentionAtLaunchHost(
        IRetirementJournal journal,
        IUploadAgreementStore agreements,
        IPicturedConsentStore consent = null!,
        TimeProvider? clock = null,
        IAppDataPaths? paths = null)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(agreements);
        _journal = journal;
        _agreements = agreements;
        _consent = consent;
        // Falls back to the system clock. Passing a TimeProvider fixes the "now" that retention is
        // measured against.
        _clock = clock ?? TimeProvider.System;
        _paths = paths;
    }

    /// <summary>The pass in flight, for tests only.</summary>
    internal Task StartupTask => _startup;

    /// <summary>
    /// Starts immediately and does not hold backend readiness hostage on an offline-only operation.
    /// It is still hosted, so process shutdown owns the task through the host lifetime instead of
    /// relying on a window's disposable UI lifetime.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Shutdown deliberately does not cancel this extremely brief offline housekeeping pass.
        // Starting must also not flip the observable "startup finished" state synchronously:
        // launch work that wakes the UI thread would make a stalled main loop look falsely ready.
        _startup = Task.Run(Keep, CancellationToken.None);
        // Returns before the pass finishes, so host startup never waits on it.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does not await _startup, so shutdown can finish while the pass is still running.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private void Keep()
    {
        try
        {
            RecordRetention.Keep(_journal, _consent, _agreements, _clock);
        }
        // Retention is housekeeping around a lookup that answers the question correctly anyway:
        // a removed record simply is not found, and printing stays impossible. Failing every
        // launch over it would be worse than waiting for the next one.
        catch (Exception)
        {
        }
        // Runs whether or not retention threw, so voice cleanup still gets its turn.
        DeleteVoicesThatShouldBeGone();
    }

    private void DeleteVoicesThatShouldBeGone()
    {
        if (_paths == null)
        {
            return;
        }

        // Ordinal sets collapse an id listed by several records or sources into one entry. The
        // sorted set also makes deletion order the same on every launch.
        var present = new SortedSet<string>(StringComparer.Ordinal);
        var active = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // A null consent store counts as having no records.
            foreach (var record in _consent?.List() ?? [])
            {
                // A record with neither a withdrawn nor a retired time marks its id active; any
                // other record makes the id a candidate. If one id has one active record and one
                // withdrawn record, it lands in both sets, and the active check below keeps its
                // voice.
                if (record is { WithdrawnAtUtc: null, RetiredAtUtc: null })
                {
                    active.Add(record.LikenessId);
                    continue;
                }
                present.Add(record.LikenessId);
            }
        }
        catch (Exception)
        {
            // If consent cannot be listed, the active set would be incomplete, so the pass stops
            // without deleting anything rather than risk a voice that is still claimed.
            return;
        }

        try
        {
            // Journal ids join the candidates. If reading the journal fails, only the candidates
            // taken from consent records are used.
            present.UnionWith(RetiredLikenesses.Read(_journal).Keys);
        }
        catch (Exception)
        {
        }

        foreach (var id in present)
        {
            // An active record always wins over a journal entry or an older withdrawn record for
            // the same id.
            if (active.Contains(id))
            {
                continue;
            }
            try
            {
                // Each deletion gets its own try, so one voice that cannot be deleted does not
                // stop the others.
                LikenessVoice.Delete(_paths, id);
            }
            catch (Exception)
            {
            }
        }
    }
}
