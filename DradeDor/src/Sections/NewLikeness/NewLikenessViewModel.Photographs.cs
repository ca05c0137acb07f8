/*
 * Installs the photograph tools from this screen when they are missing, and shows the install's
 * progress on the screen's own import bar and note. InstallPhotoToolsInPlaceAsync owns a
 * cancellation source and shares it through _photoToolsStop with StopPhotographToolsInstall, which
 * the watch calls when the person cancels. Progress reaches the screen two ways: through
 * PhotographToolsChooseProgress, and through the watch's PropertyChanged, which is posted to the
 * dispatcher before any bound property is touched. Show and Hide reuse the import properties the
 * rest of the screen uses, so _showingPhotoToolsProgress records whether this code set them. On
 * success the last examine is retried; on failure a notice offers to try again.
 */
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel
{
    /// <summary>
    /// Installs the photograph tools in place when this machine lacks them (Q.37), showing
    /// the install's progress on this screen, and tries the last look again once they are in.
    /// </summary>
    private async Task InstallPhotoToolsInPlaceAsync()
    {
        // This flag stops ApplyPhotographToolsWatch from hiding the bar while this attempt runs,
        // even when the watch has no live report to show.
        _photographToolsInstalling = true;
        using var stopping = new CancellationTokenSource();
        // This is published so StopPhotographToolsInstall can cancel. It is nulled in the finally,
        // which runs before the using declaration disposes the source at the end of the method.
        _photoToolsStop = stopping;
        var stop = stopping.Token;
        ShowPhotographToolsProgress("Installing the photograph tools.", 0);
        try
        {
            // The watch starts at zero percent with the install's size, and gets
            // StopPhotographToolsInstall as its stop callback. With no watch, nothing is mirrored
            // and only this screen shows progress.
            _photoToolsWatch?.Begin(
                new RuntimeRepairLive(
                    "Installing the photograph tools",
                    "Installing the photograph tools.",
                    0,
                    NamedToolsGap.PhotographToolsInstallSize),
                StopPhotographToolsInstall);
            // ConfigureAwait(true) resumes on the captured context, so the property sets and
            // notices that follow run where the bound properties live.
            var report = await _photographTools()
                .RepairNamedGapAsync(
                    NamedToolsGap.PhotographToolsNotInstalled,
                    null,
                    null,
                    new PhotographToolsChooseProgress(this),
                    stop)
                .ConfigureAwait(true);
            if (report.Succeeded)
            {
                // Hiding here clears _showingPhotoToolsProgress, so the Hide in the finally does
                // nothing on the success path.
                HidePhotographToolsProgress();
                RetryLastExamine();
                return;
            }
            // Stopped by "Cancel install": nothing failed to say (Q.59).
            if (stop.IsCancellationRequested) return;
            // The first report line is the headline, and the rest go to the record as technical
            // lines. A report with no lines falls back to the stock wording.
            var headline = report.Lines.Count > 0
                ? report.Lines[0]
                : PhotographToolsInstallDidNotFinish;
            SayPhotographToolsDidNotInstall(headline, report.TechnicalLines);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Stopped by "Cancel install": nothing failed to say (Q.59).
        }
        catch (Exception error)
        {
            // Any other exception, including a cancellation this source did not ask for, is
            // reported with its full text as the only technical line.
            SayPhotographToolsDidNotInstall(
                PhotographToolsInstallDidNotFinish, new[] { error.ToString() });
        }
        finally
        {
            _photographToolsInstalling = false;
            _photoToolsStop = null;
            HidePhotographToolsProgress();
            // The watch is told the install ended only after this screen's own flag and source are
            // cleared.
            _photoToolsWatch?.Finish();
        }
    }

    /// <summary>
    /// "Cancel install" on the photograph-tools step (Q.59).
    /// </summary>
    private void StopPhotographToolsInstall()
    {
        // The field is read once, so the null check and the Cancel both act on the same source
        // even if the finally nulls the field in between.
        var stopping = _photoToolsStop;
        if (stopping == null || stopping.IsCancellationRequested) return;
        try
        {
            stopping.Cancel();
        }
        // The finally that nulls this races the gesture from the note: cancelling a source
        // that has since gone is the same as there being nothing to cancel (Q.48).
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Hides the bar, writes the failure to the technical record, and offers a decision. Its
    /// confirm starts the install again through StartPhotographToolsInstall; "Not now" only closes
    /// it.
    /// </summary>
    private void SayPhotographToolsDidNotInstall(
        string line,
        IReadOnlyList<string> technicalLines)
    {
        HidePhotographToolsProgress();
        // The record gets the headline first, then every technical line, as one collection.
        _technicalRecord?.Write(PhotographToolsRecordKind, [line, .. technicalLines]);
        _notice?.Show(Notice.Decision(
            PhotographToolsInstallFailedHeading,
            line,
            TryInstallAgainPhrase,
            StartPhotographToolsInstall,
            "Not now"));
    }

    /// <summary>
    /// The watch reports on the worker's thread; the note and the percentage move on the
    /// dispatcher.
    /// </summary>
    private void OnPhotographToolsWatchChanged(object? sender, PropertyChangedEventArgs e) =>
        _dispatcher.Post(ApplyPhotographToolsWatch);

    /// <summary>
    /// This runs on the dispatcher, posted from OnPhotographToolsWatchChanged. The watch and its
    /// live report are each read once into locals.
    /// </summary>
    private void ApplyPhotographToolsWatch()
    {
        var watch = _photoToolsWatch;
        if (watch != null && watch.IsRunning)
        {
            var live = watch.Live;
            if (live is not null)
            {
                // While the watch runs and has a live report, that report drives the shared bar
                // and note.
                ShowPhotographToolsProgress(live.StatusText, live.Percent);
                return;
            }
        }
        // Reached when the watch has stopped or has nothing live. The bar is hidden only if this
        // code showed it and this screen's own install is not running.
        if (_showingPhotoToolsProgress && !_photographToolsInstalling)
        {
            // The watched install is not showing anything and this screen's own attempt is
            // not running.
            HidePhotographToolsProgress();
        }
    }

    /// <summary>
    /// The same bar and note the rest of this screen shows while it readies a
    /// photograph: the photograph-tools install reports through the very same
    /// properties (Q.37).
    /// </summary>
    private void ShowPhotographToolsProgress(string message, double percent)
    {
        // The flag is set before the import properties, so Hide knows these values are its own to
        // clear.
        _showingPhotoToolsProgress = true;
        IsImporting = true;
        ImportMessage = message;
        // The percentage is kept in the bar's range, so a report of 120 shows as 100 and a report
        // of -5 shows as 0.
        ImportPercent = Math.Clamp(percent, 0, 100);
    }

    private void HidePhotographToolsProgress()
    {
        // This guard means Hide never clears an import bar the rest of the screen is showing for
        // its own import.
        if (!_showingPhotoToolsProgress) return;
        _showingPhotoToolsProgress = false;
        IsImporting = false;
        ImportMessage = null;
        ImportPercent = 0;
    }
}
