/*
 * The startup log's contract: one launch record per process, and the start and end of each
 * setup stage with how it ended.
 */
using Calletec.Infrastructure.Journal;
using DradeDor.Onboarding;

namespace DradeDor.Diagnostics;

/// <summary>How a setup stage ended.</summary>
public enum SetupStageOutcome
{
    /// <summary>It finished.</summary>
    Done,
    /// <summary>The owner stopped it.</summary>
    Stopped,
    /// <summary>It failed with an exception.</summary>
    Threw,
    /// <summary>The window closed while it ran.</summary>
    Closed,
}

/// <summary>This process's startup log.</summary>
public interface IStartupLog
{
    /// <summary>The log file's path.</summary>
    string FilePath { get; }

    void RecordLaunch(ProfileResolution? profile, HonouredOverrideSet honoured = default);

    void RecordStageStarted(PreparingStage stage);

    void RecordStageEnded(PreparingStage stage, SetupStageOutcome outcome, TimeSpan took);
}
