/*
 * Names the train-pipeline job kind and its request parameter keys. It also declares an internal
 * TrainingPlanVramSource enum with Card, Request and Blind members.
 */
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Training;

public static class TrainingJobKinds
{
    public const string Train = "train-pipeline";
}

public static class TrainingParameters
{
    public const string Project = "project";
    public const string WorkDir = "workDir";
    /// <summary>
    /// Has the same string value as WorkerParameters.FreeVramMb and VoiceParameters.FreeVramMb.
    /// </summary>
    public const string FreeVramMb = "freeVramMb";
    public const string BlocksToSwap = "blocksToSwap";
    public const string RentedGpuMemoryMb = "rentedGpuMemoryMb";
    public const string Resume = "resume";
    public const string RunStamp = "runStamp";
    public const string AgeConfirmedPhotographs = "ageConfirmedPhotographs";
}

internal enum TrainingPlanVramSource
{
    Card,
    Request,
    Blind
}
