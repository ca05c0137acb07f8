namespace Calletec.Infrastructure.Licensing;

/// <summary>The gate's own refusal wording, for the anchored clock floor it could not keep.</summary>
public sealed partial class LicenceEntitlementGate
{
    /// <summary>{0} is the anchor folder that could not be written.</summary>
    internal const string ClockFloorNotKeptFormat =
        "The licence on this machine can't be checked: Calletec keeps a record of the time in {0}, and that folder can't be written. Make it writable, then try again.";

    internal const string ClockFloorNotKeptNoFolder =
        "The licence on this machine can't be checked: Calletec keeps a record of the time, and its folder can't be written. Make it writable, then try again.";
}
