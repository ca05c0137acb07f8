/*
 * Causes a failed child process can be put down to, with Unknown as the zero default.
 */
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Training;

namespace Calletec.Worker;

internal enum ChildFailureCause
{
    Unknown = 0,

    OutOfMemory = 1,

    GpuBusy = 2

}
