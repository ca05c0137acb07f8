/*
 * An immutable snapshot of one liveness assessment: the judged state, the evidence and timing
 * behind it, and tallies of scene outcomes.
 */
using System;

namespace Calletec.Core.Rendering.Sittings;

public sealed record SittingLiveness(SittingLivenessState State, SittingLivenessEvidence Evidence, DateTimeOffset? LastAliveUtc, TimeSpan? Silence, SittingStopReason? StopReason, int SceneCount, int ResolvedCount, int RemainingCount, int MadeCount, int WithheldCount, int FailedCount, int CancelledCount, int NotReachedCount, int FirstRemainingOrdinal, int UnreadableLines);
