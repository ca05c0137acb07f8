/*
 * Null-object country sources and the mark-settings contract. The two No…Country classes always
 * answer null from Read. NoConnectionCountry does not override ReadAsync, so the interface default
 * hands back that null as a completed task. IOutputMarkProfile supplies defaults for its change
 * event and read-failure flags, so a minimal holder implements only the settings and the two
 * country methods.
 */
namespace Calletec.Infrastructure.OutputMark;

/// <inheritdoc cref="IPaymentCardCountry"/>
/// <remarks>Used when the profile is empty, so the wiring does not need to know there is no card.</remarks>
public sealed class NoPaymentCardCountry : IPaymentCardCountry
{
    /// <inheritdoc />
    public string? Read() => null;
}

/// <inheritdoc cref="IConnectionCountry"/>
/// <remarks>Used when the profile is empty, so the wiring does not need to know there is no connection check.</remarks>
public sealed class NoConnectionCountry : IConnectionCountry
{
    /// <inheritdoc />
    public string? Read() => null;
}

/// <summary>The user's choice about the mark, whatever holds it.</summary>
public interface IOutputMarkProfile
{
    /// <summary>The country the user said the service was signed up from, or <see langword="null"/>.</summary>
    string? SignUpCountry { get; }

    /// <summary>Whether the user has confirmed that country.</summary>
    bool CountryConfirmed { get; }

    /// <summary>When the user confirmed it, or <see langword="null"/>.</summary>
    DateTimeOffset? CountryConfirmedAt { get; }

    /// <summary>Whether the user has read the notice, so it is not shown again.</summary>
    bool NoticeAcknowledged { get; set; }

    /// <summary>Whether the user wants the sentence regardless of reach or country.</summary>
    bool VoluntaryMark { get; set; }

    /// <summary>Records the user's confirmed country, keeping a country already recorded.</summary>
    void ConfirmCountry(string country);

    /// <summary>Forgets a recorded country, so the country rule stops applying.</summary>
    void ForgetCountry();

    /// <summary>Raised after any of the above changes the settings; by default never raised.</summary>
    event EventHandler? Changed
    {
        // The default accessors store nothing. Subscribers are silently dropped and never called
        // unless an implementation supplies its own event.
        add { }
        remove { }
    }

    /// <summary>Whether the settings files could not be read when the profile was created (defaults in memory).</summary>
    bool CouldNotRead => false;

    /// <summary>Whether an existing settings file was present but unreadable when the profile was created (defaults in memory).</summary>
    bool CouldNotParse => false;
}
