/*
 * Two fixed choices of where training runs, each pairing a RemoteExecutionChoice with the title
 * shown for it; callers take one of the two static instances rather than building their own.
 */
namespace DradeDor.Sections.NewLikeness;

using Calletec.Core.Cloud;

public sealed record WhereTrainingRunsOption
{
    private WhereTrainingRunsOption(RemoteExecutionChoice choice, string title)
    {
        Choice = choice;
        Title = title;
    }

    public RemoteExecutionChoice Choice { get; }
    public string Title { get; }

    public static WhereTrainingRunsOption ThisComputer { get; } = new(RemoteExecutionChoice.OnThisMachine, "This computer");
    public static WhereTrainingRunsOption RentedGpu { get; } = new(RemoteExecutionChoice.OnARentedGpu, "A GPU you rent");
}
