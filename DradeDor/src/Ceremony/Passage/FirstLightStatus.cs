/*
 * What the owner is told when the first scene did not come: the notice and how loud its toast is,
 * or nothing for a first scene that came, or that the owner stopped. A render-setup gap speaks in
 * its own words.
 */
using DradeDor.Navigation;

namespace DradeDor.Ceremony.Passage;

internal static class FirstLightStatus
{
    public static (string, ToastSeverity)? Notice(FirstLightResult result, RenderSetupGap? gap)
    {
        if (result is FirstLightResult.Success or FirstLightResult.Cancelled)
        {
            return null;
        }
        if (gap is { } setup)
        {
            return (setup.Notice, ToastSeverity.Warn);
        }
        return result switch
        {
            FirstLightResult.NoTrigger => ("The first scene was not made: this likeness has no trigger word to render with. Your likeness is kept.", ToastSeverity.Warn),
            FirstLightResult.NoPath => ("The first scene was not made: no saved version of this likeness was found to render with.", ToastSeverity.Warn),
            FirstLightResult.NoWorker => ("The first scene was not made: Calletec's worker could not be reached. Your likeness is kept.", ToastSeverity.Warn),
            FirstLightResult.RenderModelArriving => (RenderSetupCopy.PassageArrivingLead + " " + RenderSetupCopy.PassageArrivingWithoutFigure, ToastSeverity.Info),
            _ => (RenderSetupCopy.GenericFailureNotice, ToastSeverity.Error),
        };
    }
}
