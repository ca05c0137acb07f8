/*
 * Tests ActivationViewModel, LicenceEntitlementGate with EntitlementWatch, and the Pass page
 * readings against in-memory pieces. These are an activation with a fixed answer and a call count,
 * a fixed fingerprint and clock, a verifier that throws if reached, and a pass surface that counts
 * showings. An activation that hands back no licence file leaves the store empty. Activation
 * cannot be pressed when switched off or without a key. An unreadable stored file shows as not
 * verified. A licensed feature without a pass is locked with the gate's message and a way to the
 * pass.
 */
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Licensing.Features;
using Calletec.Core.Licensing.Keygen;
using Calletec.Infrastructure.Licensing;
using DradeDor.Licensing;

namespace DradeDor.Tests;

/// <summary>Behind the licence check: a refused activation keeps nothing, and a feature without
/// a pass shows as locked with the way to the pass.</summary>
public sealed class LicenceTests
{
	/// <summary>
	/// Returns the same answer for activate, validate and deactivate; Asked counts activations
	/// only.
	/// </summary>
	private sealed class Activation(bool configured, ActivationResult answer) : IKeygenActivation
	{
		public int Asked;

		public bool IsConfigured => configured;

		public Task<ActivationResult> ActivateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default)
		{
			Asked++;
			return Task.FromResult(answer);
		}

		public Task<ActivationResult> ValidateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default) =>
			Task.FromResult(answer);

		public Task<ActivationResult> DeactivateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default) =>
			Task.FromResult(answer);
	}

	private sealed class ThisMachine : IMachineFingerprint
	{
		public string Current => "test-machine";
	}

	/// <summary>Never asked while no licence is kept; a call means the gate read past the empty store.</summary>
	private sealed class UnusedVerifier : ILicenceVerifier
	{
		/// <summary>
		/// Throws, so a test fails loudly if the gate tries to verify while the store holds
		/// nothing.
		/// </summary>
		public LicenceVerification Verify(KeygenLicenceFile file, string machineFingerprint, DateTimeOffset nowUtc) =>
			throw new InvalidOperationException("no licence to verify");
	}

	private sealed class Clock : ITrustedClock
	{
		public DateTimeOffset UtcNow => new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
	}

	private sealed class PassTab : IPassSurface
	{
		public int Shown;

		public void ShowPass() => Shown++;
	}

	[Theory]
	[InlineData(false, "The licence server does not know this key.")]
	[InlineData(true, "The key is valid on this machine.")]
	public async Task An_activation_that_hands_back_no_licence_file_keeps_nothing(bool succeeded, string words)
	{
		var store = new InMemoryLicenceStore();
		var answer = succeeded
			? ActivationResult.Ok(words)
			: ActivationResult.Failed(ActivationFailureReason.KeyNotRecognised, words);
		// The key carries surrounding spaces. Whether the answer is Ok or Failed, no licence file
		// comes back.
		var pass = new ActivationViewModel(new Activation(true, answer), new ThisMachine(), store) { LicenceKey = " KEY-1234 " };

		await pass.ActivateCommand.ExecuteAsync(null);

		Assert.Equal(words, pass.Outcome);
		// Failure is flagged only for the failed answer, yet the store stays empty in both cases.
		Assert.Equal(!succeeded, pass.OutcomeIsFailure);
		Assert.Null(store.Current);
		Assert.False(pass.HoldsALicence);
	}

	[Fact]
	public void Activation_switched_off_or_without_a_key_offers_nothing_to_press()
	{
		// With the service unconfigured, the command stays disabled even with a key, and the
		// service is never called.
		var activation = new Activation(false, ActivationResult.Failed(ActivationFailureReason.NotConfigured, "off"));
		var off = new ActivationViewModel(activation, new ThisMachine(), new InMemoryLicenceStore()) { LicenceKey = "KEY" };
		// Configured, but with no key set.
		var empty = new ActivationViewModel(new Activation(true, ActivationResult.Ok("x")), new ThisMachine(), new InMemoryLicenceStore());

		Assert.False(off.ActivateCommand.CanExecute(null));
		Assert.False(empty.ActivateCommand.CanExecute(null));
		Assert.Equal(0, activation.Asked);
	}

	[Fact]
	public void A_kept_licence_file_that_does_not_read_shows_as_not_verified()
	{
		var store = new InMemoryLicenceStore();
		var pass = new ActivationViewModel(new Activation(true, ActivationResult.Ok("x")), new ThisMachine(), store, new UnusedVerifier());
		Assert.Equal(PassStanding.None, pass.Ticket.Standing);

		// Saving into the store changes the ticket with no further call, so the view model follows
		// the store.
		store.Save("not a licence file");

		Assert.Equal(PassStanding.NotVerified, pass.Ticket.Standing);
		Assert.True(pass.Unlocks.IsOffer);
	}

	[Theory]
	[InlineData(FeatureId.RepairAll)]
	[InlineData(FeatureId.TrainingAdvanced)]
	[InlineData(FeatureId.ModelsUpdate)]
	public void Without_a_pass_a_licensed_feature_is_locked_with_the_way_to_the_pass(string feature)
	{
		var store = new InMemoryLicenceStore();
		// Even with OwnMachineFreeTier.On, these three features are locked when no licence is
		// stored.
		var gate = new LicenceEntitlementGate(store, new UnusedVerifier(), new Clock(), new ThisMachine(), OwnMachineFreeTier.On);
		using var watch = new EntitlementWatch(gate, store);
		var tab = new PassTab();

		var availability = watch.ForFeature(feature);
		// ShowPass stays disabled until a pass surface is attached.
		Assert.False(watch.ShowPass.CanExecute(null));
		watch.Attach(tab);
		watch.ShowPass.Execute(null);

		Assert.False(availability.IsAvailable);
		Assert.False(string.IsNullOrWhiteSpace(availability.Reason));
		// The reason shown is exactly the gate's own message for the feature.
		Assert.Equal(gate.EvaluateFeature(feature).Message, availability.Reason);
		Assert.Equal(1, tab.Shown);
	}
}

/// <summary>The Pass page's reading of a licence that is missing or does not hold.</summary>
public sealed class LicencePassPageTests
{
	[Theory]
	[InlineData(false, PassStanding.None, "No pass yet")]
	[InlineData(true, PassStanding.NotVerified, "Pass not verified")]
	public void No_pass_or_an_unverified_one_reads_as_waiting_with_every_offer_unlit(bool present, PassStanding standing, string name)
	{
		// A verification object exists only when present is true; otherwise the reading gets null.
		var verification = present ? new LicenceVerification(false, null, true, LicenceStatus.Valid) : null;

		var ticket = PassTicketReading.Read(verification, new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero));
		var unlocks = PassUnlocks.For(ticket.Standing, verification?.Payload);

		Assert.Equal((standing, name, true), (ticket.Standing, ticket.Name, ticket.IsEmpty));
		Assert.True(PassTicketReading.WaitsForAPass(ticket.Standing));
		Assert.True(unlocks.IsOffer);
		// None of the three offer rows is marked as included.
		Assert.All(new[] { unlocks.SceneStyles, unlocks.Repairs, unlocks.More }, row => Assert.False(row.Included));
	}
}
