/*
 * The mark a machine status word carries beside it: a filled dot for a settled answer, a ring for
 * one that waits or rests, none at all.
 */
namespace DradeDor.Sections.Machine;

/// <summary>The mark beside a machine status word.</summary>
public enum MachineStatusMark
{
    /// <summary>No mark.</summary>
    None,
    /// <summary>Ready.</summary>
    Good,
    /// <summary>Works, but short of comfortable.</summary>
    Warn,
    /// <summary>Cannot do the work.</summary>
    Error,
    /// <summary>Working now.</summary>
    Live,
    /// <summary>Waiting on something.</summary>
    Waiting,
    /// <summary>Not doing this work.</summary>
    Quiet,
    /// <summary>Stopped.</summary>
    Spent,
}
