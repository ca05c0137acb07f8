namespace Calletec.Infrastructure.Models;

/// <summary>
/// A host's request that a download stop where it is and keep its partial file for a later
/// resume, separate from cancellation (which also keeps it, but reports an abandoned call).
/// </summary>
public sealed class DownloadPause
{
    private volatile bool _requested;

    public bool IsRequested => _requested;

    public void Request() => _requested = true;
}
