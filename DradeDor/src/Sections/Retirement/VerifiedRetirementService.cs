/*
 * Deletes a likeness: takes the next lifecycle step (a likeness already retired is refused with
 * InvalidOperationException), removes each of its files and folders on a pool thread, checks that
 * every one is gone, marks its consent record retired (the record stays for the retention hold),
 * and only then writes the retirement record to the journal. Anything still on disk after the
 * removal throws RetirementVerificationException and writes nothing, so the deletion is tried again.
 */
using Calletec.Core.Lifecycle;
using Calletec.Infrastructure.Consent;

namespace DradeDor.Sections.Retirement;

/// <summary>Deletes a likeness and records that it did.</summary>
public interface IRetirementService
{
    Task<RetirementOutcome> RetireAsync(RetirementRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Some of the likeness's files were still on disk after the deletion.</summary>
public sealed class RetirementVerificationException(IReadOnlyList<string> remaining)
    : IOException($"{remaining.Count} file(s) of the likeness are still on disk.")
{
    public IReadOnlyList<string> Remaining { get; } = remaining;
}

/// <summary>The likeness was deleted here, but copies of it are kept elsewhere; the message says where.</summary>
public sealed class RetirementCopiesKeptException(string message) : Exception(message);

public sealed class VerifiedRetirementService : IRetirementService
{
    private readonly IRetirementJournal _journal;
    private readonly IPicturedConsentStore? _consent;
    private readonly TimeProvider _clock;

    public VerifiedRetirementService(IRetirementJournal journal, IPicturedConsentStore? consent = null, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(journal);
        _journal = journal;
        _consent = consent;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<RetirementOutcome> RetireAsync(RetirementRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        LikenessStep step = request.Lifecycle.Retire();
        var deleted = await Task.Run(() => Delete(request.Paths, cancellationToken), cancellationToken).ConfigureAwait(false);

        var remaining = request.Paths.Where(path => File.Exists(path) || Directory.Exists(path)).ToList();
        if (remaining.Count > 0)
        {
            throw new RetirementVerificationException(remaining);
        }

        var now = _clock.GetUtcNow();
        _consent?.Retire(request.Id, now);
        bool ceremonyEarned = step.Ceremony == LikenessCeremony.Retirement;
        _journal.Append(new RetirementRecord(request.Id, request.Name, now, deleted, ceremonyEarned));
        return new RetirementOutcome(request.Id, true, ceremonyEarned, deleted, step.Lifecycle);
    }

    private static List<string> Delete(IReadOnlyList<string> paths, CancellationToken cancellationToken)
    {
        var deleted = new List<string>();
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                    deleted.Add(path);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                    deleted.Add(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Left for the check after the loop, which names what stayed.
            }
        }
        return deleted;
    }
}
