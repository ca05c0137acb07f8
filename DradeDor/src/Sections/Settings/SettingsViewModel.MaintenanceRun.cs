/*
 * Runs maintenance repairs from the settings screen and shows their outcome. RunMaintenanceAsync
 * checks that maintenance is available and claims the single maintenance slot. It clears the
 * previous run's display and builds progress reporters that post every update to the UI thread. It
 * then runs the action on the thread pool and turns the returned report into displayed and
 * technical lines. ScopedFixAsync sends training-tool gaps to InstallEachTrainingToolAsync, which
 * repeats the repair per tool and merges the reports; other gaps get a single repair, possibly
 * with an update-policy line. MaintenanceElapsedScope keeps the elapsed text current during a live
 * run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Runtime.Manifest;
using Calletec.Telemetry;

namespace DradeDor.Sections.Settings;

public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// One repair, as its own ledger entry.
    /// </summary>
    private sealed partial class RepairEntry : System.IDisposable
    {
        /// <summary>
        /// Hands a live percentage on to the ledger.
        /// </summary>
        public void Follow(double? percent) => _ledger.Percent = percent;

        /// <summary>
        /// Clears the ledger's start time and contents, then lets go of the tracking and
        /// the ledger itself.
        /// </summary>
        public void Dispose()
        {
            _ledger.StartedAt = null;
            _ledger.Clear();
            // The tracking is released before the ledger it was attached to.
            _tracking.Dispose();
            _ledger.Dispose();
        }
    }

    /// <summary>
    /// The elapsed time of a live maintenance run. It is shown while the progress has no ETA
    /// and is below 100 percent, and cleared once the scope is disposed.
    /// </summary>
    private sealed class MaintenanceElapsedScope : System.IDisposable
    {
        /// <summary>
        /// Gives the scope access to the owner's time provider, dispatcher and progress view model.
        /// </summary>
        private readonly SettingsViewModel _owner;
        private readonly DradeDor.Motion.ElapsedClock _clock;

        public MaintenanceElapsedScope(SettingsViewModel owner)
        {
            _owner = owner;
            // The clock calls OnTick on each tick. The text is seeded straight after Start, so the
            // elapsed value is shown before the first tick.
            _clock = new DradeDor.Motion.ElapsedClock(owner._timeProvider, OnTick);
            _clock.Start();
            owner.MaintenanceProgress.ElapsedText = _clock.Text;
        }

        public void Dispose()
        {
            _clock.Dispose();
            // The reset goes through the dispatcher, the same route as OnTick's updates.
            _owner._dispatcher.Post(() => _owner.MaintenanceProgress.ElapsedText = null);
        }

        private void OnTick() => _owner._dispatcher.Post(() =>
        {
            MaintenanceProgressViewModel progress = _owner.MaintenanceProgress;
            // With no ETA and Percent at 40, the clock text is shown. Once an ETA arrives or
            // Percent reaches 100, each tick sets it back to null.
            progress.ElapsedText = progress.EtaText is null && progress.Percent < 100
                ? _clock.Text : null;
        });
    }

    private readonly record struct CountrySnapshot(
        string Country,
        bool Confirmed,
        bool Notice,
        bool Voluntary);

    /// <summary>
    /// Installs the missing training tools one by one, or all of them when none is reported
    /// missing, and stops at the first one that fails.
    /// </summary>
    private async System.Threading.Tasks.Task<MaintenanceReport> InstallEachTrainingToolAsync(
        NamedToolsGap gap,
        System.IProgress<string>? live,
        System.IProgress<string> technical,
        System.IProgress<MaintenanceLiveProgress> detail,
        System.Threading.CancellationToken cancellationToken)
    {
        System.Collections.Generic.IReadOnlyList<RuntimeComponent> missing = MissingToolsFor(_trainingToolsFor);
        // If two tools are reported missing, only those two are installed. If none are, the whole
        // TrainingTools list is tried.
        System.Collections.Generic.IReadOnlyList<RuntimeComponent> tools = missing.Count > 0 ? missing : TrainingTools;
        var lines = new System.Collections.Generic.List<string>();
        var technicalLines = new System.Collections.Generic.List<string>();
        bool succeeded = true;
        foreach (RuntimeComponent tool in tools)
        {
            // Checked between tools, so a stop takes effect before the next tool starts; the
            // running repair also receives the token.
            cancellationToken.ThrowIfCancellationRequested();
            // Each tool gets a copy of the gap with only its Component replaced.
            MaintenanceReport report = await _maintenance
                .RepairNamedGapAsync(gap with { Component = tool }, live, technical, detail, cancellationToken)
                .ConfigureAwait(false);
            // Because of the break below, only the last report can be a failure. An empty tool
            // list returns success with no lines.
            succeeded &= report.Succeeded;
            lines.AddRange(report.Lines);
            technicalLines.AddRange(report.TechnicalLines);
            // With three tools and the second failing, the result holds the first two tools'
            // lines, marks failure, and the third tool is never tried.
            if (!report.Succeeded)
            {
                break;
            }
        }

        return new MaintenanceReport(succeeded, lines) { TechnicalLines = technicalLines };
    }

    /// <summary>
    /// Repairs a named gap. When older versions were kept and updates are unavailable, the
    /// reason is added as the report's last line.
    /// </summary>
    private async System.Threading.Tasks.Task<MaintenanceReport> ScopedFixAsync(
        NamedToolsGap gap,
        System.IProgress<string>? live,
        System.IProgress<string> technical,
        System.IProgress<MaintenanceLiveProgress> detail,
        DradeDor.Navigation.Availability updates,
        System.Threading.CancellationToken cancellationToken)
    {
        // Training tools skip the update-availability flag and the reason line added below.
        if (IsTrainingTools(gap))
        {
            return await InstallEachTrainingToolAsync(gap, live, technical, detail, cancellationToken)
                .ConfigureAwait(false);
        }

        MaintenanceReport report = await _maintenance
            .RepairNamedGapAsync(gap, live, technical, detail, !updates.IsAvailable, cancellationToken)
            .ConfigureAwait(false);
        // The reason is appended only when at least one older version was kept and a reason
        // exists. With KeptOlder at 0, the report is returned unchanged.
        return report.KeptOlder > 0 && updates.Reason is { } reason
            ? report with { Lines = [.. report.Lines, reason] }
            : report;
    }

    /// <summary>
    /// Runs one maintenance action off the UI thread and shows its outcome.
    /// </summary>
    private async System.Threading.Tasks.Task RunMaintenanceAsync(
        System.Func<System.IProgress<string>?, System.IProgress<string>, System.IProgress<MaintenanceLiveProgress>, System.Threading.Tasks.Task<MaintenanceReport>> action,
        string what,
        bool reportsLive,
        System.Threading.CancellationToken cancellationToken,
        bool fromNamedGap,
        bool closesExamineToolsGap)
    {
        // An unavailable state without a Reason does not refuse here and falls through to the slot
        // check.
        if (MaintenanceAvailability is { IsAvailable: false, Reason: { } refusal })
        {
            Refuse(refusal);
            return;
        }

        using System.IDisposable? entered = TryEnterMaintenance(true);
        // Null means another run holds the slot. The using releases it when this method ends,
        // after the outcome has been posted.
        if (entered is null)
        {
            Refuse("Something else is running here. This can be done once it finishes.");
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so the scopes below are created
        // and disposed there.
        await StopToolsUpdateCheckAsync().ConfigureAwait(true);
        using System.IDisposable? activity = reportsLive ? null : _activity.Begin(what);
        // These resets are queued before the action starts, clearing the previous run's notice,
        // lines, record and progress.
        _dispatcher.Post(() => FailureNotice = null);
        _dispatcher.Post(MaintenanceLines.Clear);
        _dispatcher.Post(TechnicalLines.Clear);
        _dispatcher.Post(Record.Clear);
        _dispatcher.Post(MaintenanceProgress.Reset);
        _dispatcher.Post(() => _showsRepairReturn = false);
        using MaintenanceElapsedScope? elapsed = reportsLive ? new MaintenanceElapsedScope(this) : null;

        // Without live reporting, no lines stream in, and the display is filled from the report at
        // the end.
        System.IProgress<string>? live = reportsLive
            ? new DispatchedProgress(line => _dispatcher.Post(() => Append(line)))
            : null;
        // Each detail update is applied to the progress model before FollowTheRepair runs.
        System.IProgress<MaintenanceLiveProgress> detail = new DispatchedDetailProgress(update => _dispatcher.Post(() =>
        {
            MaintenanceProgress.Apply(update);
            FollowTheRepair();
        }));
        System.IProgress<string> technical = new DispatchedProgress(line => _dispatcher.Post(() => AppendTechnical(line)));

        MaintenanceReport report;
        try
        {
            // CancellationToken.None means Task.Run always starts the action. Stopping relies on
            // the token the action captured itself.
            report = await System.Threading.Tasks.Task
                .Run(() => action(live, technical, detail), System.Threading.CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (System.OperationCanceledException) when (_repairRunning && cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation during a running repair with this token set becomes a stopped
            // report; any other cancellation propagates.
            report = new MaintenanceReport(false, [RepairStoppedLine]);
        }

        // Covers an action that returned normally after cancellation. The Contains check keeps the
        // line from being added twice when the catch above already built it.
        if (_repairRunning && cancellationToken.IsCancellationRequested
            && !System.Linq.Enumerable.Contains(report.Lines, RepairStoppedLine))
        {
            report = report with { Succeeded = false, Lines = [.. report.Lines, RepairStoppedLine] };
        }

        _dispatcher.Post(() => FailureNotice = report.Succeeded ? null : "That did not complete:");
        _dispatcher.Post(() =>
        {
            // Non-live runs show only the report's lines.
            if (!reportsLive)
            {
                MaintenanceLines.Clear();
                foreach (string line in report.Lines)
                {
                    Append(line);
                }
            }
            else if (!report.Succeeded)
            {
                // A failed live run replaces the streamed lines with the report's lines.
                MaintenanceProgress.Reset();
                MaintenanceLines.Clear();
                foreach (string line in report.Lines)
                {
                    Append(line);
                }
            }
            else if (fromNamedGap)
            {
                // A successful named-gap run keeps the streamed lines. _showsRepairReturn is a
                // plain field, so the dependent properties and the command are notified by hand.
                MaintenanceProgress.Reset();
                if (_namedToolsGapOrigin.HasValue)
                {
                    _showsRepairReturn = true;
                    OnPropertyChanged(nameof(ShowsRepairReturn));
                    OnPropertyChanged(nameof(ShowsScopedRepair));
                    OnPropertyChanged(nameof(ShowsMaintenanceLog));
                    OnPropertyChanged(nameof(CanReturnFromRepair));
                    OnPropertyChanged(nameof(RepairReturnUnavailableReason));
                    _repairReturnCommand.NotifyCanExecuteChanged();
                }
            }
            else
            {
                // Other successful live runs replace the streamed lines with the report's own
                // lines.
                MaintenanceProgress.Reset();
                MaintenanceLines.Clear();
                foreach (string line in report.Lines)
                {
                    Append(line);
                }
            }

            // Report technical lines are appended after any already streamed through the technical
            // reporter, in every branch.
            foreach (string line in report.TechnicalLines)
            {
                AppendTechnical(line);
            }

            // The record is written once the displayed lines are final.
            WriteRecord();
            OnPropertyChanged(nameof(ShowsMaintenanceLog));
            // The examine notice is closed only for a successful run that asked to close it, when
            // the last examine reason was a runtime-not-installed one.
            if (report.Succeeded && closesExamineToolsGap && IsRuntimeNotInstalledExamine(LastExamineReason))
            {
                NoteExamineClosedByInstall();
            }
        });
    }
}
