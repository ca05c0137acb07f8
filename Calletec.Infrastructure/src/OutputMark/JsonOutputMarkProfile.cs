/*
 * Keeps the operator's sign-up country, notice acknowledgement and voluntary-mark switch as one
 * JSON record, and reloads it lazily. Every getter and every write first calls EnsureLoaded. That
 * method rereads only when the stamp cache no longer describes the file, and it records whether
 * the last attempt failed to read or failed to parse. Writes go through Update, which applies a
 * change function to the cached record, refuses to overwrite a file it could not use, and replaces
 * the file atomically. ConfirmCountry, ForgetCountry and a flipped VoluntaryMark raise Changed
 * only after Update returns, so a throwing write raises nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Core.Rendering.OutputMark;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.OutputMark;

/// <summary>The retained output-mark choices, kept in the operator's profile directory as
/// <c>settings/output-mark.json</c>. They do not travel with a machine configuration: five fields,
/// a country, when it was confirmed and three switches that someone else would not want on their own machine.</summary>
public sealed class JsonOutputMarkProfile : IOutputMarkProfile
{
    /// <summary>
    /// Joined under the profile's settings directory by FilePath.
    /// </summary>
    private const string FileName = "output-mark.json";

    private readonly IAppDataPaths _paths;
    /// <summary>
    /// Stamps CountryConfirmedAt; it is the system clock when no provider is passed.
    /// </summary>
    private readonly TimeProvider _time;

    // The cached copy and the record it was taken from.
    private FileStampCache _readFrom;
    /// <summary>
    /// Starts as the all-default record, meaning nothing chosen, until a successful load replaces
    /// it.
    /// </summary>
    private OutputMarkFile _current = new();
    /// <summary>
    /// While false, Update throws unless the country-choice exception for an unparseable file
    /// applies.
    /// </summary>
    private bool _writable;
    /// <summary>
    /// Exposed as CouldNotRead; set by either a read failure or a parse failure, and cleared by a
    /// successful load or write.
    /// </summary>
    private bool _couldNotRead;
    /// <summary>
    /// The file was read but its JSON did not deserialise.
    /// </summary>
    private bool _parseFailed;
    /// <summary>
    /// The last TryRead reported Failed; cleared as soon as a later read gets past that outcome.
    /// </summary>
    private bool _readFailed;

    public JsonOutputMarkProfile(IAppDataPaths paths, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(paths);

        _paths = paths;
        _time = time ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public string? SignUpCountry
    {
        get
        {
            EnsureLoaded();
            // A stored code counts only once confirmed, so an unconfirmed code reads as null.
            return _current.CountryConfirmed ? _current.SignUpCountry : null;
        }
    }

    /// <inheritdoc />
    public bool NoticeAcknowledged
    {
        get
        {
            EnsureLoaded();
            return _current.NoticeAcknowledged;
        }
        // The function returns null when the value already matches, which Update treats as nothing
        // to write unless the file failed to parse; acknowledging raises no Changed.
        set => Update(current => current.NoticeAcknowledged == value ? null : current with
        {
            NoticeAcknowledged = value,
        });
    }

    /// <inheritdoc />
    public bool VoluntaryMark
    {
        get
        {
            EnsureLoaded();
            return _current.VoluntaryMark;
        }
        set
        {
            // Read through the getter so the record is reloaded before comparing; if Update
            // throws, the event below is never reached.
            var before = VoluntaryMark;
            Update(current => current.VoluntaryMark == value ? null : current with
            {
                VoluntaryMark = value,
            });

            // Only a switch that actually turns is a change: re-confirming one already in the
            // posture it was recorded in is what the bare command does on every start.
            if (before != value)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <inheritdoc />
    public event EventHandler? Changed;

    public bool CountryConfirmed
    {
        get
        {
            EnsureLoaded();
            return _current.CountryConfirmed;
        }
    }

    /// <summary>When the recorded answer was made; <see langword="null"/> when nothing has been chosen.</summary>
    public DateTimeOffset? CountryConfirmedAt
    {
        get
        {
            EnsureLoaded();
            // The timestamp is hidden whenever the answer is not confirmed, matching
            // SignUpCountry.
            return _current.CountryConfirmed ? _current.CountryConfirmedAt : null;
        }
    }

    /// <summary>True when the file exists but could not be read.</summary>
    public bool CouldNotRead => _couldNotRead;

    /// <summary>True when the file could be read but not parsed.</summary>
    public bool CouldNotParse => _couldNotRead && _parseFailed && !_readFailed;

    public void ConfirmCountry(string? country)
    {
        EnsureLoaded();

        // An unknown country is neither an answer nor a location worth storing.
        var code = DeclaredCountry.Assigned(country);
        // Assigned yields null for a value it does not accept; nothing is written and no Changed
        // is raised.
        if (code is null)
        {
            return;
        }

        // Nothing to write: the chosen answer is already recorded, confirmed, and the file is
        // believed to be what is on disk. Confirming is often a redundancy rather than a change.
        if (string.Equals(_current.SignUpCountry, code, StringComparison.Ordinal)
            && _current.CountryConfirmed
            && !_parseFailed)
        {
            return;
        }

        // countryChoice lets this write replace a file that was read but not parsed, and the time
        // is taken now, so confirming a different country restamps it.
        Update(current => current with
        {
            SignUpCountry = code,
            CountryConfirmed = true,
            CountryConfirmedAt = _time.GetUtcNow(),
        }, countryChoice: true);
        // Reached after any write here, including one that only rewrote an unparseable file with
        // the same country.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ForgetCountry()
    {
        EnsureLoaded();

        // When no country and no acknowledged notice are recorded, and the file parsed, there is
        // nothing to forget and nothing is written.
        if (_current is { SignUpCountry: null, CountryConfirmed: false, CountryConfirmedAt: null, NoticeAcknowledged: false }
            && !_parseFailed)
        {
            return;
        }

        // The acknowledgement goes too: a notice is bound to the country it was shown for.
        Update(current => current with
        {
            SignUpCountry = null,
            CountryConfirmed = false,
            CountryConfirmedAt = null,
            NoticeAcknowledged = false,
        });
        // Raised after the reset is written, including when the file had failed to parse and
        // everything was already clear.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Applied only to freshly parsed records; for example, confirmed with an unaccepted country
    /// becomes fully unchosen, while unconfirmed keeps its flags and only loses that country.
    /// </summary>
    private static OutputMarkFile Normalized(OutputMarkFile parsed)
    {
        // A recorded country is a recorded posture, so it has to be an assigned one.
        var country = DeclaredCountry.Assigned(parsed.SignUpCountry);
        return country is not null || !parsed.CountryConfirmed
            ? parsed with { SignUpCountry = country }

            // Confirmed with no country is not a choice anyone made: it reads as not chosen,
            // and the bare command should prompt again.
            : parsed with
            {
                SignUpCountry = null,
                CountryConfirmed = false,
                CountryConfirmedAt = null,
                NoticeAcknowledged = false,
            };
    }

    /// <summary>
    /// Recomputed on each access from the current root, for example root/settings/output-mark.json.
    /// </summary>
    private string FilePath => Path.Combine(_paths.Root, "settings", FileName);

    /// <summary>
    /// Applies change to the cached record and writes the result; change is never called when the
    /// write is refused.
    /// </summary>
    private void Update(Func<OutputMarkFile, OutputMarkFile?> change, bool countryChoice = false)
    {
        EnsureLoaded();

        // A failed read tells us nothing about what the recorded choices are, so the record is
        // replaced only when it was read. The country choice is the exception when the file
        // could be read but not parsed: the operator has just answered the question this file
        // exists to ask, so that answer is recorded over it. A file that could not be read at
        // all is never written over.
        if (!_writable
            && (!countryChoice || !_parseFailed || _readFailed))
        {
            // After a read failure, _writable is false and _readFailed is true, so this throws for
            // every caller, including a country choice.
            throw new IOException("The output mark could not be read, so it was not saved.");
        }

        // A null result means the change found the value already in place.
        var updated = change(_current);
        if (updated is null)
        {
            // Nothing to change and nothing on disk to agree with: leave it alone.
            if (!_parseFailed)
            {
                return;
            }

            // A file that could not be parsed agrees with nothing: the effective posture is
            // saved over it, so what is recorded is what is in force.
            updated = _current;
        }

        // Serialised through the source-generated context, so OutputMarkFile's shape there is what
        // lands on disk.
        var serialized = JsonSerializer.Serialize(
            updated,
            InfrastructureJsonContext.Default.OutputMarkFile);
        // The cache and flags below change only after the replace returns, so a throwing replace
        // leaves them as they were.
        AtomicTextFile.Replace(FilePath, serialized);
        _current = updated;
        // The written text goes to the stamp cache, whose StillDescribes later decides whether
        // EnsureLoaded rereads.
        _readFrom.Wrote(FilePath, serialized);
        // A successful write clears the failure flags; _readFailed is already false here, because
        // a read failure always makes Update throw.
        _writable = true;
        _parseFailed = false;
        _couldNotRead = false;
    }

    /// <summary>
    /// Reloads the record unless the stamp cache still describes the file, and sets the flags that
    /// Update and CouldNotRead use.
    /// </summary>
    private void EnsureLoaded()
    {
        var path = FilePath;
        if (_readFrom.StillDescribes(path))
        {
            return;
        }

        // On Failed, neither _current nor the stamp cache changes, so the last cached record stays
        // in force and the next access tries again.
        var read = AtomicTextFile.TryRead(path);
        if (read.Outcome == RecordReadOutcome.Failed)
        {
            _writable = false;
            _couldNotRead = true;
            _readFailed = true;
            return;
        }

        // A stat failure after a successful read is retried on the next access rather than cached.
        _readFailed = false;
        // Keeps an earlier parse failure unwritable if the cache declines the read below.
        _writable = !_parseFailed;
        // When Took declines the read, _current is left as it was.
        if (!_readFrom.Took(read))
        {
            _couldNotRead = _parseFailed;
            return;
        }

        _writable = true;
        _couldNotRead = false;
        _parseFailed = false;

        // Absent and empty are the same recorded answer: none of it.
        if (read.Outcome != RecordReadOutcome.Read || string.IsNullOrEmpty(read.Text))
        {
            // Covers an absent file as well as an empty one, so both read as nothing chosen.
            _current = new();
            return;
        }

        try
        {
            // JSON that deserialises to null, such as a bare null literal, also becomes the
            // default record.
            _current = JsonSerializer.Deserialize(
                read.Text,
                InfrastructureJsonContext.Default.OutputMarkFile) is { } parsed
                    ? Normalized(parsed)
                    : new();
        }
        catch (JsonException)
        {
            // Unread, and treated as not chosen, until this file is rewritten.
            _writable = false;
            // _current is reset, so nothing recorded earlier stays in force.
            _current = new();
            _couldNotRead = true;
            _parseFailed = true;
        }
    }

    /// <param name="SignUpCountry">The country named when signing up, in ISO 3166-1 alpha-2 form; the
    /// loader never stores another value here.</param>
    /// <param name="NoticeAcknowledged">The watermark notice has been shown for the country above.</param>
    /// <param name="VoluntaryMark">Add the output watermark without being asked to, whatever the country.</param>
    /// <param name="CountryConfirmed">The operator has given an answer, even "so far not in the jurisdiction".</param>
    /// <param name="CountryConfirmedAt">When that answer was given.</param>
    internal sealed record OutputMarkFile(
        string? SignUpCountry = null,
        bool NoticeAcknowledged = false,
        bool VoluntaryMark = false,
        bool CountryConfirmed = false,
        DateTimeOffset? CountryConfirmedAt = null);
}
