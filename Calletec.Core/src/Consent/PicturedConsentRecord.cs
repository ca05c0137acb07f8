namespace Calletec.Core.Consent;

/// <summary>
/// A record that the person pictured, or the maker when they are one
/// and the same, consented to a likeness of this person being made.
///
/// This record is the whole of what Calletec keeps. It keeps no photograph: the
/// photographs are used to train the model and then set aside.
///
/// Under GDPR a person's likeness is personal data, and a face trained into a model is
/// special category data. Each box corresponds to a clause of the document
/// printed in <see cref="PicturedConsentWording"/>; the maker must consider each
/// separately and may accept or refuse each one.
/// </summary>
public sealed record PicturedConsentRecord(
    string LikenessId,
    string PersonPictured,
    string ModelName,
    string WordingVersion,
    IReadOnlyList<string> BoxesTicked,
    DateTimeOffset RecordedAtUtc,
    /// <summary>
    /// Where the linked training was run, recorded when that consent was
    /// given.
    /// </summary>
    PicturedTrainingPlace TrainedAt,
    DateTimeOffset? WithdrawnAtUtc = null,
    /// <summary>
    /// When the maker forgot the animated likeness, opening the retirement
    /// clock.
    /// </summary>
    DateTimeOffset? RetiredAtUtc = null,
    /// <summary>
    /// The likeness the maker worked before it was approved, so that the
    /// discarded one can be found later, or named as gone, when asked for.
    /// </summary>
    string? DraftLikenessId = null,
    /// <summary>
    /// The moment the maker gave the further consent a synthesised voice needs.
    /// <c>null</c> for everyone already approved; those records must not read as
    /// though they admit a synthesised voice they never agreed to.
    /// </summary>
    DateTimeOffset? VoiceScopeGivenAtUtc = null,
    /// <summary>
    /// The wording of the voice clause the maker was shown. Recorded apart from
    /// the one that prints it because the two move on separately.
    /// </summary>
    string? VoiceWordingVersion = null,
    bool AwaitsStart = false);
