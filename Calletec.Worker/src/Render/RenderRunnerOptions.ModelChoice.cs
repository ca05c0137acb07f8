/*
 * The model choice a RenderRunnerOptions carries, apart so the rest of the options builds without it.
 */
using Calletec.Infrastructure.ModelChoice;

namespace Calletec.Worker.Render;

public sealed partial class RenderRunnerOptions
{
    public IModelChoiceService? ModelChoice { get; init; }
}
