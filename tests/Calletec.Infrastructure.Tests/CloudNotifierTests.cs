/*
 * Runs a local HttpListener that answers each notify request with the next status code from a
 * queue and records the request's path, authorization header and body. Seven notifications meet
 * six answers. The test checks how each status maps to an outcome, that a 401 clears the bearer
 * token, and that options with nothing set give Unconfigured.
 */
using System.Net;
using System.Net.Sockets;
using Calletec.Infrastructure.Cloud;

namespace Calletec.Infrastructure.Tests;

/// <summary>The e-mail notices asked of Calletec Cloud: each answer of the plane as an outcome.</summary>
public class CloudNotifierTests
{
    [Fact]
    public async Task Each_answer_of_the_plane_is_an_outcome_and_a_refused_sign_in_signs_the_app_out()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var asked = new List<string>();
        var answers = new Queue<HttpStatusCode>([HttpStatusCode.OK, HttpStatusCode.Conflict, HttpStatusCode.TooManyRequests, HttpStatusCode.NotFound, HttpStatusCode.InternalServerError, HttpStatusCode.Unauthorized]);
        // The server loop stops after the sixth answer, and awaiting it later confirms every
        // queued answer was used.
        var serving = Task.Run(async () =>
        {
            while (answers.Count > 0)
            {
                var call = await listener.GetContextAsync();
                using (var reader = new StreamReader(call.Request.InputStream))
                    asked.Add($"{call.Request.Url!.AbsolutePath} {call.Request.Headers["Authorization"]} {await reader.ReadToEndAsync()}");
                call.Response.StatusCode = (int)answers.Dequeue();
                call.Response.Close();
            }
        });
        var options = new CalletecSecureCloudOptions { BaseUrl = new Uri($"http://127.0.0.1:{port}"), BearerToken = "cc_ada" };
        var notifier = new CalletecCloudNotifier(options);

        // Traced in order: 200 gives Sent, 409 AddressMismatch, 429 Limited, 404 NotAvailable for
        // the empty address, 500 Failed and 401 SignedOut. The 401 clears the token, so the
        // seventh call returns SignedOut without sending a request, which is why only six requests
        // arrive.
        CalletecCloudNotifyOutcome[] outcomes = [
            await notifier.NotifyAsync("ada@example.org", CalletecCloudNotifyEvent.TrainingFinished),
            await notifier.NotifyAsync("bob@example.org", CalletecCloudNotifyEvent.AddressCheck),
            await notifier.NotifyAsync("ada@example.org", CalletecCloudNotifyEvent.SetupReady),
            await notifier.NotifyAsync("", CalletecCloudNotifyEvent.AddressCheck),
            await notifier.NotifyAsync("ada@example.org", CalletecCloudNotifyEvent.ModelsReady),
            await notifier.NotifyAsync("ada@example.org", CalletecCloudNotifyEvent.SetupStopped),
            await notifier.NotifyAsync("ada@example.org", CalletecCloudNotifyEvent.TrainingStopped),
        ];
        await serving;

        Assert.Equal(
        [
            CalletecCloudNotifyOutcome.Sent, CalletecCloudNotifyOutcome.AddressMismatch, CalletecCloudNotifyOutcome.Limited,
            CalletecCloudNotifyOutcome.NotAvailable, CalletecCloudNotifyOutcome.Failed, CalletecCloudNotifyOutcome.SignedOut,
            CalletecCloudNotifyOutcome.SignedOut,
        ], outcomes);
        // The first request shows the wire form: the notify path, the bearer header, and a JSON
        // body holding the address and the event name.
        Assert.Equal("""/v1/account/notify Bearer cc_ada {"email":"ada@example.org","event":"TrainingFinished"}""", asked[0]);
        Assert.Equal(6, asked.Count);
        Assert.Null(options.BearerToken);
        Assert.Equal(CalletecCloudNotifyOutcome.Unconfigured, await new CalletecCloudNotifier(new CalletecSecureCloudOptions()).NotifyAsync("ada@example.org", CalletecCloudNotifyEvent.SetupReady));
    }

    private static int FreePort()
    {
        // Binding port 0 lets the system choose a free port. Disposing the listener releases that
        // port for HttpListener to take.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
