/*
 * Carries a failed training run's kind, phase and trainer output tail, with a scrubbed reason line
 * worked out once at construction.
 */
using Calletec.Core.Training;

namespace Calletec.Worker.Training;

public sealed class TrainingFailureException : Exception
{
    public TrainingFailureException(
        TrainingFailureKind kind,
        TrainingPhase phase,
        string message,
        IReadOnlyList<string>? tail = null,
        string? reasonLine = null)
        : base(message)
    {
        Kind = kind;
        Phase = phase;
        // A null tail becomes empty, so Tail is never null. Reason is null only when no line was
        // given and the tail has no non-blank entry.
        Tail = tail ?? Array.Empty<string>();
        // After Tail, which the line is read from when the caller gave none; a line the caller
        // gave wins over the tail, and either one is scrubbed.
        Reason = reasonLine is null ? TrainerReasonLine.Of(Tail) : TrainerReasonLine.Scrub(reasonLine);
    }

    public TrainingFailureKind Kind { get; }

    public TrainingPhase Phase { get; }

    public IReadOnlyList<string> Tail { get; }

    public string? Reason { get; }
}
