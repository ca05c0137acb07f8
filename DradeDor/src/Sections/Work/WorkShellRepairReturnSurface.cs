/*
 * Where Settings sends the owner back after a scoped repair: to Scenes, or to the Training tab whose
 * passage is told what was put right.
 */
using DradeDor.Ceremony.Passage;
using DradeDor.Sections.Settings;

namespace DradeDor.Sections.Work;

/// <summary>Returns from a repair to the scene or to the run the gap stopped.</summary>
internal sealed class WorkShellRepairReturnSurface(WorkShellViewModel shell, PassageViewModel passage) : IRepairReturnSurface
{
    public void ReturnToScene() => shell.Show(WorkShellViewModel.ScenesTabId);

    public void ReturnToRun(NamedToolsGap? repairedGap)
    {
        if (repairedGap is { } repaired)
            passage.NoteToolsRepaired(repaired);
        shell.Show(WorkShellViewModel.TrainingTabId);
    }
}
