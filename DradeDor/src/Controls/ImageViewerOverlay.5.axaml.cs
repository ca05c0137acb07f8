/*
 * Builds the visual tree for one check row and returns its outer Border as the root. The data
 * context's flags IsMarked, IsBelowIdeal, IsRefused and IsUnread do two jobs: they switch style
 * classes on the outer Border, and they show the matching shape in a 16 by 16 indicator panel.
 * Pointer and focus events on the row go to handlers on the context's root object. A left-placed
 * tooltip shows CheckResults through a resource template, and beside the indicator a reading sits
 * on the right while the grade fills the rest.
 */
#pragma warning disable 1591
namespace DradeDor.Controls {
    
    
    public partial class ImageViewerOverlay : global::Avalonia.Controls.UserControl, global::System.IDisposable {
        private partial class XamlClosure_9 {
            public static object Build_13(global::System.IServiceProvider prov) {
                // The context is created first because both the Resource helper and all four
                // handler delegates below read from it.
                var context = CreateContext(prov);
                // Resolves a key as a static resource against the context on each call, so keys
                // such as Focus.RingOuter and Corner.Control must be reachable from that context.
                object Resource(string key) => new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(key).ProvideValue(context);

                var mark = new global::Avalonia.Controls.Border();
                mark.Classes.Add("mark");
                mark.Classes.Add("checkRow");
                // Each class is present only while its flag is true, so selectors can restyle the
                // row per state. If several flags are true at once, all their classes apply
                // together.
                global::Avalonia.StyledElementExtensions.BindClass(mark, "met", new global::Avalonia.Data.Binding("IsMarked"), null);
                global::Avalonia.StyledElementExtensions.BindClass(mark, "belowIdeal", new global::Avalonia.Data.Binding("IsBelowIdeal"), null);
                global::Avalonia.StyledElementExtensions.BindClass(mark, "refused", new global::Avalonia.Data.Binding("IsRefused"), null);
                global::Avalonia.StyledElementExtensions.BindClass(mark, "unread", new global::Avalonia.Data.Binding("IsUnread"), null);
                mark.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFFu);
                mark.SetValue(global::Avalonia.Controls.Border.BorderThicknessProperty, Resource("Focus.RingOuter"));
                mark.SetValue(global::Avalonia.Controls.Border.CornerRadiusProperty, Resource("Corner.Control"));
                // Focusable lets keyboard focus land on the row, which is what raises the GotFocus
                // and LostFocus events handled below.
                mark.Focusable = true;
                mark.Bind(global::Avalonia.Automation.AutomationProperties.NameProperty, new global::Avalonia.Data.Binding("GradeText"));
                global::Avalonia.Controls.ToolTip.SetPlacement(mark, global::Avalonia.Controls.PlacementMode.Left);

                // Pointer enter and exit are raised directly on the element, while focus events
                // bubble, so both strategies are listened for. The false passed with each handler
                // means events already marked handled are not delivered.
                var routes = global::Avalonia.Interactivity.RoutingStrategies.Bubble | global::Avalonia.Interactivity.RoutingStrategies.Direct;
                mark.AddHandler(global::Avalonia.Input.InputElement.PointerEnteredEvent, new global::System.EventHandler<global::Avalonia.Input.PointerEventArgs>(context.RootObject.OnMarkPointerEntered), routes, false);
                mark.AddHandler(global::Avalonia.Input.InputElement.PointerExitedEvent, new global::System.EventHandler<global::Avalonia.Input.PointerEventArgs>(context.RootObject.OnMarkPointerExited), routes, false);
                mark.AddHandler(global::Avalonia.Input.InputElement.GotFocusEvent, new global::System.EventHandler<global::Avalonia.Input.FocusChangedEventArgs>(context.RootObject.OnMarkGotFocus), routes, false);
                mark.AddHandler(global::Avalonia.Input.InputElement.LostFocusEvent, new global::System.EventHandler<global::Avalonia.Input.FocusChangedEventArgs>(context.RootObject.OnMarkLostFocus), routes, false);

                // The tip is a ContentControl whose content is the CheckResults value and whose
                // appearance comes from TipCardTemplate.
                var tip = new global::Avalonia.Controls.ContentControl();
                global::Avalonia.Controls.ToolTip.SetTip(mark, tip);
                tip.Bind(global::Avalonia.Controls.ContentControl.ContentProperty, new global::Avalonia.Data.Binding("CheckResults"));
                tip.SetValue(global::Avalonia.Controls.ContentControl.ContentTemplateProperty, Resource("TipCardTemplate"));

                // The inner border draws the second focus ring layer inside the outer one, and
                // both use Corner.Control so their corners match.
                var inner = new global::Avalonia.Controls.Border();
                mark.Child = inner;
                inner.Classes.Add("markInner");
                inner.SetValue(global::Avalonia.Controls.Border.BorderThicknessProperty, Resource("Focus.RingInner"));
                inner.SetValue(global::Avalonia.Controls.Border.CornerRadiusProperty, Resource("Corner.Control"));
                inner.Padding = new global::Avalonia.Thickness(3, 4, 3, 4);

                // The indicator docks left and the reading docks right before the name is added,
                // so the name, added last, fills the space left between them.
                var dock = new global::Avalonia.Controls.DockPanel();
                inner.Child = dock;

                var indicator = new global::Avalonia.Controls.Panel();
                dock.Children.Add(indicator);
                global::Avalonia.Controls.DockPanel.SetDock(indicator, global::Avalonia.Controls.Dock.Left);
                indicator.Width = 16;
                indicator.Height = 16;
                indicator.Margin = new global::Avalonia.Thickness(0, 0, 10, 0);
                indicator.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

                // The four shapes overlap in the same Panel, and each one's visibility depends
                // only on its own flag. Exactly one shows when exactly one flag is true; none or
                // several show otherwise.
                var passed = new global::Avalonia.Controls.Shapes.Path();
                indicator.Children.Add(passed);
                passed.SetValue(global::Avalonia.Controls.Shapes.Path.DataProperty, Resource("Icon.CheckPassed"));
                passed.SetValue(global::Avalonia.Controls.Shapes.Shape.FillProperty, Resource("Brush.Signal.Good"));
                passed.Width = 16;
                passed.Height = 16;
                passed.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsMarked"));

                // The dots grow in size from 8 for below ideal, through 10 for refused, to 12 for
                // unread.
                var belowIdeal = new global::Avalonia.Controls.Shapes.Ellipse();
                indicator.Children.Add(belowIdeal);
                belowIdeal.Width = 8;
                belowIdeal.Height = 8;
                belowIdeal.SetValue(global::Avalonia.Controls.Shapes.Shape.FillProperty, Resource("Brush.Ink.Advice"));
                belowIdeal.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsBelowIdeal"));

                var refused = new global::Avalonia.Controls.Shapes.Ellipse();
                indicator.Children.Add(refused);
                refused.Width = 10;
                refused.Height = 10;
                refused.SetValue(global::Avalonia.Controls.Shapes.Shape.FillProperty, Resource("Brush.Signal.Error"));
                refused.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsRefused"));

                var unread = new global::Avalonia.Controls.Shapes.Ellipse();
                indicator.Children.Add(unread);
                unread.Width = 12;
                unread.Height = 12;
                // Unread sets only a stroke, so it draws as a one-unit outline ring rather than a
                // filled dot like the other two.
                unread.SetValue(global::Avalonia.Controls.Shapes.Shape.StrokeProperty, Resource("Brush.Ink.Faint"));
                unread.StrokeThickness = 1;
                unread.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsUnread"));

                var reading = new global::Avalonia.Controls.TextBlock();
                dock.Children.Add(reading);
                global::Avalonia.Controls.DockPanel.SetDock(reading, global::Avalonia.Controls.Dock.Right);
                reading.Classes.Add("checkReading");
                // No path is given, so the converter receives the whole data context and
                // CheckReading derives the text from it.
                reading.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding { Converter = ImageViewerOverlay.CheckReading });

                var name = new global::Avalonia.Controls.TextBlock();
                dock.Children.Add(name);
                name.Classes.Add("checkName");
                name.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("GradeText"));

                // The outer Border is returned with every child already attached beneath it.
                return mark;
            }
        }
    }
}
#pragma warning restore 1591
