/*
 * Only these fixed windows can be expressed; None is the default.
 */
namespace Calletec.Infrastructure.RunPod;

public enum RenderCardWarmWindow
{
    None,
    TwoMinutes,
    FiveMinutes,
    FifteenMinutes
}
