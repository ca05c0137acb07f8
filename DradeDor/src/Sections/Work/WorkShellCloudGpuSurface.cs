/*
 * The shell's way to the Cloud GPU card for screens that have none of their own.
 */
using DradeDor.Navigation;

namespace DradeDor.Sections.Work;

/// <summary>Shows the footer's Cloud GPU tab.</summary>
internal sealed class WorkShellCloudGpuSurface(WorkShellViewModel shell) : ICloudGpuSurface
{
    public void Show() => shell.Show("cloud-gpu");
}
