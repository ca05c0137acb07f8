/*
 * The Calletec Cloud availability Settings shows as one value, as CalletecCloudAnswerAvailability
 * answers it.
 */
namespace DradeDor.Sections.Settings;

/// <summary>Where Calletec Cloud stands for the answers Settings offers.</summary>
public enum CalletecCloudAvailabilityAnswer
{
    /// <summary>The cloud answers may be chosen.</summary>
    Available,

    /// <summary>A sign-in comes first.</summary>
    NeedsSignIn,

    /// <summary>The tier catalogue has not answered yet.</summary>
    Checking,

    /// <summary>The catalogue listed no tier or did not answer.</summary>
    NotAvailable,
}
