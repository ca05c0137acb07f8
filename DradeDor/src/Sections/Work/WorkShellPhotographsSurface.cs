/*
 * The shell's way to the photographs (New likeness) screen for screens that have none of their own.
 */
using DradeDor.Navigation;

namespace DradeDor.Sections.Work;

/// <summary>Shows the New likeness tab.</summary>
internal sealed class WorkShellPhotographsSurface(WorkShellViewModel shell) : IPhotographsSurface
{
    public void Show() => shell.Show(WorkShellViewModel.NewLikenessTabId);
}
