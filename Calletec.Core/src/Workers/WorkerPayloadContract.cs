/*
 * Holds the set of job kinds that must only reach workers as current as the endpoint, matched
 * exactly and case-sensitively.
 */
using System;
using System.Collections.Generic;

namespace Calletec.Core.Workers;

/// <summary>
/// The job kinds which must not reach a worker on an older configuration.
/// </summary>
public static class WorkerPayloadContract
{
    private static readonly HashSet<string> RequiresCurrent = new(StringComparer.Ordinal);

    public static IReadOnlyCollection<string> KindsRequiringCurrentWorker => RequiresCurrent;

    /// <summary>
    /// A null kind answers false instead of reaching the set lookup.
    /// </summary>
    public static bool RequiresCurrentWorker(string jobKind) =>
        jobKind != null && RequiresCurrent.Contains(jobKind);
}
