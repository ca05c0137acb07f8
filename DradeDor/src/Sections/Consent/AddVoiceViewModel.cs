/*
 * Lets the person tick the voice agreement for one likeness, then records it. FollowLikeness sets
 * the likeness and calls ReadRecord. ReadRecord asks the consent store whether the voice scope can
 * be added and sets Refusal. Refusal and IsTicked together decide which parts of the page show and
 * whether NextCommand can run. Next reads the record again and saves it with the voice scope and
 * the current UTC time. It then adds the voice part through the registry and raises VoiceAdded,
 * and any refusal it expects stops at that step and leaves a line for the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Likeness;
using DradeDor.Sections.Library.Voice;
using Calletec.Core.Consent;
using Calletec.Infrastructure.Consent;

namespace DradeDor.Sections.Consent;

/// <summary>
/// Records the agreement that lets a likeness's voice be copied and used: the voice scope is added to
/// its consent record and the voice part to the likeness.
/// </summary>
/// <param name="store">The store the consent is read from and saved to.</param>
/// <param name="registry">
/// The likenesses on this computer. When null, only the agreement is recorded.
/// </param>
/// <param name="clock">The source of "now" for the date saved with the agreement. Null is the system clock.</param>
/// <remarks>
/// The agreement is saved before the voice part is recorded. If the part cannot be recorded, the saved
/// agreement stands and the page says the voice was not added.
/// </remarks>
public sealed partial class AddVoiceViewModel(
    IPicturedConsentStore? store,
    ILikenessRegistry? registry,
    TimeProvider? clock = null) : ObservableObject, IFollowsLikeness
{
    public const string NextLabel = "Next";

    public const string TickToGoOn = "Tick the box to go on.";

    public const string PartNotAddedLine =
        "The voice was not added, because Calletec could not write the likeness's record. Try again.";

    private readonly IPicturedConsentStore? _store = store;
    private readonly ILikenessRegistry? _registry = registry;
    /// <summary>
    /// Resolved once here, so every save made by this instance takes its time from the same
    /// provider; any TimeProvider passed in replaces the system clock.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Heading, FirstLine and Caption are computed from the name, so the generated setter raises
    /// their change notices as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading), nameof(FirstLine), nameof(Caption))]
    private string _likenessName = string.Empty;

    [ObservableProperty]
    private string _likenessId = string.Empty;

    /// <summary>
    /// Toggling the tick refreshes the reason line and its visibility and makes NextCommand
    /// re-evaluate CanNext, so the button enables as soon as the box is ticked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReasonLine), nameof(ShowsReason))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _isTicked;

    /// <summary>
    /// Why the agreement cannot be recorded, or null when the box may be ticked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsBox))]
    [NotifyPropertyChangedFor(nameof(ShowsRefusal))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private string? _refusal;

    /// <summary>
    /// Why the consent was not saved, when it was not, so the view can say so rather than leaving the
    /// page apparently unmoved.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNotSaved))]
    private string? _notSavedLine;

    /// <summary>
    /// The agreement's first line, naming the likeness it is about.
    /// </summary>
    public string Heading => $"Give {LikenessName} a voice";

    public string FirstLine => $"{VoiceCopy.Capitalised(LikenessName)} can then say words you type, in that voice.";

    public static string SecondLine =>
        "Calletec learns the voice from one sentence read aloud, or from a recording.";

    /// <summary>
    /// The wording under the box.
    /// </summary>
    public static string BoxText => ConsentCopy.VoiceConsentBox;

    public string Caption =>
        $"{VoiceCopy.Capitalised(LikenessName)}'s consent record will cover voice, with today's date.";

    /// <summary>
    /// The wording and the box that ticks it. Shown only while the agreement can be recorded, because
    /// a reason beneath a box that does nothing would read as though ticking it were the next step.
    /// </summary>
    public bool ShowsBox => Refusal is null;

    public bool ShowsRefusal => Refusal is not null;

    public bool ShowsNotSaved => NotSavedLine is not null;

    /// <summary>
    /// Why the box is not ticked yet, shown under it, or null once it is, so the page never pairs a
    /// tick with its own instruction.
    /// </summary>
    public string? ReasonLine => ShowsBox && !IsTicked ? TickToGoOn : null;

    public bool ShowsReason => ReasonLine is not null;

    /// <summary>
    /// Switch the page to a model and ask the store whether the agreement can be recorded for it.
    /// </summary>
    public void FollowLikeness(string likenessId, string? name)
    {
        ArgumentNullException.ThrowIfNull(likenessId);

        // Compared ordinally. Following the same id again, for example with a new name, keeps the
        // tick and any not-saved line, while a different id clears both.
        var changed = !string.Equals(likenessId, LikenessId, StringComparison.Ordinal);
        LikenessId = likenessId;
        LikenessName = name ?? string.Empty;

        if (changed)
        {
            // Each likeness is agreed to separately: switching models must not carry a tick into the
            // next one.
            IsTicked = false;
            NotSavedLine = null;
        }

        // Runs even when the id is unchanged, so every follow refreshes Refusal from the store's
        // current record.
        ReadRecord();
    }

    /// <summary>
    /// Works out from the store whether this voice can be agreed to right now.
    /// </summary>
    public void ReadRecord()
    {
        // A missing store and a record the store cannot find are treated alike and both set the
        // same refusal.
        if (_store is null || !_store.TryFind(LikenessId, out var record))
        {
            Refusal = "Calletec will not copy or use this voice, because it could not read the consent records on this computer. Allow it to read its data folder, then try again.";

            return;
        }

        // When the record cannot take the voice scope, the enforcement's own reason is preferred,
        // and the fixed sentence is used only when that returns null.
        Refusal = PicturedConsentVoiceScope.CanAdd(record)
            ? null
            : PicturedConsentEnforcement.VoiceRefusal(_store, LikenessId)
                ?? "The consent for this likeness does not cover its voice, so Calletec will not copy or use the voice.";
    }

    /// <summary>
    /// An empty id keeps the command disabled even with a tick and no refusal, which is the state
    /// before the first FollowLikeness call.
    /// </summary>
    private bool CanNext() => IsTicked && Refusal is null && LikenessId.Length > 0;

    [RelayCommand(CanExecute = nameof(CanNext))]
    private void Next()
    {
        NotSavedLine = null;

        // The record is read again when the button is pressed rather than reusing what ReadRecord
        // saw. If it is gone or can no longer take the voice, ReadRecord sets Refusal, which hides
        // the box and disables the command.
        if (_store is null || !_store.TryFind(LikenessId, out var record) ||
            !PicturedConsentVoiceScope.CanAdd(record))
        {
            ReadRecord();

            return;
        }

        try
        {
            // The voice scope is stamped with the injected clock's UTC time. Only
            // PicturedConsentNotSavedException becomes a page line, so any other exception from
            // Save reaches the caller.
            _store.Save(PicturedConsentVoiceScope.Add(record, _clock.GetUtcNow()));
        }
        catch (PicturedConsentNotSavedException refused)
        {
            NotSavedLine = ConsentCopy.ConsentNotRecordedLine(refused.Reason, refused.FilePath);

            return;
        }

        // With no registry, a saved agreement counts as success and the event still fires. A false
        // from AddPart returns before the event.
        if (_registry is not null && !_registry.AddPart(LikenessId, LikenessParts.Voice))
        {
            NotSavedLine = PartNotAddedLine;

            return;
        }

        // Clearing the tick also disables NextCommand through its change notice, so the same
        // agreement is not sent twice from this page. VoiceAdded then carries the likeness id.
        IsTicked = false;
        VoiceAdded?.Invoke(this, LikenessId);
    }

    /// <summary>
    /// The model's agreement now covers its voice too.
    /// </summary>
    public event EventHandler<string>? VoiceAdded;
}
