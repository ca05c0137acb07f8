/*
 * Answers whether a consent record allows photographs or the voice to be used at the moment of
 * use, from the record's withdrawal and retirement stamps and the boxes its wording requires.
 * PermitsVoice builds on PermitsUpload for photographed records, but a voice-only record is judged
 * by its own required boxes. HasNoPhotographs is the test PicturedConsentVoiceScope relies on to
 * keep voice-only records out of the voice scope.
 */
namespace Calletec.Core.Consent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reads a consent record at the moment it is used, rather than trusting that the maker
/// chose the right target when it was recorded.
/// </summary>
public static class PicturedConsentPolicy
{
    /// <summary>
    /// Whether photographs may come from someone for the likeness.
    /// </summary>
    /// <remarks>
    /// A record that is missing, withdrawn or retired permits nothing; otherwise every
    /// box the record's wording requires must have been ticked.
    /// </remarks>
    public static bool PermitsUpload(PicturedConsentRecord? record)
    {
        // Withdrawal and retirement each end every permission at once, whatever boxes were ticked.
        if (record is null ||
            record.WithdrawnAtUtc is not null ||
            record.RetiredAtUtc is not null)
        {
            return false;
        }

        // Returns null for a wording version it does not know, so a record under unrecognised
        // wording never permits uploads.
        IReadOnlyList<string>? required =
            PicturedConsentWording.RequiredBoxesFor(record.WordingVersion);
        // Every required box must be ticked, but extra ticked boxes are allowed: with required a
        // and b, the ticked list b, a, x passes. The comparison is ordinal, so Voice does not
        // match voice.
        return required is not null &&
               required.All(box => record.BoxesTicked.Contains(box, StringComparer.Ordinal));
    }

    /// <summary>
    /// Whether the model may speak the character's lines aloud in the original voice.
    /// </summary>
    /// <remarks>
    /// This is a separate permission to PermitsUpload: a record that permits uploads
    /// must also carry the voice box.
    ///
    /// A voice-only record (2026-11-27) is the other shape: it promises nothing about faces,
    /// so it answers through its own required boxes instead.
    /// </remarks>
    public static bool PermitsVoice(PicturedConsentRecord? record)
    {
        // The version is read through a null-conditional, so the branch below checks for a null
        // record again before using it.
        if (PicturedConsentWording.IsVoiceOnly(record?.WordingVersion))
        {
            // This branch never calls PermitsUpload, so a voice-only record is not held to the
            // photographic boxes of its wording.
            return record is not null &&
                   record.WithdrawnAtUtc is null &&
                   record.RetiredAtUtc is null &&
                   PicturedConsentWording.VoiceOnlyRequiredBoxes.All(box =>
                       record.BoxesTicked.Contains(box, StringComparer.Ordinal));
        }

        // The null-forgiving operator is sound here because PermitsUpload is false for a null
        // record, and that short-circuits before record is dereferenced.
        return PermitsUpload(record) &&
               record!.BoxesTicked.Contains(
                   "voice", StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether the likeness this record permits was made without a single
    /// photograph of its subject.
    /// </summary>
    /// <remarks>
    /// Read from the wording that governed the record rather than remembered.
    /// </remarks>
    public static bool HasNoPhotographs(PicturedConsentRecord? record) =>
        PicturedConsentWording.IsVoiceOnly(record?.WordingVersion);

    /// <summary>
    /// Whether the person pictured has withdrawn the consent: a withdrawn record refuses every use
    /// at once, before any box is read.
    /// </summary>
    public static bool IsRevoked(PicturedConsentRecord? record) => record?.WithdrawnAtUtc is not null;
}
