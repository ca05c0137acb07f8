/*
 * Persists the owner's consent attestation as JSON and caches it in _current, loading lazily on
 * the first property read or Record call. A read fault leaves the cache unloaded and marked
 * failed, so every later access retries the read and Record throws rather than overwrite a file it
 * could not see. A missing or unparsable file counts as never attested. Record ignores a wording
 * version equal to or lower than the stored one. Otherwise it merges the new attestation into the
 * cached record, writes it through AtomicTextFile.Replace, then updates the cache and raises
 * Recorded.
 */
using System.Text.Json.Serialization;
using DradeDor.Serialization;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Onboarding;

/// <summary>
/// Keeps the owner's consent attestation in <c>settings/consent.json</c> under the app data root:
/// when the owner attested, which wording version that attestation was about, and when they first
/// attested at all.
/// </summary>
public sealed class JsonConsentRecord : IConsentRecord
{
    private const string FileName = "consent.json";

    private static readonly System.Text.Json.JsonSerializerOptions Options = AppJson.Options;

    private readonly IAppDataPaths _paths;

    private bool _loaded;

    // True when the file could not be read at all (a disk or permission fault, not a file whose
    // contents differ). A silently empty read followed by a fresh write would lose what the file
    // held, so while this is set, Record refuses instead.
    private bool _readFailed;

    private PersistedConsent _current = new();

    public JsonConsentRecord(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    public DateTimeOffset? AttestedAtUtc
    {
        get
        {
            EnsureLoaded();
            return _current.AttestedAtUtc is { } attested ? attested.ToUniversalTime() : null;
        }
    }

    public int? WordingVersion
    {
        get
        {
            EnsureLoaded();
            // A version is reported only once an attestation time exists, so a file holding
            // wordingVersion but no attestedAtUtc reads as null here.
            return _current.AttestedAtUtc is null ? null : _current.WordingVersion ?? 1;
        }
    }

    public DateTimeOffset? FirstAttestedAtUtc
    {
        get
        {
            EnsureLoaded();
            // Falls back to the current attestation time when no first time was stored, so this is
            // never later than AttestedAtUtc for such a file.
            return _current.AttestedAtUtc is null
                ? null
                : (_current.FirstAttestedAtUtc ?? _current.AttestedAtUtc).Value.ToUniversalTime();
        }
    }

    public void Record(DateTimeOffset attestedAtUtc, int wordingVersion = 2)
    {
        EnsureLoaded();
        if (_readFailed)
        {
            throw new System.IO.IOException("The consent record could not be read, so it was not saved.");
        }

        // Already attested at this wording or later: a downgrade is refused.
        if (WordingVersion >= wordingVersion)
        {
            // A never-attested record has a null version, and a lifted comparison with null is
            // false, so the first Record always proceeds. If version 2 is stored, Record(t, 2)
            // returns here without writing or raising Recorded.
            return;
        }

        var next = _current with
        {
            AttestedAtUtc = attestedAtUtc.ToUniversalTime(),
            WordingVersion = wordingVersion,
            FirstAttestedAtUtc = _current.FirstAttestedAtUtc ?? _current.AttestedAtUtc ?? attestedAtUtc.ToUniversalTime(),
        };

        // The file is written before the cache changes, so if the write throws, _current and the
        // Recorded event stay as they were.
        AtomicTextFile.Replace(FilePath(), AppJson.SerializeOptions(next, Options));
        _current = next;
        _loaded = true;
        _readFailed = false;
        Recorded?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Recorded;

    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        var raw = AtomicTextFile.TryRead(FilePath());
        // Distinct from Missing deliberately: a disk or permission fault must not be read as "never
        // attested", because that would let the next attestation overwrite the whole file.
        if (raw.Outcome == RecordReadOutcome.Failed)
        {
            _current = new PersistedConsent();
            _readFailed = true;
            // _loaded stays false so the next property read or Record tries the file again.
            _loaded = false;
            return;
        }

        _readFailed = false;
        // Both a missing file and a null parse result become an empty record, which every getter
        // reports as not attested.
        _current = (raw.Outcome == RecordReadOutcome.Read ? Parse(raw.Text) : null) ?? new PersistedConsent();
        _loaded = true;
    }

    private static PersistedConsent? Parse(string text)
    {
        try
        {
            return AppJson.DeserializeOptions<PersistedConsent>(text, Options);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is treated as absent, and _readFailed stays clear, so the next Record
            // overwrites that file.
            return null;
        }
    }

    private string FilePath() => System.IO.Path.Combine(_paths.Root, "settings", FileName);

    internal sealed record PersistedConsent
    {
        [JsonPropertyName("attestedAtUtc")]
        public DateTimeOffset? AttestedAtUtc { get; init; }

        // Nullable: a file written before versions were recorded has no such field, which is read
        // as version 1.
        [JsonPropertyName("wordingVersion")]
        public int? WordingVersion { get; init; }

        // When the owner first attested at all, kept across a wording change. An older file has no
        // such field, so the current attestation time stands in for it.
        [JsonPropertyName("firstAttestedAtUtc")]
        public DateTimeOffset? FirstAttestedAtUtc { get; init; }
    }
}
