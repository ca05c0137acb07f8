/*
 * Tests EmailNotifications in two ways: the mail choices it keeps in a JSON settings file over a
 * per-test temporary folder, and how it turns mail on once an email sign-in finishes. The sign-in
 * test runs a loopback HttpListener that answers the start and finish sign-in paths with fixed
 * JSON. The test passes one CalletecCloudSession both to EmailNotifications and to the sign-in
 * calls. So the mail turns on without a second call to EmailNotifications, and that can only
 * happen if EmailNotifications follows the session.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calletec.Infrastructure.Cloud;
using DradeDor.Notifications;
using DradeDor.Sections.Settings;

namespace DradeDor.Tests.Settings;

public sealed class EmailNotificationsSettingsTests : IDisposable
{
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens, so each test instance gets
    /// a folder of its own and runs never share settings.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dradedor-email-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A test that fails before anything is written leaves no folder, and Directory.Delete
        // throws on a missing path, so the check comes first.
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void The_mail_choices_are_kept_in_the_settings_file_across_a_restart()
    {
        var file = JsonSettingsStore.FileFor(_root);
        // The using block disposes the first instance before a second one opens the same file,
        // which is how the test models a restart.
        using (var email = new EmailNotifications(new JsonSettingsStore(file)))
        {
            // A file that has never been written reads back as exactly the Off settings.
            Assert.Equal(EmailNotificationSettings.Off, email.Current);
            email.ChooseModelsMail(false);
        }

        var again = new EmailNotifications(new JsonSettingsStore(file));

        // Only Models differs from Off, so this shows that the one choice made before the restart,
        // and nothing else, came back from the file.
        Assert.Equal(EmailNotificationSettings.Off with { Models = false }, again.Current);
        // Without Calletec Cloud there is nothing to mail through: the block is not offered.
        Assert.False(again.IsOffered);
    }

    [Fact]
    public async Task Turning_mail_on_then_signing_in_by_email_turns_it_on_for_the_signed_in_address()
    {
        // The plane on loopback: the link is followed at once, and the finish names the account.
        var port = FreePort();
        using var plane = new HttpListener();
        plane.Prefixes.Add($"http://127.0.0.1:{port}/");
        plane.Start();
        // The serve loop runs only while the listener is listening; the task is discarded, so
        // nothing observes how it ends when the listener is disposed at the end of the test.
        _ = Task.Run(async () =>
        {
            while (plane.IsListening)
            {
                var context = await plane.GetContextAsync();
                // Any path other than the two sign-in paths gets an empty JSON object.
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/v1/auth/email/start" => "{\"matchingCode\":\"AB12\",\"handle\":\"h1\"}",
                    "/v1/auth/email/finish" => "{\"bearer\":\"b1\",\"account\":\"ana@example.org\"}",
                    _ => "{}",
                };
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        var options = new CalletecSecureCloudOptions { BaseUrl = new Uri($"http://127.0.0.1:{port}") };
        var session = new CalletecCloudSession(options);
        using var email = new EmailNotifications(
            new JsonSettingsStore(JsonSettingsStore.FileFor(_root)), new CalletecCloudNotifier(options), session);

        // With no one signed in, turning on can't pick an address yet, so it answers NeedsSignIn
        // and the sign-in below has to complete it.
        Assert.Equal(EmailTurnOnAnswer.NeedsSignIn, await email.TurnOnAsync());
        var pending = await session.StartEmailSignInAsync("ana@example.org");
        await session.FinishEmailSignInAsync(pending!);

        // The address is the account from the finish response, not anything passed to
        // EmailNotifications.
        Assert.True(email.IsOn);
        Assert.Equal("ana@example.org", email.Current.Address);
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port; disposing the TcpListener at the end
        // of the method releases it for the HttpListener to bind.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
