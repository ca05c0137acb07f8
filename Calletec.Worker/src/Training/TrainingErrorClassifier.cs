/*
 * Maps the stderr tail of a failed training process to a TrainingFailureException that carries one
 * fixed owner-facing sentence. StderrTail picks the last stderr lines from a ProcessResult, and
 * Classify checks them for out-of-memory first, then disk-full, then falls back to a generic stop
 * for the phase. The place decides whether local or rented-card wording is used. IsOwnerSentence
 * accepts this file's sentences and those from the other copy sources, so raw trainer text can be
 * told apart from owner text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calletec.Core.ModelChoice;
using Calletec.Core.Training;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Billing;
using Calletec.Worker.Hydration;
using Calletec.Worker.Safeguards;

namespace Calletec.Worker.Training;

/// <summary>
/// Turns what the trainer said on stderr into an owner-readable failure. Raw
/// CUDA, OOM and file-system banners must never become the owner's message.
/// </summary>
public static class TrainingErrorClassifier
{
    /// <summary>
    /// Used for every phase and place. It is also a member of OwnerSentences.
    /// </summary>
    private const string OutOfMemoryMessage =
        "Training paused. Your GPU ran out of memory, usually another program asking for it mid-run. Nothing is lost: every hour completed is saved. Close what you can spare, then choose Resume.";

    /// <summary>
    /// Matched as case-insensitive substrings anywhere in a line, so "CUDA out of memory. Tried to
    /// allocate" counts.
    /// </summary>
    private static readonly string[] OomSignatures = { "out of memory", "outofmemoryerror", "cuda oom" };

    /// <summary>
    /// Covers errno-style and Windows error text. Matched case-insensitively as substrings, like
    /// the OOM signatures.
    /// </summary>
    private static readonly string[] DiskFullSignatures =
    {
        "No space left on device",
        "[Errno 28]",
        "There is not enough space on the disk",
        "[WinError 112]",
        "[WinError 39]",
    };

    /// <summary>
    /// Built once when the type initialises and only read afterwards.
    /// </summary>
    private static readonly HashSet<string> OwnerSentences = BuildOwnerSentences();

    public static TrainingFailureException Classify(
        TrainingPhase phase,
        int exitCode,
        IReadOnlyList<string> stderrTail,
        TrainingPlace place = TrainingPlace.ThisMachine,
        char? drive = null)
    {
        // An empty tail is allowed. No line then matches, so the result is the generic failure.
        ArgumentNullException.ThrowIfNull(stderrTail);

        // Out-of-memory outranks disk-full even when both appear in the tail. This branch ignores
        // place and drive.
        if (stderrTail.Any(IsOom))
        {
            return new TrainingFailureException(TrainingFailureKind.OutOfMemory, phase, OutOfMemoryMessage, stderrTail, null);
        }

        // The last matching line is kept as the detail. For a tail ["No space left on device",
        // "x", "[Errno 28] write"], the third line is stored.
        var diskFullLine = stderrTail.LastOrDefault(IsDiskFull);
        if (diskFullLine != null)
        {
            // A rented card gets the same stop sentence as its generic failure. The drive letter
            // only reaches the local disk-full message.
            var message = place == TrainingPlace.RentedCard
                ? RentedStopCopy.Stopped(phase)
                : TrainingDiskCopy.DiskFullMessage(phase, drive);
            return new TrainingFailureException(TrainingFailureKind.DiskFull, phase, message, stderrTail, diskFullLine);
        }

        // exitCode is not read. The kind comes only from the stderr text.
        var generic = place == TrainingPlace.RentedCard
            ? RentedStopCopy.Stopped(phase)
            : OwnerFailure(phase);
        return new TrainingFailureException(TrainingFailureKind.Generic, phase, generic, stderrTail, null);
    }

    /// <summary>
    /// Matching is exact and ordinal, so a changed case or extra whitespace is rejected. Null
    /// returns false.
    /// </summary>
    public static bool IsOwnerSentence(string message)
    {
        return message != null
            && (OwnerSentences.Contains(message)
                || string.Equals(
                    message,
                    "Training was about to run on the processor instead of the graphics card, which would take days rather than hours. This usually means the graphics driver is older than Calletec's CUDA build expects, or another tool left a training configuration on this machine. Update the graphics driver, then try again.",
                    StringComparison.Ordinal)
                || string.Equals(
                    message,
                    "Choose Man or Woman before this likeness is captioned or trained.",
                    StringComparison.Ordinal)
                || VettedResolutionGate.IsRefusalMessage(message)
                || BaseModelCatalogue.IsUnknownModelMessage(message)
                || ImageRecipeKeys.IsRefusalMessage(message)
                || TrainingStallPolicy.IsStalledMessage(message)
                || RentedStopCopy.IsStalled(message)
                || RentedPlanCopy.IsBalanceRefusal(message)
                || PhotographHydrationJobRunner.IsOwnerSentence(message)
                || TrainerPhotographFormats.IsLeftOutRefusal(message)
                || TrainingDiskCopy.IsNoRoomMessage(message)
                || TrainingAgeScreen.IsOwnerSentence(message));
    }

    /// <summary>
    /// Keeps only the last limit stderr lines, in their original order. A limit of zero or less
    /// gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> StderrTail(ProcessResult result, int limit)
    {
        ArgumentNullException.ThrowIfNull(result);

        return result.Output
            .Where(o => o.Channel == OutputChannel.StandardError)
            .Select(o => o.Text)
            .TakeLast(limit)
            .ToArray();
    }

    /// <summary>
    /// Lets other worker code reuse the OOM test without exposing the signature list.
    /// </summary>
    internal static bool IsOutOfMemoryLine(string line) => IsOom(line);

    /// <summary>
    /// Learning and any other unlisted phase get the learning sentence. Only that sentence promises
    /// saved hours.
    /// </summary>
    private static string OwnerFailure(TrainingPhase phase)
    {
        return phase switch
        {
            TrainingPhase.CacheLatents =>
                "Training stopped while it was preparing your photographs. Your photographs are unchanged, and nothing left this machine.",
            TrainingPhase.CacheTextEncoder =>
                "Training stopped while it was reading your captions. Your photographs are unchanged, and nothing left this machine.",
            _ =>
                "Training stopped while it was learning. Every hour already completed is saved, and nothing left this machine.",
        };
    }

    private static bool IsOom(string line) =>
        OomSignatures.Any(sig => line.Contains(sig, StringComparison.OrdinalIgnoreCase));

    private static bool IsDiskFull(string line) =>
        DiskFullSignatures.Any(sig => line.Contains(sig, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds the set by calling the same copy methods that Classify uses for every phase, so each
    /// message Classify can produce is recognised.
    /// </summary>
    private static HashSet<string> BuildOwnerSentences()
    {
        var sentences = new HashSet<string>
        {
            OutOfMemoryMessage,
            OwnerFailure(TrainingPhase.Train),
            OwnerFailure(TrainingPhase.CacheLatents),
            OwnerFailure(TrainingPhase.CacheTextEncoder),
            RentedStopCopy.Stopped(TrainingPhase.Train),
            RentedStopCopy.Stopped(TrainingPhase.CacheLatents),
            RentedStopCopy.Stopped(TrainingPhase.CacheTextEncoder),
            "Calletec has not been told what a rented hour costs or what this account holds, so it cannot check that the run can be paid for before it starts. Nothing has been submitted.",
            "Calletec could not read what this account holds, so it cannot check that the run can be paid for before it starts. Nothing has been submitted.",
            "This installation has not been told which GPU pools a rented run may use, so Calletec cannot say what an hour of it costs. Nothing has been submitted.",
            "RunPod quoted no serverless price for any pool this run could use, so Calletec cannot say what an hour of it costs. Nothing has been submitted.",
        };

        // Adds every disk-full variant from TrainingDiskCopy, so drive-specific wording is
        // recognised too. The HashSet drops duplicates.
        foreach (var message in TrainingDiskCopy.EveryDiskFullMessage())
        {
            sentences.Add(message);
        }

        // Outcome sentences are accepted as owner text even though Classify never produces them.
        foreach (var message in TrainingOutcomeCopy.Every())
        {
            sentences.Add(message);
        }

        return sentences;
    }
}
