/*
 * Checks the last step of the own-account RunPod setup on the Cloud GPU screen. A stub endpoint
 * lifecycle answers `CheckAsync` with a fixed readiness and counts the calls. A stub key store
 * reports every key present and remembers the setup-complete mark. `RentedEndpointSetup` joins the
 * two, and the screen is built with only these and an inline dispatcher. A `Ready` answer should
 * mark the setup complete and tick every step, while a rejected provisioning key clears a mark set
 * earlier.
 */
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Provision;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Settings;

namespace DradeDor.Tests.Cloud;

/// <summary>The Cloud GPU check of an own RunPod account: the endpoints are made, and the setup is marked as it stands.</summary>
public sealed class RunPodSetupCheckTests
{
    private sealed class Lifecycle(RentedEndpointReadiness answer) : IRentedEndpointLifecycle
    {
        /// <summary>
        /// Public count of `CheckAsync` calls, read to confirm a single check.
        /// </summary>
        public int Checks;

        /// <summary>
        /// Acquiring endpoints throws in this stub.
        /// </summary>
        public Task<RentedEndpointAcquisition> AcquireAsync(EndpointRole role, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<RentedEndpointAcquisition> AcquirePlacedAsync(EndpointRole role, RentedRunPlacement placement, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<RentedEndpointReadiness> CheckAsync(CancellationToken cancellationToken = default)
        {
            Checks++;
            return Task.FromResult(answer);
        }
    }

    private sealed class Keys : IProviderKeyStore
    {
        public bool IsSetupComplete { get; private set; }

        public RunPodApiKey GetRunPod(ProviderKeyKind kind) => throw new NotSupportedException();

        public S3CompatibleKey GetS3() => throw new NotSupportedException();

        /// <summary>
        /// Every key reads as present, with a masked presence label.
        /// </summary>
        public ProviderKeyReadState ReadState(ProviderKeyKind kind) => ProviderKeyReadState.Present;

        public ProviderKeyPresence Presence(ProviderKeyKind kind) => new(ProviderKeyReadState.Present, "rpa_…ABCD");

        public bool Save(ProviderKeyKind kind, RunPodApiKey key) => true;

        public bool SaveS3(S3CompatibleKey key) => true;

        /// <summary>
        /// Stores the mark and reports the save succeeded. The screen's `IsConfigured` is expected
        /// to follow it.
        /// </summary>
        public bool MarkSetupComplete(bool complete)
        {
            IsSetupComplete = complete;
            return true;
        }

        public void Remove(ProviderKeyKind kind)
        {
        }
    }

    private static CloudGpuViewModel Screen(Keys keys, RentedEndpointSetup setup) => new(
        new ReadingModeViewModel(new ReadingModeSettings()), keys, null, setup, null, null, null, null, null, new InlineUiDispatcher(),
        null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, false, null, null, null, null, null, null, null);

    [Fact]
    public async Task The_last_setup_step_checks_the_account_and_a_ready_answer_completes_the_setup()
    {
        var keys = new Keys();
        // Ready, with the training and rendering endpoints listed as created.
        var lifecycle = new Lifecycle(new RentedEndpointReadiness(RentedEndpointStatus.Ready, [], Created: [EndpointRole.Training, EndpointRole.Rendering]));
        var screen = Screen(keys, new RentedEndpointSetup(lifecycle, keys));
        Assert.False(screen.IsConfigured);

        // Takes the final wizard step, which is expected to carry no link.
        var check = screen.RunPodWizardSteps[^1];
        Assert.Null(check.LinkUrl);
        // Running the step should call `CheckAsync` once and, on `Ready`, save the complete mark.
        await screen.RunWizardStepCommand.ExecuteAsync(check);

        Assert.Equal(1, lifecycle.Checks);
        Assert.True(keys.IsSetupComplete);
        Assert.True(screen.IsConfigured);
        Assert.Equal("The setup works. Calletec created the endpoints a rented run uses, at zero workers.", screen.SetupCheckLine);
        Assert.All(screen.RunPodWizardSteps, step => Assert.True(step.IsComplete));
    }

    [Fact]
    public async Task A_refused_account_key_is_said_in_the_code_s_words_and_leaves_the_setup_open()
    {
        var keys = new Keys();
        // Marked complete beforehand so the failed check can be seen to clear it.
        keys.MarkSetupComplete(true);
        var lifecycle = new Lifecycle(new RentedEndpointReadiness(RentedEndpointStatus.ProvisioningKeyRejected, []));
        var screen = Screen(keys, new RentedEndpointSetup(lifecycle, keys));

        // Runs the check directly instead of through the wizard step.
        await screen.CheckSetupAsync();

        Assert.False(keys.IsSetupComplete);
        Assert.False(screen.IsConfigured);
        // The check line opens with the same account-key sentence used for refusals.
        Assert.StartsWith(RentedRefusalCopy.AccountKeyNotRecognisedSentence, screen.SetupCheckLine);
    }
}
