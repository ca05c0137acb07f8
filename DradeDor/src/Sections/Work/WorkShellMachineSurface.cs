/*
 * The shell's way to the Machine card, for Settings.
 */
using DradeDor.Sections.Settings;

namespace DradeDor.Sections.Work;

/// <summary>Shows the footer's Machine tab.</summary>
internal sealed class WorkShellMachineSurface(WorkShellViewModel shell) : IMachineSurface
{
    public void Show() => shell.Show(WorkShellViewModel.MachineTabId);
}
