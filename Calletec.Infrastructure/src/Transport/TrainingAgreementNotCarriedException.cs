/*
 * Defines the exception raised when a trained likeness is asked of a rented card without the run's
 * agreement ticked. The parameterless form carries the sentence the user reads, and the other two
 * forms are the usual message and inner-exception constructors.
 */
namespace Calletec.Infrastructure.Transport;

/// <summary>
/// A rented card was asked for a trained likeness while the agreement
/// statement had not been ticked for that run.
/// </summary>
public sealed class TrainingAgreementNotCarriedException : InvalidOperationException
{
    public TrainingAgreementNotCarriedException()
        : base("Photographs go to a rented card only after the agreement on New likeness is ticked for the run. "
             + "Start the run from New likeness, or train it on this computer.")
    {
    }

    public TrainingAgreementNotCarriedException(string message)
        : base(message)
    {
    }

    public TrainingAgreementNotCarriedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
