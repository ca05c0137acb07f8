/*
 * A three-way answer about a CUDA device, and a contract that returns a reading of it.
 */
namespace Calletec.Worker;

public enum CudaDeviceAnswer
{
    Present,
    Absent,
    Unknown
}

public interface ICudaDevicePresence
{
    CudaDeviceReading Read();
}
