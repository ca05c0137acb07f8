/*
 * Probes a path for its length in bytes; the result is nullable.
 */
namespace Calletec.Worker.Training;

public interface IRawModelProbe
{
    long? GetLengthBytes(string path);
}
