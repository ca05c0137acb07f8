/*
 * Builds the controls for the picture step's templates: a label text block, a wrapping panel that
 * holds the thumbnails, and one thumbnail button per picture. Each builder makes and returns a
 * fresh control tree, so every item gets its own instances. The thumbnail reads its tooltip,
 * shape, image and markers from the picture item in its data context. Its click goes to the
 * command on the enclosing user control's data context, with the item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using DradeDor.Controls;
using DradeDor.Sections.CloudGpu.Views;
using DradeDor.Sections.Scenes;

namespace DradeDor.Sections.Scenes.Views;

public partial class ScenesPicturesStepView : UserControl
{
    private partial class XamlClosure_39
    {
        public static object? Build_5(IServiceProvider prov)
        {
            var textBlock = new TextBlock();
            // The binding has no source, so it reads Label from whatever item becomes this text
            // block's data context.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            return textBlock;
        }

        public static object? Build_6(IServiceProvider prov)
        {
            var pictureWrap = new WrapPanel
            {
                Name = "PictureWrap",
                Orientation = Orientation.Horizontal,
                ItemSpacing = 8d,
                LineSpacing = 8d
            };
            var nameScope = new NameScope();
            // The panel gets its own name scope and registers itself in it, so a lookup of
            // "PictureWrap" from inside this tree finds this instance.
            NameScope.SetNameScope(pictureWrap, nameScope);
            nameScope.Register("PictureWrap", pictureWrap);
            return pictureWrap;
        }

        public static object? Build_7(IServiceProvider prov)
        {
            var thumb = new Button();
            var nameScope = new NameScope();
            NameScope.SetNameScope(thumb, nameScope);
            thumb.Classes.Add("thumb");
            // The button's own data context is the picture item, so the command is taken from the
            // nearest ancestor UserControl's data context instead.
            thumb.Bind(Button.CommandProperty, new Binding("DataContext.ShowPictureCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A binding with no path passes the whole picture item as the command parameter.
            thumb.Bind(Button.CommandParameterProperty, new Binding());
            thumb.Bind(AutomationProperties.NameProperty, new Binding("Subject"));
            ToolTip.SetPlacement(thumb, PlacementMode.BottomEdgeAlignedLeft);
            KeyboardTip.SetRaisesOnFocus(thumb, true);

            var tip = new ScenesTip();
            ToolTip.SetTip(thumb, tip);
            tip.Bind(ScenesTip.HeadingProperty, new Binding("Heading"));
            tip.Bind(ScenesTip.HeadingSuffixProperty, new Binding("HeadingSuffix"));
            tip.Bind(ScenesTip.Key1Property, new Binding("Key1"));
            tip.Bind(ScenesTip.Value1Property, new Binding("Value1"));
            tip.Bind(ScenesTip.LineProperty, new Binding("Line"));
            tip.Bind(ScenesTip.MonoProperty, new Binding("Mono"));
            tip.Bind(ScenesTip.AdviceProperty, new Binding("Advice"));
            tip.Bind(ScenesTip.QuietProperty, new Binding("Quiet"));

            // The aspect box sizes the thumbnail from the item's Ratio after conversion, which
            // keeps each picture's shape inside the wrap panel.
            var aspectBox = new AspectBox();
            thumb.Content = aspectBox;
            aspectBox.Bind(AspectBox.RatioProperty, new Binding("Ratio")
            {
                Converter = ShapeRatioConverter.Instance
            });

            // Panel stacks its children in the order added, so the badge and the dot draw on top
            // of the picture.
            var panel = new Panel();
            aspectBox.Child = panel;

            var pictureBorder = new Border();
            panel.Children.Add(pictureBorder);
            pictureBorder.Classes.Add("picture");
            var image = new Image();
            pictureBorder.Child = image;
            image.Bind(Image.SourceProperty, new Binding("Path")
            {
                Converter = ImagePathToBitmapConverter.Strip
            });
            // UniformToFill fills the box completely and crops any overflow instead of leaving
            // bars.
            image.Stretch = Stretch.UniformToFill;

            var badge = new Border();
            panel.Children.Add(badge);
            badge.Classes.Add("badge");
            badge.Margin = new Thickness(4d, 4d, 4d, 4d);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            // The badge sits at the top left and shows only while HasFirstScene is true.
            badge.Bind(Visual.IsVisibleProperty, new Binding("HasFirstScene"));
            var badgeText = new TextBlock();
            badge.Child = badgeText;
            badgeText.Text = "First scene";

            var faceDot = new Ellipse();
            panel.Children.Add(faceDot);
            faceDot.Name = "FaceDot";
            // Each thumbnail has its own name scope, so every dot can register as "FaceDot"
            // without clashing with the others.
            nameScope.Register("FaceDot", faceDot);
            faceDot.Width = 12d;
            faceDot.Height = 12d;
            faceDot.Margin = new Thickness(6d, 6d, 6d, 6d);
            faceDot.HorizontalAlignment = HorizontalAlignment.Right;
            faceDot.VerticalAlignment = VerticalAlignment.Top;
            // Resource observables update the brushes whenever those resources change, for example
            // on a theme switch.
            faceDot.Bind(Shape.FillProperty, faceDot.GetResourceObservable("Brush.Ink.Advice"));
            faceDot.Bind(Shape.StrokeProperty, faceDot.GetResourceObservable("Brush.Ground"));
            faceDot.StrokeThickness = 2d;
            // The dot sits at the top right, opposite the badge, and shows only while
            // HasSecondScene is true.
            faceDot.Bind(Visual.IsVisibleProperty, new Binding("HasSecondScene"));

            return thumb;
        }
    }
}
