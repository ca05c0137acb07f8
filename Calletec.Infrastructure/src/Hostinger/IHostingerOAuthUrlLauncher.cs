/*
 * One-method seam for opening a Hostinger consent URL; opening the page is its whole job, and
 * nothing here waits for the redirect.
 */
namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Resolves the machine-wide handler for https consent URLs and launches that
/// exact executable with the complete URL supplied as one argument.
///
/// Resolving the handler ourselves, rather than using <c>ShellExecute</c>,
/// removes the need to trust the shell's second read of the registry. This is
/// a guard against a registry swap, not against a hostile handler, which could
/// ignore its argument entirely.
/// </summary>
public interface IHostingerOAuthUrlLauncher
{
    /// <summary>
    /// Returns nothing, so a caller learns of a failed launch only through an exception.
    /// </summary>
    void Open(Uri url);
}
