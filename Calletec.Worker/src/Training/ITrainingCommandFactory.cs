/*
 * Builds three process commands from one TrainingCommandContext: latent caching, text-encoder
 * caching and the training command itself.
 */
using Calletec.Infrastructure.Processes;

namespace Calletec.Worker.Training;

public interface ITrainingCommandFactory
{
    ProcessSpec CreateCacheLatentsCommand(TrainingCommandContext context);
    ProcessSpec CreateCacheTextEncoderCommand(TrainingCommandContext context);
    ProcessSpec CreateTrainCommand(TrainingCommandContext context);
}
