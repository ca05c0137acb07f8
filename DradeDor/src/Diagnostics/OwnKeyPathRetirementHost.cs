/*
 * At GUI start-up, runs the one-time retirement of the own-key RunPod path on a background task
 * and journals the sentence it returns. Any exception other than cancellation becomes a Failed
 * result carrying a fixed retry sentence, so a failure still leaves a note. Cancellation leaves no
 * note. Each note carries a fixed prefix and the result's tone in lower case, and StartupTask lets
 * a caller await the whole sequence.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.RunPod;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Diagnostics;

/// <summary>
/// Runs the own-key path's removal once per install, in the GUI rather than in the worker, and
/// notes its outcome in the journal.
/// </summary>
public sealed class OwnKeyPathRetirementHost : IHostedService
{
    internal const string NotePrefix = "Own-key RunPod retirement ";

    private readonly OwnKeyPathRetirement _retirement;
    private readonly IJobJournal _journal;
    private readonly TimeProvider _clock;
    private Task _startup = Task.CompletedTask;

    public OwnKeyPathRetirementHost(OwnKeyPathRetirement retirement, IJobJournal journal, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(retirement);
        ArgumentNullException.ThrowIfNull(journal);
        _retirement = retirement;
        _journal = journal;
        _clock = clock ?? TimeProvider.System;
    }

    internal Task StartupTask => _startup;

    /// <summary>
    /// The tone's enum name is lower-cased with invariant rules, which gives "Own-key RunPod
    /// retirement (tone): sentence".
    /// </summary>
    internal static string NoteFor(OwnKeyRetirementTone tone, string sentence) =>
        string.Create(CultureInfo.InvariantCulture, $"{NotePrefix}({tone.ToString().ToLowerInvariant()}): {sentence}");

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The worker is never the journal's owner; writing one entry about another process's
        // answer is not its part.
        if (ThisProcessIsTheWorker())
            return Task.CompletedTask;
        // Task.Run unwraps the async lambda, so StartupTask completes only after the journal step
        // is done.
        _startup = Task.Run(() => RecordAsync(), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task RecordAsync()
    {
        OwnKeyRetirementResult result;
        try
        {
            // This host passes CancellationToken.None and never cancels the retirement itself; an
            // OperationCanceledException raised inside it still ends the record silently.
            result = await _retirement.RetireOnceAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // The exception is dropped and replaced by a fixed sentence, so nothing from it
            // reaches the journal.
            result = OwnKeyRetirementResult.Failed(
                "Calletec could not finish removing its RunPod stores and keys. The next time you open Calletec it will try again.");
        }

        string sentence = result.Copy;
        // A null or empty sentence means there is nothing to journal.
        if (sentence is not { Length: > 0 }) return;
        try
        {
            _journal.Append(JobJournalEntry.Noted(default, NoteFor(result.Tone, sentence), _clock.GetUtcNow()));
        }
        catch (Exception)
        {
            // The retirement's work is done, and a journal fault must never be what makes the
            // GUI fail.
        }
    }

    /// <summary>
    /// The worker is recognised when CALLETEC_TELEMETRY_SERVICE is exactly "calletec.worker",
    /// compared ordinally.
    /// </summary>
    private static bool ThisProcessIsTheWorker() =>
        string.Equals(
            Environment.GetEnvironmentVariable("CALLETEC_TELEMETRY_SERVICE"),
            "calletec.worker",
            StringComparison.Ordinal);
}
