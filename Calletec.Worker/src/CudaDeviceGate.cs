/*
 * Turns a presence reading into a go or no-go. EnsureDevice reads once and throws an
 * InvalidOperationException only on Absent, with a message built by Refusal that starts with
 * RefusalCode and a colon. IsRefusal recognizes that prefix in an error string and returns false
 * for null.
 */
namespace Calletec.Worker;

/// <summary>
/// The decision a CUDA job takes before it spends anything, and the refusal it says when there is no CUDA
/// device at all.
/// <para>
/// Kept apart from <see cref="WorkerBackendScript"/> — resolving and deleting a backend script.
/// </para>
/// </summary>
public static class CudaDeviceGate
{
    /// <summary>Names this refusal when it surfaces as an error code or as the prefix of an error string.</summary>
    public const string RefusalCode = "no-cuda-device";

    /// <summary>
    /// Refuses <paramref name="jobKind"/> before it starts when the machine is known to hold no CUDA device;
    /// it returns normally — having spent nothing — in every other case, including when the answer is
    /// unknown or no presence reader was given.
    /// </summary>
    public static void EnsureDevice(ICudaDevicePresence? presence, string jobKind)
    {
        // The job kind is checked even when no reader was given, so a blank kind throws
        // ArgumentException regardless.
        ArgumentException.ThrowIfNullOrWhiteSpace(jobKind);

        // Present and Unknown both fall through. An Absent reading's evidence is carried into the
        // message, so for job kind train the message begins with the refusal code and says the
        // train job was refused.
        if (presence is not null
            && presence.Read() is { Answer: CudaDeviceAnswer.Absent } reading)
            throw new InvalidOperationException(Refusal(jobKind, reading.Evidence));
    }

    /// <summary>The refusal in the words a person reads — what is wrong, which job, and that nothing was
    /// done.</summary>
    public static string Refusal(string jobKind, string evidence) =>
        $"{RefusalCode}: this machine has no CUDA device the worker can use ({evidence}), so the {jobKind} job "
        + "was refused before any work began. Nothing has been changed.";

    /// <summary>Whether the failure text names a refusal to try CUDA on a machine with no device.</summary>
    public static bool IsRefusal(string? error) =>
        error?.StartsWith(RefusalCode + ":", StringComparison.Ordinal) == true;
}
