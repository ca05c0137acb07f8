/*
 * Continue ignores its reader and returns a successful Result at once.
 */
using System.Threading.Channels;

namespace Calletec.Infrastructure.Jobs;

public sealed partial class JobRuntime
{
    private static ValueTask<Result> Continue(ChannelReader<Notice> reader) =>
        Result.Ok().ToValueTask();
}
