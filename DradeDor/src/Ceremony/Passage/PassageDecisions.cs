/*
 * Describes the choices and messages around a run: saved checkpoints offered for picking,
 * first-scene failures, questions to the user, pictures in progress and run faults.
 * PassageCheckpointRow shows its Number and optional Epoch as its label, and EpochOf takes that
 * epoch from a checkpoint file's name.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Input;
using DradeDor.Controls;
using DradeDor.Onboarding;

namespace DradeDor.Ceremony.Passage;

/// <summary>A saved checkpoint the user may pick, with the label it is shown under.</summary>
public sealed record PassageCheckpointRow(
    string FileName,
    bool Recommended,
    int Number = 0,
    int? Epoch = null)
{
    /// <summary>
    /// Captures the digits after a final hyphen and optional e before .safetensors, ignoring case:
    /// "look-e7.safetensors" gives 7, and "look-012.safetensors" gives 12.
    /// </summary>
    private static readonly Regex EpochSuffix = new(
        @"-(?:e)?(\d+)\.safetensors$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Number 3 with Epoch 5 reads "Version 3 · epoch 5", and with no epoch it reads "Version 3".
    /// </summary>
    public string Label => Epoch is { } epoch
        ? string.Create(CultureInfo.InvariantCulture, $"Version {Number} · epoch {epoch}")
        : string.Create(CultureInfo.InvariantCulture, $"Version {Number}");

    /// <summary>The epoch inside the checkpoint file's name, or the total when the name holds none.</summary>
    public static int? EpochOf(string fileName, int totalEpochs)
    {
        var match = EpochSuffix.Match(fileName ?? string.Empty);
        // Digits too many for an int fail the parse and fall back to the total, as a null name or
        // a name with no match does.
        if (match.Success && int.TryParse(
                match.Groups[1].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var epoch))
        {
            return epoch;
        }

        // A total of zero or less gives null, so the label then carries no epoch.
        return totalEpochs > 0 ? totalEpochs : null;
    }
}

/// <summary>Why the first scene failed, with the render problem behind it when it is known.</summary>
public sealed record FirstSceneFailure(string Notice, RenderSetupGap? Gap);

/// <summary>A question put to the user, with a heading, a body and a way out.</summary>
public sealed record PassageAsk(string Heading, string Body, string WayOutLabel);

/// <summary>One picture made so far, seen as it is made.</summary>
public sealed record RunPicture(int Number, bool IsMade, bool IsCurrent, SetupTip Tip);

/// <summary>The run's worker line turned into plain words, and the one way onward it offers.</summary>
public sealed record RunFault(
    MessageSeverity Severity,
    string Title,
    string Message,
    string? ActionLabel,
    ICommand? Action);
