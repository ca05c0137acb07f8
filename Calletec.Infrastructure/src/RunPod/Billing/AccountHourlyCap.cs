/*
 * Default holds one shared instance built with the 80 dollar cap.
 */
namespace Calletec.Infrastructure.RunPod.Billing;

public sealed record AccountHourlyCap(decimal UsdPerHour = 80m)
{
    public static AccountHourlyCap Default { get; } = new();
}
