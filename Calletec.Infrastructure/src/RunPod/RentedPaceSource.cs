/*
 * Five origins for a pace figure; MeasuredCard is the default value.
 */
namespace Calletec.Infrastructure.RunPod;

public enum RentedPaceSource
{
    MeasuredCard,
    ClassBound,
    NoTimedCardInClass,
    PoolNamesNoClass,
    NoCardChosen,
    NoPoolParsed,
    ClassOutsideTheTable
}
