using DradeDor.Notifications;
using DradeDor.Sections.Settings;

namespace DradeDor.Tests.Settings;

public sealed class EmailNotificationsSettingsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dradedor-email-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void The_mail_choices_are_kept_in_the_settings_file_across_a_restart()
    {
        var file = JsonSettingsStore.FileFor(_root);
        using (var email = new EmailNotifications(new JsonSettingsStore(file)))
        {
            Assert.Equal(EmailNotificationSettings.Off, email.Current);
            email.ChooseModelsMail(false);
        }

        var again = new EmailNotifications(new JsonSettingsStore(file));

        Assert.Equal(EmailNotificationSettings.Off with { Models = false }, again.Current);
        // Without Calletec Cloud there is nothing to mail through: the block is not offered.
        Assert.False(again.IsOffered);
    }
}
