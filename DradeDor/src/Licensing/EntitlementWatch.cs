/*
 * The app's view of the entitlement gate: whether a licensed feature is open now (and if not, the
 * gate's own words why), a command that opens the pass tab, and a Changed signal raised whenever
 * the licence on this computer changes so screens re-ask. The pass tab is reached through the
 * surface the main window attaches once the work shell exists; until then ShowPass can't run.
 */
using Calletec.Core.Licensing;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Navigation;

namespace DradeDor.Licensing;

/// <summary>Where "See your pass" takes the person: the work shell's pass tab.</summary>
public interface IPassSurface
{
	void ShowPass();
}

/// <summary>Whether each licensed feature is open, and the way to the pass.</summary>
public interface IEntitlementWatch
{
	/// <summary>Open, or withheld with the words why.</summary>
	Availability ForFeature(string featureId);

	/// <summary>Opens the pass tab.</summary>
	IRelayCommand ShowPass { get; }

	/// <summary>Raised when what the licence opens may have changed.</summary>
	event EventHandler? Changed;

	/// <summary>Gives the watch the surface its ShowPass opens.</summary>
	void Attach(IPassSurface surface);
}

public sealed class EntitlementWatch : IEntitlementWatch, IDisposable
{
	private readonly IEntitlementGate _gate;
	private readonly ILicenceStore? _store;
	private readonly RelayCommand _showPass;
	private IPassSurface? _surface;

	public EntitlementWatch(IEntitlementGate gate, ILicenceStore? store = null)
	{
		ArgumentNullException.ThrowIfNull(gate);
		_gate = gate;
		_store = store;
		_showPass = new RelayCommand(() => _surface?.ShowPass(), () => _surface is not null);
		if (_store is not null)
		{
			_store.Changed += OnLicenceChanged;
		}
	}

	public IRelayCommand ShowPass => _showPass;

	public event EventHandler? Changed;

	public Availability ForFeature(string featureId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
		var decision = _gate.EvaluateFeature(featureId);
		if (decision.IsAllowed)
		{
			return Availability.Available;
		}
		return Availability.Withheld(string.IsNullOrWhiteSpace(decision.Message)
			? EntitlementDecision.MessageFor(decision.Reason)
			: decision.Message);
	}

	public void Attach(IPassSurface surface)
	{
		ArgumentNullException.ThrowIfNull(surface);
		_surface = surface;
		_showPass.NotifyCanExecuteChanged();
	}

	private void OnLicenceChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

	public void Dispose()
	{
		if (_store is not null)
		{
			_store.Changed -= OnLicenceChanged;
		}
	}
}
