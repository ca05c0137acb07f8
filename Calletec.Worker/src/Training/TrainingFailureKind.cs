/*
 * Kinds a training failure is sorted into, with Generic as the zero default.
 */
namespace Calletec.Worker.Training;

public enum TrainingFailureKind
{
    Generic = 0,
    OutOfMemory = 1,
    WrongDevice = 2,
    Stalled = 3,
    DiskFull = 4,
    Diverged = 5,
    BrokenVersion = 6,
    NoVersionSaved = 7,
    UnreadOutput = 8,
    SessionEnded = 9
}
