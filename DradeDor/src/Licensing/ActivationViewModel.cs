/*
 * The pass tab: the person types the key of a pass they bought and asks to verify and activate it
 * here. The activation service answers; its own words are shown as they come. Only a licence file
 * the service hands back is saved, and the gate then reads it like any other: nothing here opens a
 * feature by itself. With activation switched off (CALLETEC_ACTIVATION_URL set blank) the tab says
 * so and offers nothing to press.
 */
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Keygen;
using Calletec.Infrastructure.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;

namespace DradeDor.Licensing;

public sealed partial class ActivationViewModel : ObservableObject
{
	public const string Heading = "Your pass";
	public const string KeyLabel = "Pass key";
	public const string ActivateLabel = "Verify and activate";
	public const string ActivatingNote = "Asking the licence service...";
	public const string NotConfiguredNote = "Activation is not set up in this build.";

	private readonly IKeygenActivation _activation;
	private readonly IMachineFingerprint _machine;
	private readonly ILicenceStore _store;
	private readonly ILicenceVerifier? _verifier;
	private readonly TimeProvider _clock;
	private ICloudGpuSurface? _cloudGpu;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
	private string _licenceKey = string.Empty;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
	private bool _isActivating;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasOutcome))]
	private string? _outcome;

	[ObservableProperty]
	private bool _outcomeIsFailure;

	public ActivationViewModel(IKeygenActivation activation, IMachineFingerprint machine, ILicenceStore store,
		ILicenceVerifier? verifier = null, TimeProvider? clock = null)
	{
		ArgumentNullException.ThrowIfNull(activation);
		ArgumentNullException.ThrowIfNull(machine);
		ArgumentNullException.ThrowIfNull(store);
		_activation = activation;
		_machine = machine;
		_store = store;
		_verifier = verifier;
		_clock = clock ?? TimeProvider.System;
		_store.Changed += (_, _) =>
		{
			OnPropertyChanged(nameof(HoldsALicence));
			OnPropertyChanged(nameof(Ticket));
			OnPropertyChanged(nameof(Unlocks));
		};
	}

	/// <summary>The pass this computer holds, in the Pass page's words.</summary>
	public PassTicket Ticket => PassTicketReading.Read(Verification(), _clock.GetUtcNow());

	/// <summary>What the pass opens, or what a pass would open.</summary>
	public PassUnlocks Unlocks
	{
		get
		{
			var verification = Verification();
			return PassUnlocks.For(PassTicketReading.Standing(verification), verification?.Payload);
		}
	}

	/// <summary>The kept licence file, verified here and now; null when none is kept. A file that
	/// does not even parse reads as one whose signature did not hold.</summary>
	private LicenceVerification? Verification()
	{
		if (string.IsNullOrWhiteSpace(_store.Current))
		{
			return null;
		}
		if (_verifier is null || !KeygenLicenceFileParser.TryParse(_store.Current, out var file) || file is null)
		{
			return new LicenceVerification(false, null, false, LicenceStatus.Tampered);
		}
		return _verifier.Verify(file, _machine.Current, _clock.GetUtcNow());
	}

	/// <summary>Whether activation can be asked for at all in this build.</summary>
	public bool IsConfigured => _activation.IsConfigured;

	/// <summary>Whether a licence file is kept on this computer.</summary>
	public bool HoldsALicence => !string.IsNullOrWhiteSpace(_store.Current);

	public bool HasOutcome => Outcome is not null;

	/// <summary>Gives the pass tab the shell's way to the Cloud GPU card.</summary>
	public void AttachCloudGpu(ICloudGpuSurface surface)
	{
		ArgumentNullException.ThrowIfNull(surface);
		_cloudGpu = surface;
		OpenCloudGpuCommand.NotifyCanExecuteChanged();
	}

	private bool CanOpenCloudGpu() => _cloudGpu is not null;

	[RelayCommand(CanExecute = nameof(CanOpenCloudGpu))]
	private void OpenCloudGpu() => _cloudGpu?.Show();

	private bool CanActivate() => IsConfigured && !IsActivating && !string.IsNullOrWhiteSpace(LicenceKey);

	[RelayCommand(CanExecute = nameof(CanActivate))]
	private async Task ActivateAsync(CancellationToken cancellationToken)
	{
		IsActivating = true;
		Outcome = ActivatingNote;
		OutcomeIsFailure = false;
		try
		{
			var result = await _activation.ActivateAsync(LicenceKey.Trim(), _machine.Current, cancellationToken).ConfigureAwait(true);
			// Only a licence file the service hands back is kept; a success without one saves nothing.
			if (result.Succeeded && !string.IsNullOrWhiteSpace(result.Certificate))
			{
				_store.Save(result.Certificate);
				OnPropertyChanged(nameof(HoldsALicence));
			}
			OutcomeIsFailure = !result.Succeeded;
			Outcome = result.Message;
		}
		finally
		{
			IsActivating = false;
		}
	}
}
