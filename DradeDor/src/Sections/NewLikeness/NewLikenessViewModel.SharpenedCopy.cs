/*
 * Makes a sharpened copy of one photograph. It swaps any earlier sharpening repair for a new one
 * and runs the photograph through the fixer. The result is stored by photograph path in one of two
 * places: the finished copy in SharpenedCopies, or the problem in SharpenProblems. A path should
 * end with an entry in only one of them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Ceremony.Passage;
using DradeDor.Navigation;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Work;
using DradeDor.Wizard;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The screen that makes a new likeness from the queued photographs.
/// <para>
/// <see cref="NewLikenessWalk"/> reports a person's decisions for the photographs and
/// <see cref="ApplyWalkRulings"/> writes them to the screen.
/// </para>
/// </summary>
public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
{
    private enum SideAction
    {
        None,
        OpenSettings,
        InstallModels,
        InstallTools,
        TurnOnCalletecCloud,
        OpenCloudGpu,
    }

    /// <summary>
    /// Makes the sharpened copy of <paramref name="image"/> and records it in <see cref="SharpenedCopies"/>, or what
    /// went wrong in <see cref="SharpenProblems"/>.
    /// </summary>
    internal async Task MakeSharpenedCopyAsync(DraftImage image)
    {
        // Clears any earlier problem first, so a retry that succeeds does not leave a stale
        // message behind.
        SharpenProblems.Remove(image.Path);

        try
        {
            // The focus is 210 divided by the photograph's sharpness. A sharpness of at least 1 is
            // used, and 200 when the sharpness is unknown. For example, a sharpness of 105 gives
            // 2.0.
            double focus = 210d / Math.Max(1d, SharpnessOf(image.Evaluation) ?? 200d);
            string repair = SharpenFixFor(image.Analysis, focus);

            // Any earlier sharpening repair is replaced by this one; the other repairs stay.
            DraftImage wrapped = new(
                image.Analysis,
                image.Evaluation with { AutoFixable = [.. image.Evaluation.AutoFixable.Where(f => !f.StartsWith("sharpen", StringComparison.Ordinal)), repair] });

            // Only the one wrapped photograph is sent, and nothing can cancel the run from here.
            IReadOnlyList<FixedImage> made = await _fixer.FixAsync(_draft.SubjectClass, _draft.TrainingSettings.Resolution,
                [wrapped], null, CancellationToken.None);

            // Prefers the copy made with this exact repair and falls back to the first copy. An
            // empty result gives null.
            FixedImage? chosen = made.FirstOrDefault(m => string.Equals(m.Spec, repair, StringComparison.Ordinal))
                ?? (made.Count > 0 ? made[0] : null);

            if (chosen is null)
            {
                SharpenedCopies.Remove(image.Path);
                SharpenProblems[image.Path] = SharpenDidNotFinish;
                return;
            }

            SharpenedCopies[image.Path] = chosen;
        }
        catch (Exception exception)
        {
            // An InvalidOperationException that has a message shows that message. Every other
            // failure shows the general SharpenDidNotFinish text.
            SharpenedCopies.Remove(image.Path);
            SharpenProblems[image.Path] = exception is InvalidOperationException { Message.Length: > 0 } invalid
                ? invalid.Message
                : SharpenDidNotFinish;
        }
    }
}
