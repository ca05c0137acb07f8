/*
 * Reports and downloads the pictures feature's files by driving the shared download manager step,
 * not a downloader of its own. The owed bytes and the total come from the step's downloadable
 * rows, leaving out those on the rented machine. DownloadAsync forwards the step's overall percent
 * on every property change. It waits while the step is busy until the step's download command can
 * run, then runs it and awaits both the run task and the background task. It lets the UI
 * dispatcher settle before checking what is still owed.
 */
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.ModelChoice;

namespace DradeDor.Sections.Settings;

/// <summary>
/// Pictures' files, drawn from the Downloads download manager step rather than from
/// model choice's installed answer, which only proves a file exists.
///
/// While the step is busy its "Download now" cannot run; this one waits behind it instead
/// of starting a second job.
/// </summary>
public sealed class PicturesFeatureFiles : IFeatureFiles
{
    private readonly DownloadManagerStep _step;
    private readonly Func<string> _folder;
    private readonly IUiDispatcher _dispatcher;

    /// <summary>
    /// Raised for every property change of the step, whichever property it was.
    /// </summary>
    private EventHandler? _changed;

    public PicturesFeatureFiles(DownloadManagerStep step, Func<string> folder, IUiDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _step = step;
        _folder = folder;
        _dispatcher = dispatcher;
        _step.PropertyChanged += OnStepChanged;
    }

    public event EventHandler? Changed
    {
        add => _changed += value;
        remove => _changed -= value;
    }

    public string Feature => "pictures";
    public string? ModelFeature => "image";

    /// <summary>The pictures' parts only: Pictures is one of two roles riding in the step.</summary>
    public long TotalBytes => Rows().Sum(row => row.Artifact.ExpectedLength);

    public string Folder => _folder();

    /// <summary>
    /// Non-null only while the step is busy, giving the percent of a download that this object may
    /// not have started.
    /// </summary>
    public double? DownloadingElsewhere =>
        _step.IsBusy ? _step.OverallPercent : null;

    /// <summary>
    /// A row owes its expected length minus the bytes done, floored at zero: 1000 expected with
    /// 1200 done owes 0.
    /// </summary>
    public long StillToDownload()
        => Rows().Where(row => !row.IsComplete)
            .Sum(row => Math.Max(0L, row.Artifact.ExpectedLength - row.BytesDone));

    /// <remarks>
    /// If the step is already busy, this waits behind that download rather than starting a
    /// second one. Cancelling pauses the step and propagates.
    /// </remarks>
    public async Task DownloadAsync(IProgress<double> percent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(percent);
        // Released on every step change, so the wait below wakes at the next change. Releases that
        // pile up make later waits return at once.
        var changed = new SemaphoreSlim(0);
        void OnProgress(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            percent.Report(_step.OverallPercent);
            changed.Release();
        }

        try
        {
            _step.PropertyChanged += OnProgress;
            try
            {
                // Returns early when nothing is owed. Otherwise it lets the dispatcher settle and,
                // if the step is still busy, waits for its next change.
                while (!_step.DownloadNowCommand.CanExecute(null))
                {
                    if (StillToDownload() == 0L)
                    {
                        percent.Report(100);
                        return;
                    }

                    await DrainAsync(cancellationToken).ConfigureAwait(true);
                    if (_step.DownloadNowCommand.CanExecute(null)) break;
                    // A step that is neither runnable nor busy will not change on its own, so
                    // waiting here would never end.
                    if (!_step.IsBusy)
                    {
                        throw new RecipeInstallException("Pictures' files cannot be downloaded now.");
                    }

                    await changed.WaitAsync(cancellationToken).ConfigureAwait(true);
                }

                _step.DownloadNowCommand.Execute(null);
                // The task is read right after Execute; a null task counts as already done.
                var run = _step.RunTask ?? Task.CompletedTask;
                // The transfer job and its background pass are two different tasks; the step
                // has been busy until both are done.
                var pass = _step.BackgroundTask ?? Task.CompletedTask;
                // Cancelling pauses the step rather than leaving it downloading.
                try
                {
                    await Task.WhenAll(run, pass).WaitAsync(cancellationToken).ConfigureAwait(true);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    if (_step.PauseCommand.CanExecute(null))
                    {
                        _step.PauseCommand.Execute(null);
                    }

                    throw;
                }

                // Both tasks end on the UI thread, but the step's own settled signalling
                // may still be a dispatch behind them: one more turn before reading
                // whether anything is owed.
                await DrainAsync(cancellationToken).ConfigureAwait(true);
            }
            finally
            {
                // Unsubscribed before the semaphore is disposed, so later changes stop reporting
                // and stop releasing it.
                _step.PropertyChanged -= OnProgress;
            }

            // Reads the rows after the drain, so a step that finished with parts missing fails the
            // call instead of reporting 100.
            if (StillToDownload() > 0L)
            {
                throw new RecipeInstallException("Some of Pictures' files did not download.");
            }

            percent.Report(100d);
        }
        finally
        {
            changed.Dispose();
        }
    }

    /// <summary>
    /// Returns once the dispatcher has run work posted before this call; the step settles
    /// on the UI thread, so once this returns its signalling has too.
    /// </summary>
    private async Task DrainAsync(CancellationToken cancellationToken)
    {
        var drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Work posted earlier runs first, so completing this shows that the earlier queue has run.
        // The option keeps the continuation from running inline inside the posted callback.
        _dispatcher.Post(() => drained.TrySetResult());
        await drained.Task.WaitAsync(cancellationToken).ConfigureAwait(true);
    }

    private IEnumerable<DownloadArtifactRow> Rows()
        => _step.Rows.Where(row => row.IsDownloadable
            && row.State != DownloadRowState.OnTheRentedMachine);

    private void OnStepChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => _changed?.Invoke(this, EventArgs.Empty);
}
