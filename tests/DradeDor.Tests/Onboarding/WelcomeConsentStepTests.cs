/*
 * Covers WelcomeConsentStep with a JSON consent record in a temporary profile and motion timings
 * of zero. Validate blocks Next until the attestation is ticked. Leaving forward writes the
 * consent file at wording version 2, and a new step on the same profile then asks to be skipped. A
 * likeness attested beforehand also gets its record written. Inside the onboarding flow, ticking
 * clears the blocked reason and Next completes the flow. The crash report choice is saved through
 * the settings store.
 */
using Avalonia.Animation.Easings;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Onboarding.ViewModels;
using DradeDor.Sections.Settings;
using DradeDor.Tests.Start;

namespace DradeDor.Tests.Onboarding;

/// <summary>The Welcome step: the attestation gates Forward, Forward writes the consent record, the crash toggle is kept.</summary>
public sealed class WelcomeConsentStepTests
{
    /// <summary>
    /// Builds the step over a consent record in the profile. Settings and likeness are optional, so
    /// each test supplies only what it checks.
    /// </summary>
    private static WelcomeConsentStep StepOn(TempProfile profile, ISettingsStore? settings = null, OnboardingLikeness? likeness = null) => new(
        TimeProvider.System,
        likeness ?? new OnboardingLikeness(),
        new JsonConsentRecord(profile),
        new AppMotion(true, TimeSpan.Zero, TimeSpan.Zero, new LinearEasing(), TimeSpan.Zero),
        new InlineUiDispatcher(),
        settings: settings);

    [Fact]
    public void Forward_waits_for_the_attestation_then_writes_the_consent_record()
    {
        using var profile = new TempProfile();
        var step = StepOn(profile);
        step.Initialize();
        step.Enter(WizardDirection.Forward);

        Assert.False(step.Validate().CanAdvance);
        // Nothing is written before Leave.
        Assert.False(File.Exists(Path.Combine(profile.Root, "settings", "consent.json")));

        step.IsAttested = true;
        Assert.True(step.Validate().CanAdvance);
        // The record is written on leaving forward, not on ticking.
        step.Leave(WizardDirection.Forward);

        Assert.True(File.Exists(Path.Combine(profile.Root, "settings", "consent.json")));
        // Read through a new record, so the assertion checks what reached disk.
        Assert.True(((IConsentRecord)new JsonConsentRecord(profile)).Covers(2));
        // A second start finds the record and skips the step.
        Assert.True(StepOn(profile).ShouldSkip());
    }

    [Fact]
    public void Forward_writes_the_consent_record_for_a_likeness_already_attested()
    {
        using var profile = new TempProfile();
        var likeness = new OnboardingLikeness();
        // The likeness is attested before the step exists, without setting IsAttested.
        likeness.Attest();
        var step = StepOn(profile, likeness: likeness);
        step.Initialize();
        step.Enter(WizardDirection.Forward);

        Assert.True(step.Leave(WizardDirection.Forward).IsAllowed);
        Assert.True(((IConsentRecord)new JsonConsentRecord(profile)).Covers(2));
    }

    [Fact]
    public void Ticking_the_attestation_opens_Next_in_the_onboarding_flow()
    {
        using var profile = new TempProfile();
        var step = StepOn(profile);
        using var flow = new OnboardingFlowViewModel([step], new AppMotion(true, TimeSpan.Zero, TimeSpan.Zero, new LinearEasing(), TimeSpan.Zero));
        // A one-step flow starts with Next blocked and a reason given.
        Assert.NotNull(flow.Wizard.NextBlockedReason);

        // Ticking alone must clear the wizard's blocked reason, without any Next press.
        step.IsAttested = true;

        Assert.Null(flow.Wizard.NextBlockedReason);
    }

    [Fact]
    public void Next_past_the_tick_moves_the_flow_on_once_the_seal_hold_ends()
    {
        using var profile = new TempProfile();
        var step = StepOn(profile);
        using var flow = new OnboardingFlowViewModel([step], new AppMotion(true, TimeSpan.Zero, TimeSpan.Zero, new LinearEasing(), TimeSpan.Zero));
        // Completion may arrive after the seal hold, so the test waits up to five seconds on an
        // event instead of checking at once.
        using var completed = new ManualResetEventSlim();
        flow.Completed += (_, _) => completed.Set();

        // Tick first, then press Next through the ICommand interface.
        step.IsAttested = true;
        ((System.Windows.Input.ICommand)flow.Wizard.NextCommand).Execute(null);

        Assert.True(completed.Wait(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void The_crash_report_choice_is_kept_in_the_settings_store()
    {
        using var profile = new TempProfile();
        var step = StepOn(profile, new JsonSettingsStore(profile));

        // Setting the property saves it at once, and a new store reads it back.
        step.CrashReportsConsent = true;

        Assert.True(new JsonSettingsStore(profile).CrashReportsConsent);
        Assert.Null(step.CrashReportsSaveNote);
    }
}
