/*
 * The checks every submission to another computer passes before any cost, network or store work:
 * its kind must be one this build declares, and one declared as allowed to leave this computer.
 */
using Calletec.Core.Jobs;

namespace Calletec.Infrastructure.Transport;

public static class JobSubmissionChokePoint
{
    public static JobKindDeclaration EnsureDeclared(string? kind, JobKindTable kinds)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        return kinds.Require(kind);
    }

    public static void EnsureMayLeaveThisComputer(string? kind, JobKindTable kinds)
    {
        if (!EnsureDeclared(kind, kinds).MayLeaveThisComputer)
        {
            throw new InvalidOperationException(
                $"A '{kind}' job runs on this computer only, so it was not sent to another one.");
        }
    }
}
