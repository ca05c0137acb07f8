/*
 * Exercises the consent and age-review jobs against real stores kept in a temporary profile. The
 * tests cover five things: a withdrawn consent blocking both the upload and the voice; age
 * outcomes reused by photograph content hash; an under-age refusal that its question row will not
 * let be confirmed; the cloud start gate, which depends on whether the shipper screens; and the
 * launch retention pass. Each test builds its own stores on the shared TempProfile, which Dispose
 * removes. FixedAges answers every estimate with one face of a fixed age and records which paths
 * it was asked, so a test can see which photographs were read again.
 */
using Calletec.Core.Consent;
using Calletec.Core.Safeguards;
using Calletec.Core.Training;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Transfer;
using Calletec.Worker.Safeguards;
using DradeDor.Sections.Consent;
using DradeDor.Sections.NewLikeness;
using DradeDor.Sections.Retirement;
using DradeDor.Tests.Start;
using DradeDor.Wizard;

namespace DradeDor.Tests.Consent;

/// <summary>The jobs of consent and age review, through the program's own pieces.</summary>
public sealed class ConsentJobsTests : IDisposable
{
    /// <summary>
    /// One temporary profile per test instance; xUnit creates a new instance for each test, so
    /// stores built on it never see another test's files.
    /// </summary>
    private readonly TempProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    /// <summary>Reads every photograph as one clear face of the given age, and counts what it was asked.</summary>
    private sealed class FixedAges(double age) : IPhotoAgeEstimator
    {
        /// <summary>
        /// Paths passed to EstimateAsync, in order across calls. Tests clear it so they count only
        /// the next judging pass.
        /// </summary>
        public List<string> Asked { get; } = [];

        public Task<PhotoAgeEstimate> EstimateAsync(IReadOnlyList<string> photographPaths, CancellationToken cancellationToken)
        {
            Asked.AddRange(photographPaths);
            // Each path gets one successful reading holding a single 200-by-200 face at the fixed
            // age, so every photograph reads as that age.
            return Task.FromResult(new PhotoAgeEstimate(
                [.. photographPaths.Select(path => new PhotoAgeReading(path, true, null, 1, [new FaceAgeReading(0, 0, 200, 200, age)]))]));
        }
    }

    private string Photograph(string name, byte value)
    {
        var path = Path.Combine(_profile.Root, name);
        // The first byte differs per photograph, so two photographs get different content hashes
        // even though their remaining bytes match.
        File.WriteAllBytes(path, [value, 1, 2, 3]);
        return path;
    }

    [Fact]
    public void A_ticked_consent_that_is_withdrawn_refuses_the_upload_and_the_voice()
    {
        var store = new FilePicturedConsentStore(_profile);
        var draft = new WizardProjectDraft(new Krea2Profile()) { LikenessId = "ada" };
        var flow = new PicturedConsentFlow(store, draft, TimeProvider.System, () => PicturedTrainingPlace.Cloud, () => "Ada", () => { });
        var upload = new JobRequest("train-pipeline")
        {
            Parameters = new Dictionary<string, string> { ["project"] = "p.json", ["picturedConsentLikenessId"] = "ada" },
        };

        // Ticking consent must open the start and let the upload through before withdrawal. That
        // way the later refusal can only come from the withdrawal.
        flow.Consents = true;
        Assert.True(flow.PermitsStart);
        PicturedConsentEnforcement.EnsureShipmentAllowed(upload, store);

        // Withdrawal goes through the catalogue rather than the flow. It shares the same store,
        // and that store is what the enforcement checks read.
        new StoredModelConsentCatalogue(store).Withdraw("ada");

        var refused = Assert.Throws<PhotographsNotSentException>(() => PicturedConsentEnforcement.EnsureShipmentAllowed(upload, store));
        Assert.Equal(PicturedConsentEnforcement.UploadRefusal, refused.Message);
        Assert.Equal(PicturedConsentEnforcement.VoiceWithdrawnRefusal, PicturedConsentEnforcement.VoiceRefusal(store, "ada"));
    }

    [Fact]
    public async Task An_age_outcome_is_reused_only_while_the_photographs_bytes_are_unchanged()
    {
        var kept = Photograph("kept.jpg", 1);
        var edited = Photograph("edited.jpg", 2);
        var estimator = new FixedAges(30);
        var screen = new TrainingAgeScreen(estimator);
        // With no earlier outcomes both photographs are estimated, and an age of 30 makes each one
        // Accepted.
        var first = await TrainingAgeReadings.JudgeAsync(screen, [kept, edited], new Dictionary<string, AgeScreenOutcome>());
        Assert.All(first, outcome => Assert.Equal(AgeScreenVerdict.Accepted, outcome.Verdict));
        // Only the edited file's bytes change. The earlier outcomes are then passed back, keyed by
        // path.
        File.WriteAllBytes(edited, [9, 9, 9]);
        estimator.Asked.Clear();

        var again = await TrainingAgeReadings.JudgeAsync(screen, [kept, edited], first.ToDictionary(outcome => outcome.Path));

        // Only the photograph whose bytes changed is estimated again. The unchanged one keeps the
        // very same outcome object, and the new outcome carries a different content hash.
        Assert.Equal([edited], estimator.Asked);
        Assert.Same(first[0], again[0]);
        Assert.NotEqual(first[1].ContentSha256, again[1].ContentSha256);
    }

    [Fact]
    public async Task A_photograph_read_as_a_child_is_refused_and_becomes_a_row_that_cannot_be_confirmed()
    {
        var child = Photograph("child.jpg", 3);

        // An age of 12 falls under the refusal line, so the decision holds exactly one refusal and
        // does not permit the start.
        var decision = await new TrainingAgeScreen(new FixedAges(12)).JudgeAsync([child], new HashSet<string>(), null, CancellationToken.None);

        var refused = Assert.Single(decision.Refused);
        Assert.Equal(AgeScreenReason.UnderTheRefusalLine, refused.Reason);
        Assert.False(decision.Permits);
        // Setting IsConfirmed to true is ignored for a row under the line, so a refused photograph
        // cannot be confirmed through.
        var row = new TrainingAgeQuestionRow(refused, "child.jpg", null, () => { }) { IsConfirmed = true };
        Assert.False(row.IsConfirmed);
        Assert.True(row.IsUnderTheLine);
    }

    [Fact]
    public void A_photograph_refused_for_no_clear_face_says_so_rather_than_under_18()
    {
        // Built directly with NoClearFace and no age, to check the row's wording for that reason
        // instead of the under-18 text.
        var refused = new AgeScreenOutcome(Photograph("small.jpg", 4), AgeScreenVerdict.Refused, AgeScreenReason.NoClearFace, 1, null, "ab");

        var row = new TrainingAgeQuestionRow(refused, "small.jpg", null, () => { });

        Assert.Equal("No face here is clear enough to read an age from.", row.Reason);
    }

    [Fact]
    public void Cloud_training_may_start_only_when_the_shipper_age_screens_every_photograph()
    {
        // One factory wraps a real TrainingAgeScreen in the shipper; the other wraps a null
        // screen.
        var screened = new ShippingCloudAgeScreen(() => new AgeScreenedTrainingSetShipper(
            TrainingSetShipper.Unavailable, new TrainingAgeScreen(new FixedAges(30))));
        var unscreened = new ShippingCloudAgeScreen(() => new AgeScreenedTrainingSetShipper(TrainingSetShipper.Unavailable, null!));

        // Cloud start is permitted only with a screening shipper. ThisComputer permits the start
        // even with the unscreened one.
        Assert.True(new TrainingAgeWarningViewModel(PicturedTrainingPlace.Cloud, screened).PermitsStart);
        Assert.False(new TrainingAgeWarningViewModel(PicturedTrainingPlace.Cloud, unscreened).PermitsStart);
        Assert.True(new TrainingAgeWarningViewModel(PicturedTrainingPlace.ThisComputer, unscreened).PermitsStart);
    }

    [Fact]
    public async Task The_launch_pass_removes_consent_records_past_the_hold_and_keeps_the_retirement_record()
    {
        var consent = new FilePicturedConsentStore(_profile);
        // A fixed now, fed to the host through At, so the ages of both records are exact.
        var now = new DateTimeOffset(2033, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // The consent record was given seven years before now, past the hold the test expects to
        // be enforced.
        consent.Save(new PicturedConsentRecord("ada", "Ada", "ada-model", PicturedConsentWording.Current, ["consents"], now.AddYears(-7), PicturedTrainingPlace.ThisComputer));
        var journal = new JsonLinesRetirementJournal(_profile);
        // The retirement record is six years and a day old, and it must survive the pass.
        journal.Append(new RetirementRecord("ada", "Ada", now.AddYears(-6).AddDays(-1), [], true));
        var host = new RecordRetentionAtLaunchHost(journal, new NoAgreements(), consent, new At(now), _profile);

        // StartAsync begins the pass, and awaiting StartupTask waits for it to finish before the
        // stores are read.
        await host.StartAsync(CancellationToken.None);
        await host.StartupTask;

        Assert.Null(consent.Find("ada"));
        Assert.Single(journal.ReadAll());
    }

    /// <summary>
    /// An agreement store that holds nothing and reports success for every write, so the retention
    /// pass finds no agreements to act on.
    /// </summary>
    private sealed class NoAgreements : IUploadAgreementStore
    {
        public DradeDor.Sections.CloudRegion.CloudAgreementAcceptance? Find(string likenessId) => null;

        public bool Record(string likenessId, DradeDor.Sections.CloudRegion.CloudAgreementAcceptance acceptance) => true;

        public bool Forget(string likenessId) => true;
    }

    /// <summary>
    /// A TimeProvider frozen at the given instant.
    /// </summary>
    private sealed class At(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}
