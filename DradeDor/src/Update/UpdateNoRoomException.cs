/*
 * An update that cannot be fetched because the drive it lands on is short of room: the drive and
 * the bytes it needs, and the sentence that names them.
 */
using System.Globalization;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Update;

/// <summary>The update does not fit on its drive.</summary>
public sealed class UpdateNoRoomException(string driveName, long neededBytes)
    : Exception($"The update needs {neededBytes} bytes on {driveName}.")
{
    public string DriveName { get; } = driveName;

    public long NeededBytes { get; } = neededBytes;

    /// <summary>The person's sentence for a drive without room for the update.</summary>
    public static string Sentence(string driveName, long neededBytes) =>
        string.Format(CultureInfo.InvariantCulture,
            "The update needs {0} free on {1}. Free some room there, then update again.",
            ByteSize.Describe(neededBytes), driveName);
}
