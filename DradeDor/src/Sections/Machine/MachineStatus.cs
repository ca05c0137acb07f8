/*
 * Pairs a status word with its mark and exposes one flag per mark for binding, plus two groupings
 * of the marks.
 */
namespace DradeDor.Sections.Machine;

/// <summary>What a screen's colored mark says about the machine: a word and its mark, or nothing.</summary>
public sealed record MachineStatus(string Word, MachineStatusMark Mark)
{
    /// <summary>The nothing standing for a read that hasn't said yet.</summary>
    public static MachineStatus None { get; } = new(null, MachineStatusMark.None);

    public bool HasWord => Word is not null;

    public bool IsGood => Mark == MachineStatusMark.Good;

    public bool IsWarn => Mark == MachineStatusMark.Warn;

    public bool IsError => Mark == MachineStatusMark.Error;

    public bool IsLive => Mark == MachineStatusMark.Live;

    public bool IsWaiting => Mark == MachineStatusMark.Waiting;

    public bool IsQuiet => Mark == MachineStatusMark.Quiet;

    public bool IsSpent => Mark == MachineStatusMark.Spent;

    /// <summary>
    /// Marks split into dots (Good, Warn, Error, Spent, Live) and rings (Waiting, Quiet); None is
    /// neither.
    /// </summary>
    public bool IsDot =>
        Mark is MachineStatusMark.Good or MachineStatusMark.Warn or MachineStatusMark.Error
            or MachineStatusMark.Spent or MachineStatusMark.Live;

    public bool IsRing => Mark is MachineStatusMark.Waiting or MachineStatusMark.Quiet;
}
