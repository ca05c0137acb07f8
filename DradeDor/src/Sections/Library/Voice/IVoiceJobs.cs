/*
 * Runs one voice job (voice-prepare, voice-speak, voice-read) and reports its progress.
 */
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Sections.Library.Voice;

/// <summary>Runs voice jobs on the worker.</summary>
public interface IVoiceJobs
{
    /// <summary>Runs the job to its end, reporting progress; cancelling the token cancels the job.</summary>
    Task<VoiceJobResult> RunAsync(JobRequest request, IProgress<VoiceJobUpdate> progress, CancellationToken cancellationToken);
}
