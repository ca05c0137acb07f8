/*
 * Why a record that names photograph copies could not be read, and which record it was: the
 * sweep that releases copies stops rather than guess while any of them cannot be read.
 */
namespace DradeDor.Wizard;

/// <summary>Why a record could not be read.</summary>
public enum UnreadableReason
{
    /// <summary>Another program holds it open.</summary>
    InUse,
    /// <summary>This computer does not allow reading it.</summary>
    NotAllowed,
    /// <summary>What it holds cannot be read whole.</summary>
    Incomplete,
    /// <summary>The drive that holds it cannot be reached.</summary>
    Unreachable,
}

/// <summary>Which record could not be read.</summary>
public enum UnreadableSet
{
    ThisLikeness,
    AnotherLikeness,
    Draft,
    ProjectsFolder,
}
