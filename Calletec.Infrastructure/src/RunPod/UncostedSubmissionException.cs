using Calletec.Core.Training;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// A rented run was about to be submitted without knowing what a rented hour costs or what
/// the account holds, so it could not be checked that the run can be paid for. The submission
/// is refused here rather than sent, and the words are the ones a user is shown.
/// </summary>
public sealed class UncostedSubmissionException : Exception
{
    /// <summary>The refusal in the words a user is shown.</summary>
    public UncostedSubmissionException()
        : base("Calletec has not been told what a rented hour costs or what this account holds, so it cannot check that the run can be paid for before it starts. Nothing has been submitted.") { }

    /// <summary>A substituted message.</summary>
    public UncostedSubmissionException(string message)
        : base(message) { }

    /// <summary>A refusal that carries what stopped it.</summary>
    public UncostedSubmissionException(string message, Exception innerException)
        : base(message, innerException) { }
}
