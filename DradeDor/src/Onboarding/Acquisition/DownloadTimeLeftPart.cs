
namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// One file's share of a time-left estimate: its id, the bytes done and expected, whether it is
/// arriving, and whether the setup waits on it.
/// </summary>
internal readonly record struct DownloadTimeLeftPart(string Id, long Done, long Total, bool Arriving, bool SetupWaits);
