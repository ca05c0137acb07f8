/*
 * Builds the review rows for photographs the age screen did not accept, and reads ages for a
 * training set while reusing stored outcomes whose file content is unchanged.
 * TrainingAgeReadings.JudgeAsync hashes each photograph that has a stored outcome and keeps that
 * outcome when its ContentSha256 still matches. All other photographs go to the screen in a single
 * call, and the results are placed back by position. Whole rescales that call's progress so the
 * count includes the reused files. Each outcome that is not accepted can then become a
 * TrainingAgeQuestionRow, which takes its text from ReasonFor and keeps a refused photograph from
 * ever being confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Core.Safeguards;
using Calletec.Worker.Safeguards;

namespace DradeDor.Sections.Consent;

/// <summary>
/// One photograph the age screen will not wave through on its own: the ones it read as adults and the
/// ones it read as children or could not read at all.
///
/// It is a picture with a question on it. Whether Calletec may learn someone is eighteen from a
/// photograph, and what that costs in other people's privacy, is the operator's to decide - the same
/// standing the product gives their attestation, and the same reason it will not name the age.
///
/// Ticking the digest-bound consent on the onboarding form is what lets the worker train, so a
/// photograph Calletec read as a child is left out by default. A refused photograph cannot be ticked.
/// </summary>
public sealed class TrainingAgeQuestionRow : ObservableObject
{
    private readonly Action _remove;
    private bool _isConfirmed;

    /// <param name="fileName">The bare file name, for telling it apart from the rest.</param>
    public TrainingAgeQuestionRow(AgeScreenOutcome outcome, string fileName, IImage? picture, Action remove)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(remove);
        // An accepted outcome is turned away here, so every row is either refused or held back for
        // some other reason.
        if (outcome.Verdict == AgeScreenVerdict.Accepted)
        {
            throw new ArgumentException("An accepted photograph is never asked about.", nameof(outcome));
        }

        Path = outcome.Path;
        Sha256 = outcome.ContentSha256;
        IsRefused = outcome.Verdict == AgeScreenVerdict.Refused;
        // True only for a refused outcome whose reason is UnderTheRefusalLine. A refused outcome with any
        // other reason is refused but not under the line.
        IsUnderTheLine = IsRefused && outcome.Reason == AgeScreenReason.UnderTheRefusalLine;
        Outcome = outcome;
        Reason = ReasonFor(outcome);

        FileName = fileName;
        Picture = picture;
        _remove = remove;
        // The command only runs the caller's delegate. The row never takes itself out of any
        // collection.
        RemoveCommand = new RelayCommand(_remove);
    }

    public string Path { get; }
    public string Sha256 { get; }
    public AgeScreenOutcome Outcome { get; }

    public bool IsUnderTheLine { get; }

    public string RemoveName => ConsentCopy.AgeRemoveName(FileName);

    public string FileName { get; }
    public string Reason { get; }

    /// <summary>
    /// A photograph the age screen refused, such as one it read as a child. The app's code makes no
    /// ruling of age: this is the screen's reading.
    /// </summary>
    public bool IsRefused { get; }

    /// <summary>
    /// Matches the guard in the IsConfirmed setter, so a view can disable the tick box on refused
    /// rows.
    /// </summary>
    public bool CanConfirm => !IsRefused;

    public string ConfirmName => ConsentCopy.AgeConfirmBoxName(FileName);

    /// <summary>Null until the screen has opened the file: a path Calletec cannot show is still worth asking about.</summary>
    public IImage? Picture { get; }

    public IRelayCommand RemoveCommand { get; }

    /// <summary>
    /// Whether this photograph's adults may be learned from, which decides whether its faces reach the
    /// trained model. A refused photograph is always off, whatever it is set to.
    /// </summary>
    public bool IsConfirmed
    {
        get => _isConfirmed;
        set
        {
            // For a refused row the set does nothing and raises no change notification, so
            // _isConfirmed stays at its default of false.
            if (!IsRefused)
            {
                SetProperty(ref _isConfirmed, value);
            }
        }
    }

    /// <summary>
    /// What Calletec read in the picture, as the row shows it.
    /// </summary>
    internal static string ReasonFor(AgeScreenOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Only a refused outcome whose Reason is UnderTheRefusalLine gets the under-18 text. Any
        // reason not listed, including an unexpected value, falls through to the could-not-open text.
        return outcome.Verdict == AgeScreenVerdict.Refused && outcome.Reason == AgeScreenReason.UnderTheRefusalLine
            ? "This photograph may show someone under 18, so Calletec will not train on it."
            : outcome.Reason switch
            {
                AgeScreenReason.NearTheThreshold => "Calletec reads the person pictured as too close to 18 to be sure.",
                AgeScreenReason.MoreThanOneFace => "More than one face is in this photograph.",
                AgeScreenReason.NoClearFace => "No face here is clear enough to read an age from.",
                _ => "Calletec could not open this photograph to check it.",
            };
    }
}

/// <summary>
/// Reads a training photograph's age only when its answer does not already stand, and reports how far
/// along a whole training set's reading is, so a bulk load can be watched.
///
/// Reading it is the slow part of a large import: the screen takes each file on its own, so a long
/// import is partly this.
/// </summary>
internal static class TrainingAgeReadings
{
    /// <summary>
    /// Every photograph's outcome, reading only the ones there is no current answer for. A current
    /// answer is one for the same photograph as it now is on disk, a test of what is being sent rather
    /// than of the name.
    /// </summary>
    public static async Task<IReadOnlyList<AgeScreenOutcome>> JudgeAsync(
        TrainingAgeScreen screen,
        IReadOnlyList<string> photographs,
        IReadOnlyDictionary<string, AgeScreenOutcome> judged,
        IProgress<AgeScreenProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(photographs);
        ArgumentNullException.ThrowIfNull(judged);

        // Indexed in step with photographs, so the returned outcomes keep the input order whether
        // they were reused or freshly read.
        var outcomes = new AgeScreenOutcome[photographs.Count];
        var unread = new List<int>();
        for (var i = 0; i < photographs.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The file is hashed only when its path already has a stored outcome; a path with none
            // goes straight to unread without being opened. A file that cannot be opened makes
            // File.OpenRead throw, which ends the whole call.
            if (judged.TryGetValue(photographs[i], out var known)
                && string.Equals(known.ContentSha256, await Sha256Async(photographs[i]).ConfigureAwait(false), StringComparison.Ordinal))
            {
                outcomes[i] = known;
            }
            else
            {
                unread.Add(i);
            }
        }

        // When every photograph is reused, the screen is never called and no progress is reported.
        if (unread.Count > 0)
        {
            // The number of reused photographs. For example, with 10 photographs and 3 unread,
            // already is 7.
            var already = photographs.Count - unread.Count;
            var decision = await screen.JudgeAsync(
                [.. unread.Select(i => photographs[i])],
                new HashSet<string>(StringComparer.Ordinal),
                progress is null ? null : new Whole(progress, already, photographs.Count),
                cancellationToken).ConfigureAwait(false);

            // Outcome k is taken as the answer for unread[k], which relies on the screen returning
            // outcomes in the same order as the paths it was given.
            for (var k = 0; k < unread.Count; k++)
            {
                outcomes[unread[k]] = decision.Outcomes[k];
            }
        }

        return [.. outcomes];
    }

    private static async Task<string> Sha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        // Lowercase hex compared ordinally, so a stored ContentSha256 only matches when it is in
        // the same lowercase form.
        return Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(stream).ConfigureAwait(false));
    }

    /// <summary>
    /// A reading that serves a sub-set of the photographs reports its own progress, so the screen counts
    /// against the whole set and the switch to fresh reads that follows moves it forward, never back.
    /// </summary>
    private sealed class Whole(IProgress<AgeScreenProgress> inner, int already, int total) : IProgress<AgeScreenProgress>
    {
        /// <summary>
        /// Only value.Done is used; the total the screen reports is replaced by the whole set's.
        /// With already 7 and total 10, a report of Done 2 becomes 9 of 10, and Math.Min keeps an
        /// overshooting count at 10.
        /// </summary>
        public void Report(AgeScreenProgress value)
            => inner.Report(new AgeScreenProgress(Math.Min(total, already + value.Done), total));
    }
}
