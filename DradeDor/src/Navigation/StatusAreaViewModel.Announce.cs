/*
 * Announces a job's last frame in the status area: the frame's own message when it has one,
 * otherwise a plain stopped or finished sentence.
 */
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Navigation;

public sealed partial class StatusAreaViewModel
{
    internal const string StoppedCopy = "Stopped.";

    /// <summary>Posts what a job's last frame says: a stop as news, a failure as a warning.</summary>
    public void Announce(JobProgress last)
    {
        ArgumentNullException.ThrowIfNull(last);
        var message = string.IsNullOrWhiteSpace(last.Message) ? StoppedCopy : last.Message;
        Post(message, last.Cancelled ? ToastSeverity.Info : ToastSeverity.Warn);
    }
}
