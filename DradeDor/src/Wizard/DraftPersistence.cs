/*
 * Describes the wizard's unfinished draft as it is stored, and the store contract that saves it
 * and brings it back. PersistedDraft holds the run-wide choices and a list of PersistedDraftImage
 * entries. Both carry JsonExtensionData dictionaries, so JSON keys the records do not declare
 * survive a load followed by a save. FormatVersion is written first and reads as 1 when absent;
 * IsReadable accepts only 1 through 2, so a file from a newer format is refused rather than
 * half-read. IDraftStore's Location and SetAsideLoaded have default bodies, so an implementer that
 * does not override them reports no location and sets nothing aside. The two event-args classes
 * carry the sentence for a failed save and where an interrupted draft was kept.
 */
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DradeDor.Wizard;

/// <summary>
/// One saved image of the draft: its analysis and evaluation, plus the picks made on it.
/// </summary>
public sealed record PersistedDraftImage(
    ImageAnalysis Analysis,
    ImageEvaluation Evaluation,
    bool Include,
    string Caption,
    Framing? FramingOverride,
    string? PreparedPath = null,
    OwnerChoice Choice = OwnerChoice.Unset,
    string? FacingOverride = null,
    bool IsFavourite = false,
    VideoFrameSource? FrameSource = null)
{
    /// <summary>Fields on an image this build does not read, kept so the next save writes them back.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }
}

/// <summary>
/// Everything a sitting leaves behind that the next one needs: the images, the ones that were taken out,
/// and the decisions that belong to the whole run rather than to a picture (which <see cref="SubjectClass"/>
/// this likeness is, and what it is called). Enough to put a finished draft on the screen again.
/// </summary>
public sealed record PersistedDraft(
    SubjectClass SubjectClass,
    string Trigger,
    string Descriptor,
    CaptionStyle CaptionStyle,
    TrainingSettings TrainingSettings,
    IReadOnlyList<PersistedDraftImage> Images,
    IReadOnlyList<string>? TakenOut = null,
    string? BaseModelKey = null,
    /// <summary>
    /// Which step the draft was on, by <c>WizardStep.Id</c>, or <c>null</c> from a draft written before this
    /// was kept.
    /// </summary>
    string? PhotographsStep = null,
    /// <summary>
    /// The format this draft was written in. <b>A missing one means 1</b>: drafts written before this property
    /// existed carry no number. Fields the current build does not know read back as
    /// <see cref="UnknownFields"/> and are kept on the next save; a higher number than this build knows is not
    /// readable (see <see cref="IsReadable"/>).
    /// </summary>
    [property: JsonPropertyOrder(-1)]
    int FormatVersion = PersistedDraft.UnversionedFormat,
    /// <summary>
    /// Which likeness this draft is of, or <c>null</c> from a draft whose build knew no such record. Unverified.
    /// </summary>
    string? LikenessId = null,
    /// <summary>
    /// Which recipe it was trained on, or <c>null</c> from a draft whose build knew no such record. Unverified.
    /// </summary>
    string? ModelRecipeKey = null,
    /// <summary>
    /// The requisites shown for the saved grid, by stable id joined with <c>|</c>, in the order shown;
    /// <c>null</c> from a draft saved without them.
    /// </summary>
    string? ChosenParts = null)
{
    /// <summary>
    /// Format version 1 -- every file that carries no number.
    /// </summary>
    public const int UnversionedFormat = 1;

    /// <summary>
    /// The format this build writes. A reader that knows a number reads its own and every lower one.
    /// </summary>
    public const int CurrentFormatVersion = 2;

    /// <summary>
    /// <c>true</c> when this build can open a draft written at <paramref name="version"/>.
    /// </summary>
    public static bool IsReadable(int version) => version is >= UnversionedFormat and <= CurrentFormatVersion;

    /// <summary>
    /// Keys a later build wrote that this one does not read, kept so the next save writes them back.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }
}

/// <summary>
/// Saves the director's current draft as it changes and gets it back after a crash, so a long afternoon's
/// image-picking and caption-editing is not lost to a power cut or a process kill.
/// </summary>
public interface IDraftStore
{
    /// <summary>
    /// Takes the whole draft each time, not a change to it. After a successful call, that draft is
    /// what TryLoad should hand back as the last saved one.
    /// </summary>
    void Save(PersistedDraft draft);

    /// <summary>The last saved draft, or <c>null</c> when there is none or it can no longer be read.</summary>
    PersistedDraft? TryLoad();

    /// <summary>
    /// Where the draft lives -- or <c>null</c> when the store keeps none.
    /// </summary>
    string? Location => null;

    /// <summary>
    /// Moves the loaded draft out of the autosave path (see <see cref="FileDraftStore.SetAsideLoaded"/>).
    /// Does nothing by default.
    /// </summary>
    void SetAsideLoaded() { }
}

/// <summary>
/// Raised when a save could not be written, carrying the sentence to show.
/// </summary>
public sealed class DraftSaveFailedEventArgs : EventArgs
{
    /// <summary>One sentence for the screen, already worded.</summary>
    public DraftSaveFailedEventArgs(string sentence)
    {
        // Throws for null, empty or whitespace-only text, so a raised failure always has a
        // sentence to put on the screen.
        ArgumentException.ThrowIfNullOrWhiteSpace(sentence);
        Sentence = sentence;
    }

    /// <summary>
    /// Set once by the constructor and never changed afterwards.
    /// </summary>
    public string Sentence { get; }
}

/// <summary>
/// An interrupted draft was set aside out of the autosave path (see
/// <see cref="FileDraftStore.SetAsideLoaded"/>).
/// </summary>
public sealed class DraftSetAsideEventArgs : EventArgs
{
    /// <summary>
    /// Neither argument is checked here. keptAt may be null or empty, and reason may hold any value
    /// of its enum type, including one with no named member.
    /// </summary>
    public DraftSetAsideEventArgs(string keptAt, DraftSetAsideReason reason)
    {
        KeptAt = keptAt;
        Reason = reason;
    }

    /// <summary>Where it was kept.</summary>
    public string KeptAt { get; }

    /// <summary>
    /// Notice is not stored. It is worked out from this value on every read, so the text always
    /// matches whatever FileDraftStore.NoticeFor returns for the reason.
    /// </summary>
    public DraftSetAsideReason Reason { get; }

    /// <summary>The line the window shows (see <see cref="FileDraftStore.NoticeFor"/>).</summary>
    public string Notice => FileDraftStore.NoticeFor(Reason);
}
