using Calletec.Core.Consent;
using Calletec.Core.Lifecycle;
using Calletec.Infrastructure.Consent;
using DradeDor.Likeness;
using DradeDor.Sections.Library;
using DradeDor.Sections.Retirement;
using DradeDor.Tests.Start;

namespace DradeDor.Tests.Retirement;

/// <summary>
/// Each test gets its own profile root, which Dispose removes.
/// </summary>
public sealed class RetirementTests : IDisposable
{
    private readonly TempProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    /// <summary>Consent records kept in a list, as the file store keeps them on disk.</summary>
    private sealed class ListConsentStore : IPicturedConsentStore
    {
        /// <summary>
        /// Holds consent records in memory.
        /// </summary>
        private readonly List<PicturedConsentRecord> _records = [];

        public PicturedConsentRecord? Find(string likenessId) => _records.Find(r => r.LikenessId == likenessId);

        public IReadOnlyList<PicturedConsentRecord> List() => _records.ToArray();

        /// <summary>
        /// Save replaces any record with the same likeness id, so the list holds at most one record
        /// per id.
        /// </summary>
        public void Save(PicturedConsentRecord record)
        {
            _records.RemoveAll(r => r.LikenessId == record.LikenessId);
            _records.Add(record);
        }

        public PicturedConsentRecord? Withdraw(string likenessId, DateTimeOffset at) => throw new NotSupportedException();

        /// <summary>
        /// Returns a copy with RetiredAtUtc set and saves it over the old record, or returns null
        /// when the id is unknown.
        /// </summary>
        public PicturedConsentRecord? Retire(string likenessId, DateTimeOffset at)
        {
            var retired = Find(likenessId) is { } record ? record with { RetiredAtUtc = at } : null;
            if (retired is not null) Save(retired);
            return retired;
        }

        public bool Remove(string likenessId) => _records.RemoveAll(r => r.LikenessId == likenessId) > 0;

        public PicturedConsentRecord? Move(string fromLikenessId, string toLikenessId) => throw new NotSupportedException();
    }

    /// <summary>
    /// A clock that always reports the instant it was given.
    /// </summary>
    private sealed class At(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>
    /// Builds a consent record whose fields are fixed except the id and the retirement time.
    /// </summary>
    private static PicturedConsentRecord Consent(string id, DateTimeOffset? retired = null) =>
        new(id, "Ada", "ada-model", "v1", ["adult"], DateTimeOffset.UnixEpoch, PicturedTrainingPlace.ThisComputer, RetiredAtUtc: retired);

    [Fact]
    public async Task Retiring_a_likeness_deletes_its_files_and_keeps_the_record()
    {
        string folder = Path.Combine(_profile.Root, "likenesses", "ada", "run");
        Directory.CreateDirectory(folder);
        string photo = Path.Combine(_profile.Root, "likenesses", "ada", "face.png");
        File.WriteAllBytes(photo, [1, 2, 3]);
        var consent = new ListConsentStore();
        consent.Save(Consent("ada"));
        var journal = new JsonLinesRetirementJournal(_profile);
        var clock = new At(new DateTimeOffset(2026, 1, 2, 0, 0, 0, TimeSpan.Zero));
        var service = new VerifiedRetirementService(journal, consent, clock);
        // The draft is attested and then trained, so the request starts from a likeness that is
        // not yet retired.
        var trained = LikenessLifecycle.NewDraft().Attest().Lifecycle.Train().Lifecycle;

        // Both the run folder and the photo are listed for deletion.
        var outcome = await service.RetireAsync(new RetirementRequest("ada", "Ada", trained, [folder, photo]));

        Assert.True(outcome.Verified);
        Assert.Equal(LikenessState.Retired, outcome.Lifecycle.State);
        Assert.False(File.Exists(photo) || Directory.Exists(folder));
        var record = Assert.Single(new JsonLinesRetirementJournal(_profile).ReadAll());
        // The journal line holds the id, the clock's time and both deleted paths.
        Assert.Equal(("ada", clock.GetUtcNow(), 2), (record.Id, record.RetiredUtc, record.DeletedPaths.Count));
        Assert.Equal(clock.GetUtcNow(), consent.Find("ada")!.RetiredAtUtc);
        // The journal file is expected not to contain the display name.
        Assert.DoesNotContain("Ada", File.ReadAllText(Path.Combine(_profile.Root, "likenesses", "retirements.jsonl")));
    }

    [Fact]
    public async Task A_likeness_already_retired_is_refused_and_nothing_is_written()
    {
        var journal = new JsonLinesRetirementJournal(_profile);
        var retired = LikenessLifecycle.NewDraft().Retire().Lifecycle;

        // A lifecycle that is already Retired is rejected with InvalidOperationException, and the
        // journal stays empty.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new VerifiedRetirementService(journal).RetireAsync(new RetirementRequest("ada", "Ada", retired, [])));
        Assert.Empty(journal.ReadAll());
    }

    [Theory]
    // The photograph hold ends six years after retirement, to the moment.
    [InlineData(-6, 0, true)]
    [InlineData(-6, 1, false)]
    public void Retention_removes_the_consent_record_once_the_hold_has_ended(int years, int days, bool removed)
    {
        var now = new DateTimeOffset(2032, 6, 1, 0, 0, 0, TimeSpan.Zero);
        var consent = new ListConsentStore();
        // With 0 days, the retirement instant is now minus the years, so the hold ends exactly now
        // and the record is removed. With 1 day, retirement falls one day later and the record
        // stays.
        consent.Save(Consent("ada", now.AddYears(years).AddDays(days)));
        // A record with no retirement time and no journal line is expected to stay.
        consent.Save(Consent("bo"));

        RecordRetention.Keep(new JsonLinesRetirementJournal(_profile), consent, new At(now));

        Assert.Equal(removed, consent.Find("ada") is null);
        Assert.NotNull(consent.Find("bo"));
    }

    [Fact]
    public void Retention_reads_the_retirement_date_from_the_journal_when_the_consent_record_lacks_it()
    {
        var now = new DateTimeOffset(2032, 6, 1, 0, 0, 0, TimeSpan.Zero);
        var journal = new JsonLinesRetirementJournal(_profile);
        // The journal gives a retirement instant six years back, while the consent record has
        // none.
        journal.Append(new RetirementRecord("ada", "Ada", now.AddYears(-6), [], true));
        var consent = new ListConsentStore();
        consent.Save(Consent("ada"));

        RecordRetention.Keep(journal, consent, new At(now));

        Assert.Null(consent.Find("ada"));
        // Retention removed the consent record and left the journal line in place.
        Assert.Single(journal.ReadAll());
    }

    [Fact]
    public void The_journal_skips_torn_lines_and_keeps_the_latest_record_per_likeness()
    {
        var journal = new JsonLinesRetirementJournal(_profile);
        journal.Append(new RetirementRecord("ada", "Ada", DateTimeOffset.UnixEpoch, [], false));
        // Appends an incomplete JSON line between two valid ones, as a write cut short would
        // leave.
        File.AppendAllText(Path.Combine(_profile.Root, "likenesses", "retirements.jsonl"), "{\"id\":\n");
        journal.Append(new RetirementRecord("ada", "Ada", DateTimeOffset.UnixEpoch.AddDays(1), ["x"], true));

        var retired = RetiredLikenesses.Read(journal);

        // ReadAll skips the torn line and returns both valid records, while Read keeps one per id,
        // the later one.
        Assert.Equal(2, journal.ReadAll().Count);
        Assert.Equal(DateTimeOffset.UnixEpoch.AddDays(1), Assert.Single(retired).Value.RetiredUtc);
    }

    [Fact]
    public void A_likeness_the_library_takes_off_after_retirement_leaves_the_rail()
    {
        // Chooses a version whose run lies under likenesses/ada1, and the identity store and the
        // rail then list a likeness with the id ada1.
        var versions = new ChosenVersion(new JsonLinesChosenVersionJournal(_profile));
        string run = Path.Combine(_profile.Root, "likenesses", "ada1", "runs", "ada-ada1");
        versions.Choose("Ada", Path.Combine(run, "ada.safetensors"), "ohwx", [], false, [run], null, null, null);
        var identities = new FileLikenessIdentityStore(_profile, TimeProvider.System, versions);
        var rail = new LikenessRegistry(identities, versions);
        var library = new ChosenVersionLikenessLibrary(versions, identities, new InlineUiDispatcher(), null);
        Assert.Contains(rail.Likenesses, entry => entry.Id == "ada1");

        // Removing through the library is expected to drop the entry from the rail and leave the
        // library empty.
        library.Remove("ada1");

        Assert.DoesNotContain(rail.Likenesses, entry => entry.Id == "ada1");
        Assert.Empty(library.Entries);
    }
}
