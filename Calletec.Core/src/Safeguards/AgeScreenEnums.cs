/*
 * The age screen's three verdicts and the reasons behind them. ClearlyAdult is the zero value of
 * the reasons.
 */
namespace Calletec.Core.Safeguards;

public enum AgeScreenReason
{
    ClearlyAdult,
    NearTheThreshold,
    UnderTheRefusalLine,
    NoClearFace,
    MoreThanOneFace,
    Unreadable,
}

public enum AgeScreenVerdict
{
    Accepted,
    Confirm,
    Refused,
}
