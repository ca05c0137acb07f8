/*
 * Delegate taking a job id, a path, a country and a mark flag, and returning a task.
 */
namespace Calletec.Worker.Render;

public delegate Task OutputMarkSeal(
    Infrastructure.Jobs.JobId job,
    string path,
    string country,
    bool mark,
    CancellationToken cancellationToken);
