/*
 * Holds the sittings-run job kind and an internal byte constant of zero.
 */
namespace Calletec.Worker.Sittings;

public static class SittingsJobKinds
{
    public const string Run = "sittings-run";

    internal const byte PlanKeyIsTheOneConsentReads = 0;
}
