/*
 * The shell's way to the pass tab, for the entitlement watch's "See your pass".
 */
using DradeDor.Licensing;

namespace DradeDor.Sections.Work;

/// <summary>Shows the footer's pass tab.</summary>
public sealed class WorkShellPassSurface(WorkShellViewModel shell) : IPassSurface
{
    public void ShowPass() => shell.Show(WorkShellViewModel.PassTabId);
}
