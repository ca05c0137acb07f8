/*
 * Builds ProcessSpec commands from a job request and render knobs, either for a single render or
 * for a RenderBatchCommand.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;

namespace Calletec.Worker.Render;

public interface IRenderCommandFactory
{
    ProcessSpec CreateRenderCommand(JobRequest request, RenderKnobs knobs);

    ProcessSpec CreateBatchCommand(JobRequest request, RenderKnobs knobs, RenderBatchCommand command);
}
