/*
 * Result of one NVIDIA tool query, ranging from a reply through a missing tool, a failure and a
 * timeout to an unsupported platform.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>What one call to <see cref="INvidiaSmiShim"/> came to.</summary>
public enum NvidiaSmiOutcome
{
    Answered,
    NotFound,
    Failed,
    TimedOut,
    NotOnThisPlatform,
}
