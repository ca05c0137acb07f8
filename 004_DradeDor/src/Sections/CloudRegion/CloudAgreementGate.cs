/*
 * The agreement tick in front of a likeness's photographs: the wording shown, its version, and the
 * owner's acceptance of it. Ticking records an acceptance of the version shown, now, under the
 * account given; a new wording unticks the box unless the accepted version still covers it; a kept
 * acceptance is put back only where it covers the wording shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.CloudRegion;

/// <summary>Holds the owner's agreement to the wording shown, and whether they may go on.</summary>
public sealed class CloudAgreementGate : ObservableObject
{
    private readonly string _account;
    private readonly TimeProvider _clock;
    private readonly Func<string, string, bool> _covers;
    private CloudAgreementAcceptance? _acceptance;

    /// <param name="account">The account an acceptance is recorded under.</param>
    /// <param name="clock">When an acceptance is made; the system clock when null.</param>
    /// <param name="wording">The agreement's wording as shown.</param>
    /// <param name="wordingVersion">The version of that wording.</param>
    /// <param name="covers">Whether an accepted version covers a wording's version; exact match when null.</param>
    public CloudAgreementGate(string account, TimeProvider? clock, string? wording, string? wordingVersion,
        Func<string, string, bool>? covers)
    {
        ArgumentNullException.ThrowIfNull(account);
        _account = account;
        _clock = clock ?? TimeProvider.System;
        _covers = covers ?? ((accepted, shown) => string.Equals(accepted, shown, StringComparison.Ordinal));
        Wording = wording;
        WordingVersion = wordingVersion;
    }

    /// <summary>The agreement's wording as shown.</summary>
    public string? Wording { get; private set; }

    /// <summary>The version of the wording shown.</summary>
    public string? WordingVersion { get; private set; }

    /// <summary>The acceptance standing now, or null while the box is unticked.</summary>
    public CloudAgreementAcceptance? Acceptance => _acceptance;

    /// <summary>The tick: setting it records or drops the acceptance of the wording shown.</summary>
    public bool Agreed
    {
        get => _acceptance is not null;
        set
        {
            if (value == Agreed)
                return;
            Take(value ? new CloudAgreementAcceptance(WordingVersion ?? string.Empty, _clock.GetUtcNow(), _account) : null);
        }
    }

    /// <summary>Whether the owner may go on: the agreement is ticked.</summary>
    public bool CanContinue => Agreed;

    /// <summary>Shows another wording; a tick its accepted version does not cover is taken off.</summary>
    public void ApplyWording(string wording, string wordingVersion)
    {
        Wording = wording;
        WordingVersion = wordingVersion;
        OnPropertyChanged(nameof(Wording));
        OnPropertyChanged(nameof(WordingVersion));
        if (_acceptance is { } acceptance && !_covers(acceptance.WordingVersion, wordingVersion))
            Take(null);
    }

    /// <summary>Puts a kept acceptance back; false where it does not cover the wording shown.</summary>
    public bool Restore(CloudAgreementAcceptance acceptance)
    {
        ArgumentNullException.ThrowIfNull(acceptance);
        if (!_covers(acceptance.WordingVersion, WordingVersion ?? string.Empty))
            return false;
        Take(acceptance);
        return true;
    }

    private void Take(CloudAgreementAcceptance? acceptance)
    {
        _acceptance = acceptance;
        OnPropertyChanged(nameof(Acceptance));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(Agreed));
    }
}
