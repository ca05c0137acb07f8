namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Turning a standing store on did not finish, and this names why, in words a user is shown
/// whole: a caller that treated it as a fault would run the next rented run without the store,
/// which is the outcome the user asked to stop paying to save.
/// </summary>
public sealed class StandingStoreRefusedException : InvalidOperationException
{
    /// <summary>A refusal with the same words the command shows.</summary>
    public StandingStoreRefusedException(string message)
        : base(message) { }

    /// <summary>A refusal that carries the transport's own account.</summary>
    public StandingStoreRefusedException(string message, Exception innerException)
        : base(message, innerException) { }
}
