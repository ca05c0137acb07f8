/*
 * Builds in code the visual tree for one saved voice clip row, with every data binding left
 * sourceless so it resolves against whatever DataContext the row inherits. BuildVoiceRow puts a
 * bordered DockPanel together: the play/pause toggle on the left, the more menu and the save-copy
 * button on the right, and the text details filling the rest. The bound IsSelected flag drives
 * most of the layout. It colors the border, swaps the resume and pause icons, shows the save
 * button and waveform, and hides the UpdatedLabel caption. Small helpers build icons, menu items
 * and captions, and BindResource ties brushes, sizes and geometry to live resource lookups.
 */
namespace DradeDor.Sections.Library.Voice.Views
{
    using System;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Media;
    using DradeDor.Controls;

    public partial class VoiceView : UserControl
    {
        private static partial class RowTemplates
        {
            /// <summary>
            /// Returns the root Border as object, and the row's look changes only through its
            /// bindings.
            /// </summary>
            public static object BuildVoiceRow(IServiceProvider serviceProvider)
            {
                var row = new Border
                {
                    BorderThickness = new Thickness(1d, 1d, 1d, 1d),
                };
                row.Classes.Add("row");
                // The border thickness is fixed at 1 on every side, so selection changes only its
                // color through VoiceBrushes.PlayingEdge and never shifts the row's layout.
                row.Bind(Border.BorderBrushProperty, new Binding("IsSelected") { Converter = VoiceBrushes.PlayingEdge });

                var dock = new DockPanel();
                row.Child = dock;

                var toggle = new Button();
                dock.Children.Add(toggle);
                DockPanel.SetDock(toggle, Dock.Left);
                toggle.Classes.Add("round");
                toggle.Classes.Add("quiet");
                toggle.Margin = new Thickness(0d, 0d, 16d, 0d);
                toggle.VerticalAlignment = VerticalAlignment.Top;
                toggle.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
                // The button shows only an icon, so its accessible name comes from the bound
                // PlayGlyph string instead.
                toggle.Bind(AutomationProperties.NameProperty, new Binding("PlayGlyph"));

                // Both icons share one Panel cell and are bound to opposite IsSelected values, so
                // only one shows. For example, IsSelected true shows pause and hides resume.
                var toggleGlyphs = new Panel();
                toggle.Content = toggleGlyphs;

                var resumeIcon = CreateIcon("Icon.Resume", 12d);
                toggleGlyphs.Children.Add(resumeIcon);
                resumeIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSelected") { Converter = BoolConverters.Not });

                var pauseIcon = CreateIcon("Icon.Pause", 12d);
                toggleGlyphs.Children.Add(pauseIcon);
                pauseIcon.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

                var more = new Button();
                dock.Children.Add(more);
                DockPanel.SetDock(more, Dock.Right);
                more.Classes.Add("icon");
                more.Classes.Add("quiet");
                more.Width = 32d;
                more.Height = 32d;
                more.VerticalAlignment = VerticalAlignment.Top;
                // This button shows only a glyph, so it gets a fixed accessible name.
                AutomationProperties.SetName(more, "More");

                // Each item binds its Command by path name, so the menu needs UseTextCommand,
                // RevealCommand and DeleteCommand on its data source.
                var menu = new MenuFlyout();
                menu.Items.Add(CreateMenuItem("Use this text again", "UseTextCommand"));
                menu.Items.Add(CreateMenuItem("Show the file", "RevealCommand"));
                menu.Items.Add(CreateMenuItem("Delete", "DeleteCommand"));
                more.Flyout = menu;

                var moreGlyph = new TextBlock { Text = "⋯" };
                more.Content = moreGlyph;
                BindResource(moreGlyph, TextBlock.FontSizeProperty, "Type.BodyLarge");
                BindResource(moreGlyph, TextBlock.ForegroundProperty, "Brush.Ink.High");

                var export = new Button();
                dock.Children.Add(export);
                // Docked right after the more button, so it sits just to that button's left.
                DockPanel.SetDock(export, Dock.Right);
                export.Margin = new Thickness(0d, 0d, 8d, 0d);
                export.VerticalAlignment = VerticalAlignment.Top;
                export.Bind(Button.CommandProperty, new Binding("ExportCommand"));
                export.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

                var exportContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8d,
                };
                export.Content = exportContent;

                var exportIcon = CreateIcon("Icon.Export", 14d);
                exportIcon.VerticalAlignment = VerticalAlignment.Center;
                exportContent.Children.Add(exportIcon);
                exportContent.Children.Add(new TextBlock { Text = "Save a copy" });

                var details = new StackPanel { Spacing = 4d };
                // Added last, so with DockPanel's default last-child fill it takes whatever width
                // the docked buttons leave.
                dock.Children.Add(details);

                var text = new TextBlock();
                details.Children.Add(text);
                text.Classes.Add("body");
                text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
                BindResource(text, TextBlock.ForegroundProperty, "Brush.Ink.High");

                var updated = CreateCaption("UpdatedLabel");
                details.Children.Add(updated);
                // This caption and the playback panel below are bound to opposite IsSelected
                // values, so the row shows one or the other, never both.
                updated.Bind(Visual.IsVisibleProperty, new Binding("IsSelected") { Converter = BoolConverters.Not });

                var playback = new StackPanel { Spacing = 4d };
                details.Children.Add(playback);
                playback.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

                var wave = new WaveBars();
                playback.Children.Add(wave);
                wave.Bind(WaveBars.BarsProperty, new Binding("Bars"));
                // Bars and PlayProgress come from the data context, while the played and rest
                // brushes come from theme resources.
                wave.Bind(WaveBars.PlayedProperty, new Binding("PlayProgress"));
                BindResource(wave, WaveBars.PlayedBrushProperty, "Brush.Accent");
                BindResource(wave, WaveBars.RestBrushProperty, "Brush.Ink.Low");

                playback.Children.Add(CreateCaption("ProgressLabel"));

                return row;
            }

            /// <summary>
            /// The geometry comes from the resource key, and Stretch.Uniform scales it to fit the
            /// square size box while keeping its aspect ratio.
            /// </summary>
            private static Path CreateIcon(string resourceKey, double size)
            {
                var icon = new Path
                {
                    Width = size,
                    Height = size,
                    Stretch = Stretch.Uniform,
                };
                BindResource(icon, Path.DataProperty, resourceKey);
                BindResource(icon, Shape.FillProperty, "Brush.Ink.High");
                return icon;
            }

            private static MenuItem CreateMenuItem(string header, string commandPath)
            {
                var item = new MenuItem { Header = header };
                item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
                return item;
            }

            /// <summary>
            /// Builds a low-ink monospace caption whose text is bound to the given property path.
            /// </summary>
            private static TextBlock CreateCaption(string textPath)
            {
                var caption = new TextBlock();
                caption.Classes.Add("mono");
                caption.Classes.Add("caption");
                caption.Bind(TextBlock.TextProperty, new Binding(textPath));
                BindResource(caption, TextBlock.ForegroundProperty, "Brush.Ink.Low");
                return caption;
            }

            /// <summary>
            /// Binds to the resource's observable rather than reading it once, so the property
            /// picks up the key's current value and follows later changes to that resource.
            /// </summary>
            private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
                => target.Bind(property, target.GetResourceObservable(resourceKey));
        }
    }
}
