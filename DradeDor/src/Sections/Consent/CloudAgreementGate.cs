/*
 * The upload agreement's tick box, as the new-likeness screen holds it: the wording shown with its
 * version, and the acceptance the tick makes (the version, when, and the account). A tick stands
 * only while its accepted version covers the wording in hand: ApplyWording unticks an acceptance
 * the new wording is not covered by, and Restore takes back a stored acceptance only when it
 * covers the wording.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Sections.CloudRegion;

namespace DradeDor.Sections.Consent;

public sealed class CloudAgreementGate : ObservableObject
{
    private readonly string _account;
    private readonly TimeProvider _clock;
    private readonly Func<string, string, bool> _covers;
    private CloudAgreementAcceptance? _acceptance;

    /// <param name="account">The account an acceptance made here is made by.</param>
    /// <param name="covers">Whether an accepted version covers a wording's version; ordinal equality when null.</param>
    public CloudAgreementGate(string account, TimeProvider? clock, string? wording, string? version, Func<string, string, bool>? covers)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        _account = account;
        _clock = clock ?? TimeProvider.System;
        _covers = covers ?? ((accepted, shown) => string.Equals(accepted, shown, StringComparison.Ordinal));
        Wording = wording ?? string.Empty;
        Version = version ?? string.Empty;
    }

    /// <summary>The agreement's words, as the box shows them.</summary>
    public string Wording { get; private set; }

    /// <summary>The version of <see cref="Wording"/>, which an acceptance names.</summary>
    public string Version { get; private set; }

    /// <summary>The acceptance the tick stands on; null while unticked.</summary>
    public CloudAgreementAcceptance? Acceptance => _acceptance;

    /// <summary>Whether photographs may go on: an acceptance that covers the wording in hand.</summary>
    public bool CanContinue => _acceptance is { } acceptance && _covers(acceptance.WordingVersion, Version);

    /// <summary>The tick. Ticking accepts the wording in hand now; unticking withdraws the acceptance.</summary>
    public bool Agreed
    {
        get => _acceptance is not null;
        set
        {
            if (value == Agreed)
            {
                return;
            }

            Take(value ? new CloudAgreementAcceptance(Version, _clock.GetUtcNow(), _account) : null);
        }
    }

    /// <summary>Puts a stored acceptance back on the box; false when it does not cover the wording in hand.</summary>
    public bool Restore(CloudAgreementAcceptance acceptance)
    {
        ArgumentNullException.ThrowIfNull(acceptance);
        if (!_covers(acceptance.WordingVersion, Version))
        {
            return false;
        }

        Take(acceptance);
        return true;
    }

    /// <summary>Shows other wording; a standing acceptance it is not covered by is withdrawn.</summary>
    public void ApplyWording(string wording, string version)
    {
        ArgumentNullException.ThrowIfNull(wording);
        ArgumentNullException.ThrowIfNull(version);
        Wording = wording;
        Version = version;
        OnPropertyChanged(nameof(Wording));
        OnPropertyChanged(nameof(Version));
        if (_acceptance is { } acceptance && !_covers(acceptance.WordingVersion, version))
        {
            Take(null);
        }
        else
        {
            OnPropertyChanged(nameof(CanContinue));
        }
    }

    private void Take(CloudAgreementAcceptance? acceptance)
    {
        _acceptance = acceptance;
        OnPropertyChanged(nameof(Acceptance));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(Agreed));
    }
}
