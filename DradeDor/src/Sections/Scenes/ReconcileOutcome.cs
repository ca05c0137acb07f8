using Calletec.Infrastructure.Journal;

namespace DradeDor.Sections.Scenes;

/// <summary>The outcome of one reconcile: what found a place and what did not.</summary>
public sealed record ReconcileOutcome(int Admitted, int Withheld);
