/*
 * Answers one question before a GPU job: is there any CUDA device, as Present, Absent or Unknown,
 * each with a sentence of evidence. Read checks in a fixed order. A platform that cannot host CUDA
 * is Absent, a non-Linux platform is Unknown, and on Linux the NVIDIA control node and then the
 * WSL2 node are probed through the injected existence check. The three inputs are fixed at
 * construction, so every Read on one instance sees the same platform. Known skips all probing and
 * returns a preset answer.
 */
using System.IO;
using Calletec.Infrastructure.Hardware;

namespace Calletec.Worker;

/// <param name="Answer">What was found.</param>
/// <param name="Evidence">One human-readable sentence saying what was looked at and what it means, for a log
/// and for a refusal a person will read.</param>
public sealed record CudaDeviceReading(CudaDeviceAnswer Answer, string Evidence);

/// <summary>
/// Reads whether there is a CUDA device at all — nothing more. Whose driver, how much memory, what
/// compute capability: all of that needs a launched CUDA context, which the worker has and presence does
/// not, and reaching for it here would confuse "not proven" with "proven unusable".
/// </summary>
public sealed class CudaDevicePresence : ICudaDevicePresence
{
    /// <summary>The device node the NVIDIA driver creates on Linux. Its existence is how the CUDA runtime
    /// finds a driver at all.</summary>
    public const string NvidiaControlNode = "/dev/nvidiactl";

    /// <summary>The device node WSL2 exposes for its GPU forwarding ("/dev/dxg").</summary>
    public const string WslGpuNode = "/dev/dxg";

    /// <summary>How a device node is looked for.</summary>
    private readonly Func<string, bool> _exists;
    /// <summary>Whether the platform is Linux. Injected rather than read from
    /// <see cref="OperatingSystem.IsLinux"/> directly: the NVIDIA driver's device nodes mean nothing
    /// elsewhere, so the <c>/dev</c> checks must be unreachable there, and a unit test on a Linux host
    /// must be able to say the same.</summary>
    private readonly bool _isLinux;
    /// <summary>Whether the platform can hold a Linux CUDA GPU at all (<see cref="LocalGpuPlatform.CanHostCuda"/>).</summary>
    private readonly bool _canHostCuda;

    /// <summary>
    /// The real host reading: the running platform decides it.
    /// </summary>
    public CudaDevicePresence()
        : this(File.Exists, OperatingSystem.IsLinux(), LocalGpuPlatform.CanHostCuda)
    {
    }

    /// <param name="exists">How a device node is looked for — <see cref="File.Exists"/> on the real host.</param>
    /// <param name="isLinux">Whether the platform is Linux — the platform the node lives on.</param>
    /// <param name="canHostCuda">Whether the platform can hold a Linux CUDA GPU at all.</param>
    public CudaDevicePresence(Func<string, bool> exists, bool isLinux, bool canHostCuda)
    {
        // A null probe is rejected here, so Read can call it without checking.
        ArgumentNullException.ThrowIfNull(exists);
        _exists = exists;
        _isLinux = isLinux;
        _canHostCuda = canHostCuda;
    }

    /// <summary>
    /// Hands back a fixed answer, for a test that needs the worker's refusal path and cannot have a real
    /// machine's node tree.
    /// </summary>
    public static ICudaDevicePresence Known(CudaDeviceAnswer answer) => new KnownAnswer(answer);

    /// <inheritdoc />
    public CudaDeviceReading Read()
    {
        // This test comes before the Linux one, so a platform that cannot host CUDA reads Absent
        // even when it is not Linux: with canHostCuda false and isLinux false the answer is
        // Absent, not Unknown.
        if (!_canHostCuda)
            return new CudaDeviceReading(CudaDeviceAnswer.Absent, "this operating system cannot hold a CUDA GPU");

        // Off Linux the "no CUDA device" fact is not knowable: the device nodes this reads do not exist
        // there, so treating that as "absent" would invent a proof.
        if (!_isLinux)
            return new CudaDeviceReading(CudaDeviceAnswer.Unknown, "no device node to read on this platform");

        // This is reached only on Linux. The control node is tried first, so when both nodes exist
        // the evidence names it and the probe runs only once.
        if (_exists(NvidiaControlNode))
            return new CudaDeviceReading(CudaDeviceAnswer.Present, $"{NvidiaControlNode} exists");

        if (_exists(WslGpuNode))
            return new CudaDeviceReading(CudaDeviceAnswer.Present, $"{WslGpuNode} exists");

        // On Linux with neither node present, this is the only Absent reached after probing, and
        // it is the answer the gate refuses on.
        return new CudaDeviceReading(
            CudaDeviceAnswer.Absent,
            $"neither {NvidiaControlNode} (the NVIDIA driver) nor {WslGpuNode} (WSL2) exists in this process's view of /dev");
    }

    /// <summary>Returns one answer without looking — the determination of a test, not of any machine.</summary>
    private sealed class KnownAnswer(CudaDeviceAnswer answer) : ICudaDevicePresence
    {
        /// <inheritdoc />
        public CudaDeviceReading Read() => new(answer, "a known answer supplied for a test");
    }
}
