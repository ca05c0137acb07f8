/*
 * The training plan's figures the passage shows from the start: the estimated minutes and the
 * total steps.
 */
namespace DradeDor.Ceremony.Passage;

public sealed record PassagePlan(int EstimatedMinutes, int TotalSteps);
