/*
 * Hosts the email delivery page; its markup binds the message bars, address box and sign-in strip
 * to the view model, and the code-behind only loads that markup.
 */
using Avalonia.Controls;
using DradeDor.Localization;
using DradeDor.Messages;
using DradeDor.Sections.CloudGpu;
using DradeDor.Windows;

namespace DradeDor.Notifications.Views;

/// <summary>
/// The Email delivery page: outcome messages on top, then the address box with
/// "Use this address", then the inline CalletecCloudSignInStrip.
/// </summary>
public partial class EmailNotificationsDetailView : UserControl
{
    public EmailNotificationsDetailView()
    {
        InitializeComponent();
    }
}
