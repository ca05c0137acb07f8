/*
 * Builds one row of controls for a voice part in code and binds each piece by name to properties
 * and commands on the row's DataContext. The row is a bordered Border around a vertical stack. The
 * first item is a header with the time range and a Trim link docked on the right, while the
 * include checkbox, play button, label and duration fill the rest. Below the header come four trim
 * buttons, the word list, a note and a warning. Fixed colors and the play icon come from resources
 * through SetResource, and the border and label colors come from VoiceBrushes converters. Each
 * call to Build_7 returns a new tree, and no state is shared between rows.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DradeDor.Sections.Library.Voice.Views
{
    public partial class VoiceView : UserControl
    {
        private partial class XamlClosure_28
        {
            /// <summary>
            /// The service provider is only passed on to Build_8 and Build_9, which build the word
            /// list's panel and each word's item. All bindings resolve against whatever DataContext
            /// the returned Border gets.
            /// </summary>
            public static object Build_7(IServiceProvider serviceProvider)
            {
                var row = new Border { BorderThickness = new Thickness(1, 1, 1, 1) };
                row.Classes.Add("row");
                // The one-pixel edge color follows IsEditing through VoiceBrushes.EditEdge, so the
                // edge can mark the row being edited.
                row.Bind(Border.BorderBrushProperty, new Binding("IsEditing") { Converter = VoiceBrushes.EditEdge });

                var content = new StackPanel { Spacing = 8 };
                row.Child = content;

                var header = new DockPanel();
                content.Children.Add(header);

                var timeRange = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                // DockPanel places Right-docked children from right to left in the order they are
                // added. The time range therefore sits at the far right with Trim to its left, and
                // title, added last, fills the remaining width.
                DockPanel.SetDock(timeRange, Dock.Right);
                timeRange.Classes.Add("mono");
                timeRange.Classes.Add("caption");
                timeRange.Bind(TextBlock.TextProperty, new Binding("TimeRange"));
                SetResource(timeRange, TextBlock.ForegroundProperty, "Brush.Ink.High");
                header.Children.Add(timeRange);

                // The 16-pixel right margin keeps Trim apart from the time range beside it.
                var trim = new Button
                {
                    Content = "Trim",
                    Margin = new Thickness(0, 0, 16, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(trim, Dock.Right);
                trim.Classes.Add("link");
                trim.Bind(Button.CommandProperty, new Binding("TrimCommand"));
                header.Children.Add(trim);

                var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                header.Children.Add(title);

                var included = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
                // TwoWay writes a tick back to IsIncluded, and the label below recolors from that
                // same value.
                included.Bind(ToggleButton.IsCheckedProperty, new Binding("IsIncluded") { Mode = BindingMode.TwoWay });
                // The checkbox shows no text, so its accessible name is taken from Label.
                included.Bind(AutomationProperties.NameProperty, new Binding("Label"));
                title.Children.Add(included);

                var play = new Button();
                play.Classes.Add("round");
                play.Classes.Add("small");
                play.Classes.Add("quiet");
                play.Bind(Button.CommandProperty, new Binding("PlayCommand"));
                play.Bind(AutomationProperties.NameProperty, new Binding("PlayLabel"));
                // Uniform stretch fits the icon geometry into the 10 by 10 box without distorting
                // it.
                var playIcon = new Path { Width = 10, Height = 10, Stretch = Stretch.Uniform };
                SetResource(playIcon, Path.DataProperty, "Icon.Resume");
                SetResource(playIcon, Shape.FillProperty, "Brush.Ink.High");
                play.Content = playIcon;
                title.Children.Add(play);

                var label = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Bind(TextBlock.ForegroundProperty, new Binding("IsIncluded") { Converter = VoiceBrushes.IncludedInk });
                title.Children.Add(label);

                var duration = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                duration.Classes.Add("mono");
                duration.Classes.Add("caption");
                duration.Bind(TextBlock.TextProperty, new Binding("DurationText"));
                SetResource(duration, TextBlock.ForegroundProperty, "Brush.Ink.Low");
                title.Children.Add(duration);

                var trimButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                // The trim strip appears only while IsTrimming is true.
                trimButtons.Bind(Visual.IsVisibleProperty, new Binding("IsTrimming"));
                trimButtons.Children.Add(CreateQuietButton("Start in", "StartInCommand"));
                trimButtons.Children.Add(CreateQuietButton("Start out", "StartOutCommand"));
                trimButtons.Children.Add(CreateQuietButton("End in", "EndInCommand"));
                trimButtons.Children.Add(CreateQuietButton("End out", "EndOutCommand"));
                content.Children.Add(trimButtons);

                // Build_9 ignores the word argument, and each item it builds takes its word as
                // DataContext from the ItemsControl.
                var words = new ItemsControl
                {
                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_8(serviceProvider)),
                    ItemTemplate = new FuncDataTemplate<PartWordViewModel>((word, scope) => (Control)Build_9(serviceProvider))
                };
                words.Bind(ItemsControl.ItemsSourceProperty, new Binding("Words"));
                content.Children.Add(words);

                var note = new TextBlock();
                note.Classes.Add("caption");
                note.Bind(TextBlock.TextProperty, new Binding("Note"));
                // Note and warning are hidden unless HasNote or HasWarning is true, so an absent
                // message takes no space.
                note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
                content.Children.Add(note);

                var warning = new TextBlock();
                warning.Classes.Add("caption");
                warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
                warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
                content.Children.Add(warning);

                return row;
            }

            private static Button CreateQuietButton(string content, string commandPath)
            {
                var button = new Button { Content = content };
                button.Classes.Add("quiet");
                button.Bind(Button.CommandProperty, new Binding(commandPath));
                return button;
            }

            /// <summary>
            /// Binding to the resource observable resolves the key from the control's position in
            /// the tree and updates the property if that resource changes.
            /// </summary>
            private static void SetResource(Control target, AvaloniaProperty property, string key)
            {
                target.Bind(property, target.GetResourceObservable(key));
            }
        }
    }
}
