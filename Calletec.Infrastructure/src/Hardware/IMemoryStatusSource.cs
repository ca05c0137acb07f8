/*
 * Memory status query that reports success and yields total and available physical bytes.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Reads total and available physical memory from the operating system.
/// </summary>
internal interface IMemoryStatusSource
{
    bool TryGetStatus(out ulong totalPhysicalBytes, out ulong availablePhysicalBytes);
}
