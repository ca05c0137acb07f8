/*
 * Raised when a gated job is refused because no paid pass can be presented for it. The message is
 * the decision's own sentence, so a screen can show it as it stands.
 */
using Calletec.Core.Licensing;

namespace Calletec.Infrastructure.Jobs;

/// <summary>A gated job was refused by the entitlement decision carried here.</summary>
public sealed class EntitlementRefusedException : InvalidOperationException
{
    public EntitlementRefusedException(EntitlementDecision decision)
        : base((decision ?? throw new ArgumentNullException(nameof(decision))).Message)
    {
        Decision = decision;
    }

    /// <summary>The refusal, with its reason.</summary>
    public EntitlementDecision Decision { get; }
}
