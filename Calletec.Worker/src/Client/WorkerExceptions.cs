/*
 * Exceptions raised when a worker can't be used, each carrying a message meant for the owner. The
 * access-denied and wrong-worker exceptions default to a fixed OwnerSentence. The not-serving
 * exception builds its text from a WorkerInfo's pid, pipe and executable. The unreachable
 * exception names the pipe and the connect timeout it waited.
 */
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Client;

public sealed class WorkerAccessDeniedException : InvalidOperationException
{
    /// <summary>
    /// This is a const, so the same text is the parameterless constructor's message and can be
    /// shown to the owner directly.
    /// </summary>
    public const string OwnerSentence = "Calletec is not allowed to reach the trainer that is already running. Close any other copy of Calletec, then try again.";

    public WorkerAccessDeniedException()
        : base(OwnerSentence)
    {
    }

    public WorkerAccessDeniedException(string message)
        : base(message)
    {
    }

    public WorkerAccessDeniedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class WrongWorkerException : InvalidOperationException
{
    public const string OwnerSentence = "Another copy of Calletec answered in place of this one. Close the other copy, then try again.";

    public WrongWorkerException()
        : base(OwnerSentence)
    {
    }

    /// <summary>
    /// Only this constructor sets Pid; every other constructor leaves it null.
    /// </summary>
    public WrongWorkerException(int pid)
        : base(OwnerSentence)
    {
        Pid = pid;
    }

    public WrongWorkerException(string message)
        : base(message)
    {
    }

    public WrongWorkerException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public int? Pid { get; }
}

public sealed class WorkerNotServingException : InvalidOperationException
{
    /// <summary>
    /// The base call runs BuildMessage before this body, so a null info already throws inside
    /// BuildMessage, and the check below never sees null.
    /// </summary>
    public WorkerNotServingException(WorkerInfo info, TimeSpan connectTimeout)
        : base(BuildMessage(info, connectTimeout))
    {
        ArgumentNullException.ThrowIfNull(info);
        Pid = info.Pid;
        PipeName = info.PipeName;
        ExecutablePath = info.ExecutablePath;
    }

    public int Pid { get; }

    public string PipeName { get; }

    public string ExecutablePath { get; }

    private static string BuildMessage(WorkerInfo info, TimeSpan connectTimeout)
    {
        ArgumentNullException.ThrowIfNull(info);
        // A null or empty path reads "an unrecorded executable". The timeout uses TimeSpan's
        // default text, so five seconds prints as 00:00:05.
        var executable = string.IsNullOrEmpty(info.ExecutablePath) ? "an unrecorded executable" : info.ExecutablePath;
        return $"A worker process is still running and holding Calletec's single-instance lock "
            + $"(process {info.Pid}, {executable}), but it did not answer on pipe '{info.PipeName}' within {connectTimeout}. While it holds the lock no other worker can start, so nothing can be "
            + "submitted. End that process, then try again.";
    }
}

public sealed class WorkerUnreachableException : InvalidOperationException
{
    public WorkerUnreachableException(string pipeName, TimeSpan connectTimeout)
        : base($"Launched a worker on pipe '{pipeName}' but could not connect within {connectTimeout}.")
    {
        PipeName = pipeName;
        ConnectTimeout = connectTimeout;
    }

    public string PipeName { get; }

    public TimeSpan ConnectTimeout { get; }
}
