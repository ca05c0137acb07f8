/*
 * Waits for the Hostinger sign-in on this computer's loopback: it listens on the redirect
 * address, opens the consent page through the launcher, and takes the one callback that comes
 * back, answering the browser with a short page. A callback that carries an error, or none that
 * carries a code, ends the wait with the reason.
 */
using System.Net;
using System.Text;
using System.Web;

namespace Calletec.Infrastructure.Hostinger;

public sealed class LoopbackHostingerOAuthBrowser(IHostingerOAuthUrlLauncher launcher) : IHostingerOAuthBrowser
{
    private readonly IHostingerOAuthUrlLauncher _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));

    public async Task<HostingerOAuthAuthorizationResult> WaitForAuthorizationAsync(
        Uri authorizationUrl,
        string redirectUri,
        string expectedState,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(authorizationUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(redirectUri);
        var redirect = new Uri(redirectUri);
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect.GetLeftPart(UriPartial.Authority) + "/");
        listener.Start();
        _launcher.Open(authorizationUrl);

        using var registration = cancellationToken.Register(listener.Stop);
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException && cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            // Requests for anything but the callback path (a browser's favicon) are turned away.
            if (!string.Equals(context.Request.Url?.AbsolutePath.TrimEnd('/'), redirect.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            var query = HttpUtility.ParseQueryString(context.Request.Url!.Query);
            var code = query["code"];
            var state = query["state"] ?? string.Empty;
            var error = query["error_description"] ?? query["error"];
            await AnswerAsync(context.Response, error is null && !string.IsNullOrEmpty(code)).ConfigureAwait(false);
            if (error is not null)
                throw new InvalidOperationException("Hostinger did not connect: " + error + ".");
            if (string.IsNullOrEmpty(code))
                throw new InvalidOperationException("Hostinger returned no authorization code. Connect was not completed.");
            return new HostingerOAuthAuthorizationResult(code, state);
        }
    }

    private static async Task AnswerAsync(HttpListenerResponse response, bool connected)
    {
        var page = Encoding.UTF8.GetBytes(
            "<!doctype html><meta charset=\"utf-8\"><title>Calletec</title><p>"
            + (connected ? "Hostinger is connected. You can close this window and return to Calletec." : "Hostinger did not connect. You can close this window and return to Calletec.")
            + "</p>");
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = page.Length;
        await response.OutputStream.WriteAsync(page).ConfigureAwait(false);
        response.Close();
    }
}
