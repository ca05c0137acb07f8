/*
 * Tests StartupRouter, which picks onboarding or the work area from the first-run state and the
 * consent record. The state is read from marker files under a temporary profile, with one presence
 * check per marker, including ModelsMarker for the models. The rows show that the work area needs
 * consent to wording version 2 plus one of these: PreparingReady, SetupLater, or all three of the
 * data root, runtime and models markers.
 */
using DradeDor.FirstRun;
using DradeDor.Onboarding;

namespace DradeDor.Tests.Start;

public sealed class StartupRouterTests
{
    /// <summary>
    /// A null version models a profile that never consented; any other version is attested at the
    /// Unix epoch with that wording version. Record throws, so routing is shown only to read
    /// consent.
    /// </summary>
    private sealed class Consent(int? version) : IConsentRecord
    {
        public DateTimeOffset? AttestedAtUtc { get; } = version is null ? null : DateTimeOffset.UnixEpoch;
        public DateTimeOffset? FirstAttestedAtUtc => AttestedAtUtc;
        public int? WordingVersion { get; } = version;
        public void Record(DateTimeOffset attestedAtUtc, int wordingVersion = 2) => throw new NotSupportedException();
        public event EventHandler? Recorded { add { } remove { } }
    }

    /// <summary>
    /// The five presence checks read five separate markers, so each test sets up its state only by
    /// writing marker files.
    /// </summary>
    private static StartupRoute Route(TempProfile profile, IConsentRecord? consent) =>
        new StartupRouter(
            new FirstRunState(
                new MarkerDataRootPresence(profile),
                new MarkerRuntimePresence(profile),
                new ModelsMarker(profile),
                new MarkerPreparingPresence(profile),
                new MarkerSetupLaterPresence(profile)),
            consent).Resolve();

    /// <summary>The models check by its marker, as the download step writes it.</summary>
    private sealed class ModelsMarker(TempProfile profile) : IModelPresence
    {
        /// <summary>
        /// The models count as present only once the ModelsReady marker exists.
        /// </summary>
        public bool IsPresent => FirstRunMarkers.Exists(profile, FirstRunMarkers.ModelsReady);
    }

    [Fact]
    public void A_fresh_profile_opens_on_onboarding()
    {
        using var profile = new TempProfile();

        Assert.Equal(StartupRoute.Onboarding, Route(profile, new Consent(null)));
    }

    /// <summary>
    /// The third row lacks only ModelsReady, and it goes to onboarding, so data root and runtime
    /// alone are not enough.
    /// </summary>
    [Theory]
    [InlineData(new[] { FirstRunMarkers.PreparingReady }, StartupRoute.Work)]
    [InlineData(new[] { FirstRunMarkers.DataRootReady, FirstRunMarkers.RuntimeReady, FirstRunMarkers.ModelsReady }, StartupRoute.Work)]
    [InlineData(new[] { FirstRunMarkers.DataRootReady, FirstRunMarkers.RuntimeReady }, StartupRoute.Onboarding)]
    [InlineData(new[] { FirstRunMarkers.SetupLater }, StartupRoute.Work)]
    public void A_set_up_profile_with_consent_opens_on_the_work_area(string[] markers, StartupRoute expected)
    {
        using var profile = new TempProfile();
        foreach (var marker in markers)
        {
            FirstRunMarkers.Write(profile, marker);
        }

        // Version 2 is Record's default wording version, the one these rows treat as current.
        Assert.Equal(expected, Route(profile, new Consent(2)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(1)]
    public void A_set_up_profile_without_consent_to_the_current_wording_opens_on_onboarding(int? version)
    {
        using var profile = new TempProfile();
        FirstRunMarkers.Write(profile, FirstRunMarkers.PreparingReady);

        // Consent to an older wording, version 1, routes the same as no consent at all.
        Assert.Equal(StartupRoute.Onboarding, Route(profile, new Consent(version)));
    }
}
