/*
 * Tracks in memory which jobs this process has started and not yet seen end. It is fed by journal
 * entries passed to Observe and queried through IsRunningHere, and a single lock guards the map
 * for both.
 */
using Calletec;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// Which jobs this process has running. Kept in memory and never tells a new process anything.
/// Bounded, because ended jobs are forgotten once too many are tracked.
/// </summary>
internal sealed class LocalJobTracker
{
    /// <summary>
    /// Above this count a new submission triggers removal of every ended entry; running entries are
    /// never dropped, so the map can stay larger while most jobs are still running.
    /// </summary>
    private const int MostTracked = 4096;

    private readonly Lock _gate = new();
    /// <summary>
    /// True while a job runs here and false once a terminal state has been seen; a missing key
    /// means unknown, rented or forgotten.
    /// </summary>
    private readonly Dictionary<JobId, bool> _running = new();

    public void Observe(JobJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        lock (_gate)
        {
            switch (entry.Kind)
            {
                case JobJournalEntryKind.Submitted:
                    // A rented submission runs on the other machine and never runs here, so it is
                    // not tracked as a local run.
                    if (RentedSubmissionRecord.TryRead(entry, out _))
                    {
                        // Removed rather than set to false, so a rented job never reads as running
                        // here.
                        _running.Remove(entry.JobId);
                        break;
                    }

                    _running[entry.JobId] = true;
                    // For example, adding the 4097th job when 10 tracked jobs have ended leaves
                    // 4087 after pruning.
                    if (_running.Count > MostTracked)
                    {
                        ForgetEnded();
                    }

                    break;

                case JobJournalEntryKind.StateChanged:
                    if (entry.State is not { } state || !state.IsTerminal())
                    {
                        break;
                    }

                    // Terminal states for jobs that are not tracked are ignored rather than added
                    // as ended entries.
                    if (_running.ContainsKey(entry.JobId))
                    {
                        _running[entry.JobId] = false;
                    }

                    break;
            }
        }
    }

    public bool IsRunningHere(JobId id)
    {
        lock (_gate)
        {
            // False for jobs never submitted here, rented, forgotten or ended.
            return _running.TryGetValue(id, out var running) && running;
        }
    }

    private void ForgetEnded()
    {
        // The keys are copied to a list first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var done in _running.Where(pair => !pair.Value).Select(pair => pair.Key).ToList())
        {
            _running.Remove(done);
        }
    }
}
