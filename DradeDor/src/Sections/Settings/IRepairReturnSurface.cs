namespace DradeDor.Sections.Settings;

/// <summary>Where a finished scoped repair goes back to: the scene or the run the gap stopped.</summary>
public interface IRepairReturnSurface
{
    void ReturnToScene();

    void ReturnToRun(NamedToolsGap? repairedGap);
}
