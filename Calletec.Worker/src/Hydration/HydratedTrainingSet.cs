/*
 * Works out which project document a job trains from, and whether it trains on this machine or on
 * a rented card. A non-blank "project" parameter always wins, and both ResolveProjectPath and
 * PlaceOf test it first so their answers agree. Failing that, a shipped set's digest names a
 * directory under the hydrated root, and its document sits at the top of that directory.
 * DirectoryFor checks the digest before any path is built.
 */
using System.Linq;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Transfer;
using Calletec.Worker.Training;

namespace Calletec.Worker.Hydration;

/// <summary>
/// Where a shipped training set lives once this machine has it, and how the rest of the worker asks.
/// One set of documents per set, named by its digest.
/// Where there is no shipped set — an Extract, a Finetune or a training set staged locally — the job
/// carries its project path in its own parameters, and that is the whole source.
/// </summary>
public static class HydratedTrainingSet
{
    /// <summary>
    /// The path of the document a job is trained from: the one it carries itself, else the shipped
    /// set it named, hydrated under the given root. Null when there is neither.
    /// </summary>
    public static string? ResolveProjectPath(JobRequest request, string? hydratedRoot)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A whitespace-only "project" counts as absent, so the job falls through to the shipped
        // set.
        if (request.Parameters.TryGetValue("project", out var project) && !string.IsNullOrWhiteSpace(project))
        {
            return project;
        }

        // Null when the root is blank or no set can be read from the parameters; a set with a
        // malformed digest throws ArgumentException from DirectoryFor instead.
        return !string.IsNullOrWhiteSpace(hydratedRoot) && TrainingSetParameters.TryRead(request.Parameters, out var set)
            ? DocumentPathFor(hydratedRoot, set.Sha256)
            : null;
    }

    /// <summary>
    /// The document a shipped set is hydrated to, at the top level of the set's directory.
    /// </summary>
    public static string DocumentPathFor(string hydratedRoot, string sha256) =>
        Path.Combine(DirectoryFor(hydratedRoot, sha256), "project.calletec.json");

    /// <summary>
    /// Validated here as well as on the wire: the digest names a directory under the models root,
    /// so a job must never be able to spell one.
    /// </summary>
    public static string DirectoryFor(string hydratedRoot, string sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hydratedRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);

        // Trimming and lowercasing map " ABCD…" and "abcd…" to the same directory.
        var digest = sha256.Trim().ToLowerInvariant();
        // With exactly 64 hex characters, no separator, dot or drive can reach Path.Combine, so
        // the result is always a direct child of the root.
        if (digest.Length != 64 || digest.Any(c => !char.IsAsciiHexDigit(c)))
        {
            throw new ArgumentException(
                "A hydrated set is named by its sha256, one hex digest.", nameof(sha256));
        }

        // GetFullPath resolves a relative root against the current directory.
        return Path.Combine(Path.GetFullPath(hydratedRoot), digest);
    }

    /// <summary>
    /// Where a job is trained, from the set it references rather than from anything the controller
    /// chose: a shipped set with no project of its own goes to a rented card; anything else is
    /// trained on this machine.
    /// </summary>
    public static TrainingPlace PlaceOf(JobRequest request, string? hydratedRoot)
    {
        ArgumentNullException.ThrowIfNull(request);

        var hasProject = request.Parameters.TryGetValue("project", out var project)
            && !string.IsNullOrWhiteSpace(project);

        // A blank hydrated root keeps even a shipped set on this machine, matching
        // ResolveProjectPath returning null.
        return !hasProject
               && !string.IsNullOrWhiteSpace(hydratedRoot)
               && TrainingSetParameters.IsShipped(request.Parameters)
            ? TrainingPlace.RentedCard
            : TrainingPlace.ThisMachine;
    }
}
