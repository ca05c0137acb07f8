/*
 * Decides and caches, process-wide, which GPU index the server is pinned to. Resolve reuses the
 * remembered answer while the stored selection is unchanged; otherwise it measures through a
 * bounded hardware read and the chooser. Incomplete reads are never remembered, and after two in a
 * row re-measuring waits out the back-off window, during which only the environment override is
 * honored. Forget clears all of it, and the JSON selection store calls it whenever the choice
 * changes.
 */
using System.Globalization;
using Calletec.Core.Hardware;

namespace Calletec.Infrastructure.Hardware;

/// <summary>Resolves the CUDA device the server is pinned to (or the forced env index, or none).</summary>
public static class GpuDevicePin
{
    public const string DeviceEnvVar = "CALLETEC_CUDA_DEVICE";

    /// <summary>Incomplete reads in a row after which re-measuring waits for <see cref="FailedReadBackOff"/>.</summary>
    private const int FailuresBeforeBackOff = 2;

    private static readonly Lock Gate = new();
    /// <summary>
    /// All of these fields are read and written only under Gate.
    /// </summary>
    private static bool resolved;
    private static int? device;
    private static GpuSelection? rememberedStored;
    private static int failedReads;
    private static DateTimeOffset readAgainAfter;

    /// <summary>How long repeated incomplete reads hold off re-measuring; <see cref="Forget"/> still resets.</summary>
    public static readonly TimeSpan FailedReadBackOff = TimeSpan.FromSeconds(30);

    /// <summary>Pins per stored choice; a changed choice or read-back re-resolves.</summary>
    public static int? Resolve(IHardwareProbe probe, GpuSelection? stored = null, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(probe);

        TimeProvider time = clock ?? TimeProvider.System;
        lock (Gate)
        {
            // Selections are compared by value, so a new but equal stored choice still reuses the
            // remembered pin.
            if (resolved && SelectionMatches(stored, rememberedStored))
            {
                return device;
            }

            // Example: incomplete reads at t and t+5s set the wait to t+35s, so a call at t+20s
            // does not probe the hardware.
            if (failedReads >= FailuresBeforeBackOff && time.GetUtcNow() < readAgainAfter)
            {
                // A forced index found during back-off is remembered, which also resets the
                // failure count and ends the back-off.
                return Forced() is { } forced ? Remember(forced, stored) : null;
            }
            (int? answer, bool complete) = Measure(probe, stored);
            if (!complete)
            {
                failedReads++;
                readAgainAfter = time.GetUtcNow() + FailedReadBackOff;
                // The incomplete answer is still returned, but the next call measures again unless
                // back-off applies.
                return answer;
            }
            return Remember(answer, stored);
        }
    }

    /// <summary>Records <paramref name="answer"/> for <paramref name="stored"/> as the settled pin and returns it.</summary>
    private static int? Remember(int? answer, GpuSelection? stored)
    {
        failedReads = 0;
        device = answer;
        rememberedStored = stored;
        resolved = true;
        return device;
    }

    /// <summary>
    /// Reference equality covers both being null; names compare ordinally, so a change of case
    /// counts as a different choice.
    /// </summary>
    private static bool SelectionMatches(GpuSelection? left, GpuSelection? right) =>
        left == right
        || (left is not null
            && right is not null
            && left.Index == right.Index
            && left.TotalMb == right.TotalMb
            && string.Equals(left.Name, right.Name, StringComparison.Ordinal));

    /// <param name="stored">The operator's stored choice, handed to <see cref="GpuChoiceResolver.Resolve"/>.</param>
    /// <returns>The chooser's pin, and whether the measurement stands; only the <c>complete</c> answer is remembered by <see cref="Resolve"/>.</returns>
    private static (int? Answer, bool Complete) Measure(IHardwareProbe probe, GpuSelection? stored)
    {
        int? forced = Forced();
        if (forced is not null)
        {
            // A forced index skips the hardware read entirely, even when no GPU carries that
            // index.
            return (forced, Complete: true);
        }

        IReadOnlyList<GpuCandidate> candidates;
        bool enumeratorAnswers;
        NvidiaSmiQueryReading? card;
        try
        {
            HardwareSnapshot snapshot = BoundedGpuRead.Read(probe, BoundedGpuRead.DefaultDeadline);
            enumeratorAnswers = snapshot.NvidiaSmiAvailable;
            card = snapshot.CardQuery;
            candidates = [.. snapshot.Gpus.Select(gpu => new GpuCandidate(
                gpu.Index,
                gpu.Name,
                gpu.TotalMb,
                gpu.FreeMb,
                gpu.ComputeCapability,
                gpu.DrivesADisplay))];
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            return (null, Complete: false);
        }

        if (candidates.Count == 0)
        {
            // No GPUs: the answer stands when nvidia-smi is absent or its card query answered;
            // otherwise the read counts as incomplete and is retried.
            return (null, Complete: !enumeratorAnswers || card?.Outcome == NvidiaSmiOutcome.Answered);
        }

        if (candidates.Count == 1)
        {
            // With exactly one card no index is pinned, and that answer stands.
            return (null, Complete: true);
        }

        return (GpuChoiceResolver.Resolve(stored, candidates).Index, Complete: true);
    }

    internal static int? Forced()
    {
        string? raw = global::System.Environment.GetEnvironmentVariable(DeviceEnvVar);
        // Surrounding whitespace is trimmed, so " 1 " gives 1; unparsable text such as "abc"
        // counts as unset.
        return string.IsNullOrWhiteSpace(raw)
            ? null
            : int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : null;
    }

    public static void Forget()
    {
        lock (Gate)
        {
            resolved = false;
            device = null;
            rememberedStored = null;
            failedReads = 0;
            readAgainAfter = default;
        }
    }
}
