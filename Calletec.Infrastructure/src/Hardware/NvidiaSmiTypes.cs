/*
 * What one run of nvidia-smi gave back, and what a hardware read says about the card query: its
 * outcome, its exit code and the line it failed with.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>One nvidia-smi run: how it ended, its exit code and what it printed.</summary>
public sealed record NvidiaSmiResult(NvidiaSmiOutcome Outcome, int? ExitCode, string StandardOutput, string StandardError)
{
    public bool Succeeded => Outcome == NvidiaSmiOutcome.Answered && ExitCode == 0;
}

/// <summary>Why the card query ended as it did, kept on a hardware snapshot.</summary>
public sealed record NvidiaSmiQueryReading(NvidiaSmiOutcome Outcome, int? ExitCode, string? ErrorLine)
{
    public static NvidiaSmiQueryReading Of(NvidiaSmiResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var error = result.StandardError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        return new NvidiaSmiQueryReading(result.Outcome, result.ExitCode, error);
    }
}

/// <summary>Reads what the local hardware can afford.</summary>
public interface IHardwareProbe
{
    /// <summary>Cards, memory and the disk holding <paramref name="workPath"/>.</summary>
    Task<HardwareSnapshot> ProbeAsync(string workPath, CancellationToken cancellationToken = default);

    /// <summary>The cards alone, without the disk and memory reads.</summary>
    Task<HardwareSnapshot> ProbeGpusAsync(CancellationToken cancellationToken = default);
}
