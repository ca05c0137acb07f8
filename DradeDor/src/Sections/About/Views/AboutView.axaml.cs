/*
 * Builds the About page's whole visual tree in code, with no markup, and attaches it as this
 * control's content. Every changing value arrives through bindings by property name against the
 * DataContext, so those names must match the view model's properties exactly. AddStyles runs first
 * and registers styles that match on class and on element name. The tree is then assembled bottom
 * up, and the name scope is attached and completed only after the tree is finished. Theme
 * resources are read once, while the page is being built.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Controls;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu.Views;
using DradeDor.Themes;
using Container = Avalonia.Styling.Container;
using Path = Avalonia.Controls.Shapes.Path;

namespace DradeDor.Sections.About.Views;

/// <summary>
/// About, and the route from it that performs an update.
/// </summary>
public partial class AboutView : UserControl
{
    /// <summary>
    /// Named sets an element's Name and registers it in the local scope, so each name given to it
    /// must stay unique. The styles in AddStyles select "UpdatesRow" and "VersionLine" by name, so
    /// renaming those breaks their styling. The updates row's classes are driven by bindings:
    /// "cannotUpdate" and "upToDate" come from comparing UpdateState with one enum value each, and
    /// "offered" from IsUpdateOffered. The transparent backgrounds on the two version nodes make
    /// their empty gaps hit-testable, so their tips open anywhere over the node.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        AddStyles();

        // Identity: mark, name and tagline, and the version of this copy.
        var mark = Named(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://dradedor/Assets/everyday-mark-locked.png"))),
            Height = 64,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        }, "Mark");
        RenderOptions.SetBitmapInterpolationMode(mark, BitmapInterpolationMode.HighQuality);
        mark.Bind(AutomationProperties.NameProperty, new Binding("ProductName"));

        var productName = Named(new TextBlock { Classes = { "productName" } }, "ProductNameText");
        productName.Bind(TextBlock.TextProperty, new Binding("ProductName"));

        var identityText = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                productName,
                Named(new TextBlock { Classes = { "tagline" }, Text = "Your likeness. On your machine." }, "Tagline"),
            },
        };
        Grid.SetColumn(identityText, 1);

        var thisCopyNode = Named(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
        }, "ThisCopyNode");
        Grid.SetColumn(thisCopyNode, 2);
        thisCopyNode.Bind(AutomationProperties.NameProperty, new Binding("ThisCopyTipHeading"));
        thisCopyNode.Bind(AutomationProperties.HelpTextProperty, new Binding("ThisCopyTipLine"));

        var thisCopyTip = new CloudGpuTip();
        thisCopyTip.Bind(CloudGpuTip.HeadingProperty, new Binding("ThisCopyTipHeading"));
        thisCopyTip.Bind(CloudGpuTip.LineProperty, new Binding("ThisCopyTipLine"));
        thisCopyTip.Bind(CloudGpuTip.QuietProperty, new Binding("ThisCopyTipQuiet"));
        ToolTip.SetTip(thisCopyNode, thisCopyTip);

        var thisCopyVersion = Named(new TextBlock
        {
            Classes = { "version" },
            HorizontalAlignment = HorizontalAlignment.Right,
        }, "ThisCopyVersion");
        thisCopyVersion.Bind(TextBlock.TextProperty, new Binding("CurrentVersion"));

        var thisCopyCaption = Named(new TextBlock
        {
            Classes = { "versionCaption" },
            HorizontalAlignment = HorizontalAlignment.Right,
        }, "ThisCopyCaption");
        thisCopyCaption.Bind(TextBlock.TextProperty, new Binding("CurrentVersionCaption"));

        thisCopyNode.Children.Add(thisCopyVersion);
        thisCopyNode.Children.Add(thisCopyCaption);

        var identity = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 16,
            Children = { mark, identityText, thisCopyNode },
        }, "Identity");

        // Updates: the row with its actions, the line from this copy to the next release, and failures.
        var updatesRow = Named(new SettingsRow { Classes = { "inCard" } }, "UpdatesRow");
        updatesRow.BindClass("cannotUpdate", new Binding("UpdateState")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = AboutUpdateState.CannotCheck,
        }, null!);
        updatesRow.BindClass("offered", new Binding("IsUpdateOffered"), null!);
        updatesRow.BindClass("upToDate", new Binding("UpdateState")
        {
            Converter = ObjectConverters.Equal,
            ConverterParameter = AboutUpdateState.UpToDate,
        }, null!);
        updatesRow.Bind(SettingsRow.TitleProperty, new Binding("UpdateTitle"));
        updatesRow.Bind(SettingsRow.SubtitleProperty, new Binding("UpdateSubtitle"));

        var getInstallerButton = Named(new Button { Content = LabelWithOpenIcon("Get the installer") }, "GetInstallerButton");
        getInstallerButton.Bind(Button.CommandProperty, new Binding("GetInstallerCommand"));
        getInstallerButton.Bind(Visual.IsVisibleProperty, new Binding("CanGetInstaller"));
        AutomationProperties.SetName(getInstallerButton, "Get the installer");

        var checkButton = Named(new Button(), "CheckButton");
        checkButton.Bind(ContentControl.ContentProperty, new Binding("CheckButtonText"));
        checkButton.Bind(Button.CommandProperty, new Binding("CheckForUpdatesCommand"));
        checkButton.Bind(Visual.IsVisibleProperty, new Binding("CanCheck"));

        var installButton = Named(new Button
        {
            Classes = { "primary" },
            Content = "Install and restart",
        }, "InstallButton");
        installButton.Bind(Button.CommandProperty, new Binding("InstallAndRestartCommand"));
        installButton.Bind(Visual.IsVisibleProperty, new Binding("CanInstall"));
        AutomationProperties.SetHelpText(installButton, "Calletec closes, updates and opens again. Your library stays as it is.");

        var cancelButton = Named(new Button { Content = "Cancel" }, "CancelButton");
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelUpdateCommand"));
        cancelButton.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));

        updatesRow.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { getInstallerButton, checkButton, installButton, cancelButton },
        };

        var versionLine = Named(new Grid { ColumnSpacing = 12 }, "VersionLine");
        versionLine.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateOffered"));
        versionLine.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        versionLine.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MaxWidth = 260 });
        versionLine.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        versionLine.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var thisCopyPointVersion = new TextBlock
        {
            Classes = { "version" },
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        thisCopyPointVersion.Bind(TextBlock.TextProperty, new Binding("CurrentVersion"));

        var thisCopyPoint = Named(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                Named(new Ellipse { Classes = { "thisCopy" } }, "ThisCopyDot"),
                thisCopyPointVersion,
            },
        }, "ThisCopyPoint");

        var downloadReading = Named(new Border { Classes = { "lineReading" } }, "DownloadReading");
        ThemeMotion.SetRole(downloadReading, ThemeMotionRole.Reading);
        downloadReading.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
        downloadReading.Bind(Visual.RenderTransformProperty, new Binding("DownloadPercent")
        {
            Converter = PercentScaleXConverter.Instance,
        });

        var downloadLine = new Panel
        {
            Height = 12,
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                Named(new Border { Classes = { "lineTrack" } }, "DownloadTrack"),
                downloadReading,
            },
        };
        Grid.SetColumn(downloadLine, 1);

        var lineEndNode = Named(new StackPanel
        {
            Spacing = 2,
            Background = Brushes.Transparent,
        }, "LineEndNode");
        Grid.SetColumn(lineEndNode, 2);
        lineEndNode.Bind(AutomationProperties.NameProperty, new Binding("OfferedVersion"));
        lineEndNode.Bind(AutomationProperties.HelpTextProperty, new Binding("OfferedVersionTipLine"));

        var lineEndTip = new CloudGpuTip();
        lineEndTip.Bind(CloudGpuTip.HeadingProperty, new Binding("OfferedVersionTipHeading"));
        lineEndTip.Bind(CloudGpuTip.LineProperty, new Binding("OfferedVersionTipLine"));
        ToolTip.SetTip(lineEndNode, lineEndTip);

        var endVersion = Named(new TextBlock
        {
            Classes = { "version" },
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "EndVersion");
        endVersion.Bind(TextBlock.TextProperty, new Binding("OfferedVersion"));

        lineEndNode.Children.Add(Named(new Ellipse { Classes = { "nextRelease" } }, "NextReleaseDot"));
        lineEndNode.Children.Add(endVersion);

        var endCaption = Named(new TextBlock
        {
            Classes = { "version" },
            VerticalAlignment = VerticalAlignment.Bottom,
        }, "EndCaption");
        Grid.SetColumn(endCaption, 3);
        endCaption.Bind(TextBlock.TextProperty, new Binding("OfferedVersionCaption"));

        versionLine.Children.Add(thisCopyPoint);
        versionLine.Children.Add(downloadLine);
        versionLine.Children.Add(lineEndNode);
        versionLine.Children.Add(endCaption);

        var updateFailureBar = Named(new MessageBar
        {
            Margin = new Thickness(16, 0, 16, 16),
            Severity = MessageSeverity.Error,
        }, "UpdateFailureBar");
        updateFailureBar.Bind(MessageBar.MessageProperty, new Binding("UpdateFailure"));
        updateFailureBar.Bind(Visual.IsVisibleProperty, new Binding("HasUpdateFailure"));

        var updatesGroup = Named(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Named(new TextBlock { Classes = { "groupHeading" }, Text = "Updates" }, "UpdatesHeadingText"),
                Named(new Border
                {
                    Classes = { "rowCard" },
                    Child = new StackPanel
                    {
                        Children = { updatesRow, versionLine, updateFailureBar },
                    },
                }, "UpdatesCard"),
            },
        }, "UpdatesGroup");

        // About your pictures and this app.
        var sellingRow = Named(new SettingsRow
        {
            Title = "Selling what you make",
            Subtitle = "The pictures are yours.",
        }, "SellingRow");
        sellingRow.SetValue(SettingsRow.IconProperty, Resource("Icon.Renders"));
        sellingRow.Bind(SettingsRow.IsExpandedProperty, new Binding("IsSellingExpanded") { Mode = BindingMode.TwoWay });
        sellingRow.Detail = Named(new TextBlock
        {
            Classes = { "rowProse" },
            Margin = new Thickness(60, 0, 16, 4),
            Text = "The pictures are yours. Neither Calletec nor Krea claims any ownership of them.\n\nYou may sell them, or use them in your business, while your own total company revenue is under 1,000,000 US dollars a year. That limit is set by the Krea 2 Community License Agreement, version 1, which covers the picture model Calletec renders with. Above that figure Krea asks you to take an enterprise licence from them first.\n\nKrea's use policy still applies. It forbids intimate pictures of a real person made without their consent, and pictures made to mislead people about what someone said or did.",
        }, "SellingTerms");

        var licencesRow = Named(new SettingsRow
        {
            Title = "Licences and notices",
            Subtitle = "Fonts, models and components",
        }, "LicencesRow");
        licencesRow.SetValue(SettingsRow.IconProperty, Resource("Icon.ReadingMode"));
        licencesRow.Bind(SettingsRow.IsExpandedProperty, new Binding("IsLicencesExpanded") { Mode = BindingMode.TwoWay });

        var fontList = new ItemsControl { ItemTemplate = new FuncDataTemplate<string>(BuildFontItem) };
        fontList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FontNames"));

        var fontLicence = new TextBlock { Classes = { "rowProse" } };
        fontLicence.Bind(TextBlock.TextProperty, new Binding("FontLicenceText"));

        var licencesFolderButton = Named(new Button
        {
            Content = "Show the licences folder",
            HorizontalAlignment = HorizontalAlignment.Left,
        }, "LicencesFolderButton");
        licencesFolderButton.Bind(Button.CommandProperty, new Binding("ShowLicencesFolderCommand"));
        licencesFolderButton.Bind(Visual.IsVisibleProperty, new Binding("HasLicencesFolder"));

        var noticeList = new ItemsControl { ItemTemplate = new FuncDataTemplate<ThirdPartyNotice>(BuildNoticeItem) };
        noticeList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ThirdPartyNotices"));

        licencesRow.Detail = Named(new StackPanel
        {
            Spacing = 20,
            Margin = new Thickness(60, 0, 16, 4),
            Children =
            {
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "rowHeading" }, Text = "Fonts" },
                        fontList,
                        fontLicence,
                        licencesFolderButton,
                    },
                },
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "rowHeading" }, Text = "Third-party notices" },
                        noticeList,
                    },
                },
            },
        }, "LicencesPanel");

        var helpRow = Named(new SettingsRow
        {
            Title = "Get help",
            Subtitle = "support@help.example · Do not send training photographs.",
        }, "HelpRow");
        helpRow.SetValue(SettingsRow.IconProperty, Resource("Icon.Mail"));

        var writeToUsButton = Named(new Button { Content = LabelWithOpenIcon("Write to us") }, "WriteToUsButton");
        writeToUsButton.Bind(Button.CommandProperty, new Binding("WriteToUsCommand"));
        KeyboardTip.SetRaisesOnFocus(writeToUsButton, true);
        AutomationProperties.SetName(writeToUsButton, "Write to us");
        AutomationProperties.SetHelpText(writeToUsButton, "Opens an email to support@help.example. Questions about a key: licences@help.example.");
        ToolTip.SetTip(writeToUsButton, new CloudGpuTip
        {
            Heading = "Get help",
            Line = "Opens an email to support@help.example. Questions about a key: licences@help.example.",
        });

        helpRow.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                Named(new CopyPathButton
                {
                    Path = "support@help.example",
                    Label = "Copy the address",
                }, "CopyAddressButton"),
                writeToUsButton,
            },
        };

        var picturesAndAppGroup = Named(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Named(new TextBlock { Classes = { "groupHeading" }, Text = "About your pictures and this app" }, "PicturesAndAppHeadingText"),
                Named(new StackPanel
                {
                    Spacing = 4,
                    Children = { sellingRow, licencesRow, helpRow },
                }, "AboutRows"),
            },
        }, "PicturesAndAppGroup");

        var aboutColumn = Named(new StackPanel
        {
            Spacing = 24,
            Children = { identity, updatesGroup, picturesAndAppGroup },
        }, "AboutColumn");
        Container.SetName(aboutColumn, "AboutPage");
        Container.SetSizing(aboutColumn, ContainerSizing.Width);

        Content = Named(new ScrollViewer
        {
            Classes = { "page" },
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Named(new PageColumn { Child = aboutColumn }, "AboutPageColumn"),
        }, "AboutPage");

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// The "UpdatesRow" styles are added after the base row styles, so when several match, the
    /// later state style's icon or fill is the one applied.
    /// </summary>
    private void AddStyles()
    {
        // The groupHeading, rowHeading and licenceTitle styles carry identical setters but are
        // separate, so editing one leaves the others unchanged.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("groupHeading"),
            (TextBlock.FontFamilyProperty, Resource("Font.Body")),
            (TextBlock.FontSizeProperty, Resource("Type.BodyStrong")),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.LineHeightProperty, 20d),
            (TextBlock.ForegroundProperty, Resource("Brush.Ink.High"))));

        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("rowHeading"),
            (TextBlock.FontFamilyProperty, Resource("Font.Body")),
            (TextBlock.FontSizeProperty, Resource("Type.BodyStrong")),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.LineHeightProperty, 20d),
            (TextBlock.ForegroundProperty, Resource("Brush.Ink.High"))));

        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("rowProse"),
            (TextBlock.FontFamilyProperty, Resource("Font.Body")),
            (TextBlock.FontSizeProperty, Resource("Type.Body")),
            (TextBlock.LineHeightProperty, 20d),
            (TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            (TextBlock.ForegroundProperty, Resource("Brush.Ink.High"))));

        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("licenceTitle"),
            (TextBlock.FontFamilyProperty, Resource("Font.Body")),
            (TextBlock.FontSizeProperty, Resource("Type.BodyStrong")),
            (TextBlock.FontWeightProperty, FontWeight.SemiBold),
            (TextBlock.LineHeightProperty, 20d),
            (TextBlock.ForegroundProperty, Resource("Brush.Ink.High"))));

        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("productName"),
            (TextBlock.FontFamilyProperty, Resource("Font.Body")),
            (TextBlock.FontSizeProperty, Resource("Type.Body")),
            (TextBlock.LineHeightProperty, 20d),
            (TextBlock.ForegroundProperty, Resource("Brush.Ink.High"))));

        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("tagline"),
            (TextBlock.FontFamilyProperty, Resource("Font.Body")),
            (TextBlock.FontSizeProperty, Resource("Type.Body")),
            (TextBlock.LineHeightProperty, 20d),
            (TextBlock.ForegroundProperty, Resource("Brush.Ink.Low")),
            (TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        // Version text uses the mono face and never wraps, so a version string stays on one line
        // inside its Auto grid column.
        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("version"),
            (TextBlock.FontFamilyProperty, Resource("Font.Mono")),
            (TextBlock.FontSizeProperty, Resource("Type.MonoSize")),
            (TextBlock.LineHeightProperty, 20d),
            (TextBlock.ForegroundProperty, Resource("Brush.Ink.High")),
            (TextBlock.TextWrappingProperty, TextWrapping.NoWrap)));

        Styles.Add(StyleFor(x => x.OfType<TextBlock>().Class("versionCaption"),
            (TextBlock.FontFamilyProperty, Resource("Font.Body")),
            (TextBlock.FontSizeProperty, Resource("Type.Caption")),
            (TextBlock.LineHeightProperty, 16d),
            (TextBlock.ForegroundProperty, Resource("Brush.Ink.Low")),
            (TextBlock.TextWrappingProperty, TextWrapping.NoWrap)));

        Styles.Add(StyleFor(x => x.OfType<Border>().Class("rowCard"),
            (Border.BackgroundProperty, Resource("Brush.Surface")),
            (Border.BorderBrushProperty, Resource("Brush.Divider")),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, Resource("Corner.Control")),
            (Layoutable.UseLayoutRoundingProperty, true)));

        // Rows placed inside a card drop their own background and border, so the card's surface
        // and edge show through.
        Styles.Add(StyleFor(x => x.OfType<SettingsRow>().Class("inCard"),
            (TemplatedControl.BackgroundProperty, Brushes.Transparent),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0))));

        // Clears the template root's hover fill, so pointing at an in-card row doesn't paint a
        // block inside the card.
        Styles.Add(StyleFor(x => x.OfType<SettingsRow>().Class("inCard").Class(":pointerover").Template().OfType<Border>().Name("PART_Root"),
            (Border.BackgroundProperty, Brushes.Transparent)));

        // Default icon for the updates row, replaced by the state styles below.
        Styles.Add(StyleFor(x => x.OfType<SettingsRow>().Name("UpdatesRow"),
            (SettingsRow.IconProperty, Resource("Icon.ModelDownloads"))));

        Styles.Add(StyleFor(x => x.OfType<SettingsRow>().Name("UpdatesRow").Class("cannotUpdate"),
            (SettingsRow.IconProperty, Resource("Icon.Models"))));

        // An offered update keeps the current icon but tints its path with the accent brush.
        Styles.Add(StyleFor(x => x.OfType<SettingsRow>().Name("UpdatesRow").Class("offered").Template().OfType<Path>().Name("RowIconPath"),
            (Shape.FillProperty, Resource("Brush.Accent"))));

        Styles.Add(StyleFor(x => x.OfType<SettingsRow>().Name("UpdatesRow").Class("upToDate"),
            (SettingsRow.IconProperty, Resource("Icon.UpToDate"))));

        Styles.Add(StyleFor(x => x.OfType<SettingsRow>().Name("UpdatesRow").Class("upToDate").Template().OfType<Path>().Name("RowIconPath"),
            (Shape.FillProperty, Resource("Brush.Signal.Good"))));

        Styles.Add(StyleFor(x => x.OfType<Ellipse>().Class("thisCopy"),
            (Layoutable.WidthProperty, 12d),
            (Layoutable.HeightProperty, 12d),
            (Shape.StrokeProperty, Resource("Brush.Ink.Low")),
            (Shape.StrokeThicknessProperty, 1.5),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));

        Styles.Add(StyleFor(x => x.OfType<Ellipse>().Class("nextRelease"),
            (Layoutable.WidthProperty, 12d),
            (Layoutable.HeightProperty, 12d),
            (Shape.FillProperty, Resource("Brush.Accent")),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));

        // The 1-pixel track lies under the 3-pixel reading bar in the same Panel, both centred
        // vertically, so the bar covers the track as it grows.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("lineTrack"),
            (Layoutable.HeightProperty, 1d),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            (Border.BackgroundProperty, Resource("Brush.Edge.Control")),
            (Layoutable.UseLayoutRoundingProperty, true)));

        // The transform origin is the left edge at half height, so the ScaleX from the
        // DownloadPercent binding stretches the bar rightward from the start of the line, not
        // outward from its centre.
        Styles.Add(StyleFor(x => x.OfType<Border>().Class("lineReading"),
            (Layoutable.HeightProperty, 3d),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            (Border.BackgroundProperty, Resource("Brush.Accent")),
            (Border.CornerRadiusProperty, Resource("Selection.BarRadius")),
            (Visual.RenderTransformOriginProperty, new RelativePoint(0, 0.5, RelativeUnit.Relative))));

        // The 60-unit left margin is the same indent used by the expanded details of the selling
        // and licences rows.
        Styles.Add(StyleFor(x => x.OfType<Grid>().Name("VersionLine"),
            (Layoutable.MarginProperty, new Thickness(60, 0, 16, 16))));

        // The query tracks the container named "AboutPage", which is set on the about column with
        // width sizing. At 799 wide or less, the line's left indent drops from 60 to 16.
        var narrowPage = new TextScaledQuery { Name = "AboutPage", MaxWidth = 799 };
        narrowPage.Children.Add(StyleFor(x => x.OfType<Grid>().Name("VersionLine"),
            (Layoutable.MarginProperty, new Thickness(16, 0, 16, 16))));
        Styles.Add(narrowPage);
    }

    /// <summary>
    /// Turns a selector and a list of property–value pairs into one Style. A resource that wasn't
    /// found arrives here as null and becomes a null setter value, with no error raised.
    /// </summary>
    private static Style StyleFor(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters)
        {
            style.Setters.Add(new Setter(property, value!));
        }

        return style;
    }

    /// <summary>
    /// Returns null when there is no running application or the key is absent. A found value is
    /// read for the theme variant active at that moment and isn't looked up again later.
    /// </summary>
    private static object? Resource(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            ? value
            : null;

    /// <summary>
    /// Builds a button label of text followed by the open icon in a fixed 16 by 16 canvas.
    /// </summary>
    private static StackPanel LabelWithOpenIcon(string label)
    {
        var icon = new Path();
        icon.SetValue(Path.DataProperty, Resource("Icon.Open"));
        // The icon's fill follows the Foreground of the nearest enclosing Button, so it changes
        // colour together with the label's text.
        icon.Bind(Shape.FillProperty, new Binding(nameof(TemplatedControl.Foreground))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = label },
                new Canvas
                {
                    Width = 16,
                    Height = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { icon },
                },
            },
        };
    }
}
