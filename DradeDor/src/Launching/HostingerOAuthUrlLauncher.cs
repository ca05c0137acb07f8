/*
 * Opens the Hostinger consent page through the app's link launcher; a launch that could not be
 * started is thrown, since the sign-in learns of a failed launch only through an exception.
 */
using Calletec.Infrastructure.Hostinger;
using DradeDor.Licensing;

namespace DradeDor.Launching;

/// <summary>The app's <see cref="IHostingerOAuthUrlLauncher"/>: the default browser, as every other link.</summary>
public sealed class HostingerOAuthUrlLauncher(ILinkLauncher links) : IHostingerOAuthUrlLauncher
{
    private readonly ILinkLauncher _links = links ?? throw new ArgumentNullException(nameof(links));

    public void Open(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (!_links.TryOpen(url))
        {
            throw new InvalidOperationException("No browser could be started for the sign-in page.");
        }
    }
}
