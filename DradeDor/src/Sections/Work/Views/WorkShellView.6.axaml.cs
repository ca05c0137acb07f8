/*
 * Builds the visual tree for one step entry of the rail in code. The tree is a Border wrapping a
 * Button, whose content is a Panel that overlays a selection bar, a dot and a label. Every binding
 * resolves against the entry's own data context except the command, which reaches the enclosing
 * ItemsControl's data context and passes the entry itself as the parameter. Sizes, margins,
 * brushes and fonts come from resource lookups, so they follow whatever resources are in scope.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
namespace DradeDor.Sections.Work.Views;

public partial class WorkShellView : UserControl
{
	private partial class XamlClosure_44
	{
		public static object Build_6(IServiceProvider serviceProvider)
		{
			Border root = new Border();
			NameScope nameScope = new NameScope();
			// Each built entry gets its own name scope, so every copy can register "SelectionBar"
			// without clashing with the other entries.
			NameScope.SetNameScope(root, nameScope);
			// Hiding the outer Border rather than the Button takes the whole entry out of layout
			// when IsHidden is true.
			root.Bind(Visual.IsVisibleProperty, new Binding("!IsHidden"));

			Button button = new Button();
			root.Child = button;
			button.Classes.Add("navEntry");
			button.Classes.Add("step");
			button.BindClass("selected", new Binding("IsSelected"), null);
			button.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
			button.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
			// Without this, a disabled entry would show no tooltip, so an unavailable step could
			// not explain itself.
			ToolTip.SetShowOnDisabled(button, value: true);
			button.Bind(AutomationProperties.NameProperty, new Binding("Title"));
			button.Bind(AutomationProperties.HelpTextProperty, new Binding("Description"));
			// The entry's data context holds only the step, so the binding climbs to the nearest
			// ItemsControl to find SelectStepCommand.
			button.Bind(Button.CommandProperty, new Binding("DataContext.SelectStepCommand")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
				{
					AncestorType = typeof(ItemsControl)
				}
			});
			// An empty-path binding hands the whole step object to the command.
			button.Bind(Button.CommandParameterProperty, new Binding());

			Panel panel = new Panel();
			button.Content = panel;

			Border selectionBar = new Border();
			panel.Children.Add(selectionBar);
			selectionBar.Name = "SelectionBar";
			nameScope.Register("SelectionBar", selectionBar);
			selectionBar.Bind(Layoutable.WidthProperty, selectionBar.GetResourceObservable("Selection.BarThickness"));
			selectionBar.Bind(Layoutable.HeightProperty, selectionBar.GetResourceObservable("Selection.BarLength"));
			selectionBar.Bind(Layoutable.MarginProperty, selectionBar.GetResourceObservable("Rail.SelectionBarMargin"));
			selectionBar.HorizontalAlignment = HorizontalAlignment.Left;
			selectionBar.VerticalAlignment = VerticalAlignment.Center;
			selectionBar.Bind(Border.CornerRadiusProperty, selectionBar.GetResourceObservable("Selection.BarRadius"));
			selectionBar.Bind(Border.BackgroundProperty, selectionBar.GetResourceObservable("Brush.Accent"));
			// The bar shows only for the selected step and follows the same IsSelected value as
			// the "selected" class.
			selectionBar.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

			Ellipse dot = new Ellipse();
			panel.Children.Add(dot);
			dot.Classes.Add("navDot");
			dot.Width = 6.0;
			dot.Height = 6.0;
			dot.Bind(Shape.FillProperty, dot.GetResourceObservable("Brush.Ink.Low"));
			dot.HorizontalAlignment = HorizontalAlignment.Center;
			dot.VerticalAlignment = VerticalAlignment.Center;

			TextBlock label = new TextBlock();
			panel.Children.Add(label);
			label.Classes.Add("navLabel");
			label.Bind(TextBlock.TextProperty, new Binding("Title"));
			label.Bind(Layoutable.MarginProperty, label.GetResourceObservable("Rail.StepLabelMargin"));
			label.Bind(TextBlock.FontFamilyProperty, label.GetResourceObservable("Font.Body"));
			label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("Type.Body"));
			label.VerticalAlignment = VerticalAlignment.Center;
			// Titles too long for the rail end in an ellipsis instead of overflowing.
			label.TextTrimming = TextTrimming.CharacterEllipsis;

			return root;
		}
	}
}
