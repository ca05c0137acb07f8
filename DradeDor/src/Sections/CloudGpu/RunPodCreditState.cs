namespace DradeDor.Sections.CloudGpu;

/// <summary>Which of the five readings of a RunPod balance a <see cref="RunPodCreditReading" /> is.</summary>
public enum RunPodCreditState
{
    NotRead,
    NoAccountKey,
    Unreachable,
    Read,
    Refused,

    /// <summary>The reader is asking the account right now.</summary>
    InFlight,
}
