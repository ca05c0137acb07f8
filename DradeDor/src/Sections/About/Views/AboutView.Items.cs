/*
 * The rows of the About page's licence lists: one line per font, and per third-party component its
 * name over its licence and note.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.About.Views;

public partial class AboutView
{
    private static Control BuildFontItem(string? font, INameScope scope) =>
        new TextBlock { Classes = { "rowProse" }, Text = font };

    private static Control BuildNoticeItem(ThirdPartyNotice? notice, INameScope scope) =>
        new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Classes = { "licenceTitle" }, Text = notice?.Component },
                new TextBlock
                {
                    Classes = { "rowProse" },
                    Text = string.IsNullOrEmpty(notice?.Note) ? notice?.Licence : $"{notice.Licence}. {notice.Note}",
                },
            },
        };
}
