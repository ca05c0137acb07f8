/*
 * Whether Calletec Cloud is on for the owner here: opted in, in a setup that uses the cloud, and
 * signed in.
 */
using Calletec.Core.Cloud;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Reads whether Calletec Cloud is on for this owner.</summary>
public static class CalletecCloudOnForOwner
{
    /// <summary>On when opted in, the setup uses the cloud, and the owner is signed in.</summary>
    public static bool Read(ICalletecCloudOptInStore? optIn, CalletecTrainingSetupMode? mode, bool signedIn) =>
        optIn is { IsOptedIn: true }
        && mode is CalletecTrainingSetupMode.CloudOnly or CalletecTrainingSetupMode.Both
        && signedIn;
}
