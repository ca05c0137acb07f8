namespace Calletec.Infrastructure.Processes;

/// <summary>
/// The child process could not be started at all (missing executable, no permission), as
/// distinct from a child that started and then failed.
/// </summary>
public sealed class ProcessStartException : Exception
{
    public ProcessStartException(string fileName, Exception innerException)
        : base($"Could not start '{fileName}': {innerException.Message}", innerException)
    {
        FileName = fileName;
    }

    public string FileName { get; }
}
