/*
 * The checks the worker makes before training begins; IsRefusal tells a failure that is one of
 * their refusals (no CUDA device the worker can use) from a failure of the run itself.
 */
namespace Calletec.Worker.Training;

public static class TrainingPreflight
{
    public static bool IsRefusal(string? error) => CudaDeviceGate.IsRefusal(error);
}
