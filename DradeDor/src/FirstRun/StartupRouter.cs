/*
 * The startup decision: a profile that is set up (or whose owner chose to set up later) and whose
 * consent covers the current wording opens on the work area; anything else opens on onboarding,
 * which walks only the Welcome step when setup itself is already done.
 */
using DradeDor.Onboarding;

namespace DradeDor.FirstRun;

/// <summary>Where the window opens.</summary>
public enum StartupRoute
{
    /// <summary>The first-run onboarding wizard.</summary>
    Onboarding,
    /// <summary>The work area.</summary>
    Work,
}

/// <summary>Decides where the window opens.</summary>
public interface IStartupRouter
{
    StartupRoute Resolve();
}

/// <summary>The <see cref="IStartupRouter"/> over the first-run state and the consent record.</summary>
public sealed class StartupRouter(IFirstRunState firstRun, IConsentRecord? consent = null) : IStartupRouter
{
    /// <summary>The consent wording the Welcome step records today.</summary>
    internal const int CurrentWordingVersion = 2;

    private readonly IFirstRunState _firstRun = firstRun ?? throw new ArgumentNullException(nameof(firstRun));

    public StartupRoute Resolve()
    {
        var state = _firstRun.Assess();
        if (!state.IsSetUp && !state.SetupLater)
        {
            return StartupRoute.Onboarding;
        }
        // Without a consent record nothing can be asked again, so setup alone decides.
        return consent is null || consent.Covers(CurrentWordingVersion)
            ? StartupRoute.Work
            : StartupRoute.Onboarding;
    }
}
