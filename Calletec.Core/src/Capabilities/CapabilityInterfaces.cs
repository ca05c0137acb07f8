/*
 * Sets out what a backend declares about itself, namely its privacy posture and how its cost is
 * stated. It also gives the typed reasons a step can find no backend, and one interface that
 * exposes a backend's declaration.
 */
namespace Calletec.Core.Capabilities;

/// <summary>
/// The privacy posture of a backend. Unstated is not safe data: a backend that forgot to declare
/// its posture is not treated as private.
/// </summary>
public enum PrivacyPosture
{
    /// <summary>
    /// This is the first member, so a field of this type that nothing sets holds Unstated.
    /// </summary>
    Unstated,
    NeverLeavesTheOwnersMachine,
    RentedHardwareInTheOwnersAccount,
    ThirdPartyHostedModel,
}

/// <summary>
/// How a backend's price is stated. Unstated rates are not zero -- they are unknown, and an
/// unknown bill is never represented as a known small one.
/// </summary>
public enum CostShape
{
    /// <summary>
    /// This is the first member, so default(CostShape) is Unstated and not a rate.
    /// </summary>
    Unstated,
    PerSecond,
    PerGeneration,
}

/// <summary>
/// Why no backend meets a step's demand, as one typed value rather than words reassembled at
/// each call site.
/// </summary>
public enum CapabilityRefusalReason
{
    /// <summary>
    /// None is the zero value and stands for no refusal.
    /// </summary>
    None,
    StepNamedNoCapability,
    NoBackendServesTheCapability,
    NoBackendMeetsThePrivacyRequirement,
    PayloadExceedsEveryBackendCeiling,
    DurationExceedsEveryBackendTimeout,
}

/// <summary>
/// The descriptor a backend author writes once; everything generic that touches
/// the backend reads from it.
/// </summary>
public interface IExecutionBackend
{
    BackendDeclaration Declaration { get; }
}
