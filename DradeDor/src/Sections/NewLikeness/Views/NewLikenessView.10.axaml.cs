/*
 * Builds the control trees for this view's templates in code: a header band with a name line and a
 * detail line, two uniform grids with eight-pixel spacing tagged "radioCards", a three-column
 * option card, and a horizontal stack panel with four-pixel spacing. Each Build method gets a
 * context from CreateContext and brackets every element between BeginInit and EndInit. It pushes
 * each element onto the context's parent stack while that element's bindings and resources are
 * resolved, then pops it, so the pushes and pops stay balanced. ProvideBinding and ProvideResource
 * share the context's single ProvideTargetProperty slot.
 */
using Avalonia;
using Avalonia.Data;
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Automation;
using Avalonia.Layout;
using Avalonia.Media;
using DradeDor.Controls;
using DradeDor.Sections.NewLikeness;
using DradeDor.Themes;
namespace DradeDor.Sections.NewLikeness.Views;

public partial class NewLikenessView : UserControl, IDisposable
{
    private partial class XamlClosure_35
    {
        /// <summary>
        /// Builds a FoldingBand with row spacing 16 and stack spacing 2. Its maximum width follows
        /// the nearest ComboBox ancestor through RentedCardRowWidthConverter, and its accessible
        /// name and both text lines are bound to the data context.
        /// </summary>
        public static object Build_21(IServiceProvider prov)
        {
            var context = CreateContext(prov);
            context.IntermediateRoot = new FoldingBand();
            var obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            var root = (FoldingBand)obj;
            context.PushParent(root);
            root.RowSpacing = 16D;
            root.StackSpacing = 2D;
            root.HorizontalAlignment = HorizontalAlignment.Left;
            root.VerticalAlignment = VerticalAlignment.Center;

            // The path starts at the nearest ComboBox ancestor (level 0), reads its Bounds as an
            // Avalonia property, reads one more property through change notification, and the
            // converter maps the result to a width.
            var widthBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ComboBox), 0)
                .Property(Visual.BoundsProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.sll(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            widthBinding.Converter = RentedCardRowWidthConverter.Instance;
            // Because this is a binding and not a one-time set, the maximum width is recomputed
            // whenever the ComboBox's bounds change.
            root.Bind(Layoutable.MaxWidthProperty, ProvideBinding(context, widthBinding, Layoutable.MaxWidthProperty));

            var automationNameBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.wuw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The whole band gets one automation name, so screen readers read a single label
            // instead of each text line separately.
            root.Bind(AutomationProperties.NameProperty, ProvideBinding(context, automationNameBinding, AutomationProperties.NameProperty));

            var nameText = new TextBlock();
            ((ISupportInitialize)nameText).BeginInit();
            // The child is attached to the band and pushed as the current parent before its
            // binding and resources are provided, so the context sees it in its final place in the
            // tree.
            root.Children.Add(nameText);
            context.PushParent(nameText);
            var nameTextBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.wuy(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            nameText.Bind(TextBlock.TextProperty, ProvideBinding(context, nameTextBinding, TextBlock.TextProperty));
            // Font, size and brush are looked up once as static resources by key, so a later
            // change to those resources does not reach this text block.
            CompiledAvaloniaXaml.XamlDynamicSetters.zrg(nameText, ProvideResource(context, "Font.Body", TextBlock.FontFamilyProperty));
            CompiledAvaloniaXaml.XamlDynamicSetters.zrh(nameText, ProvideResource(context, "Type.Body", TextBlock.FontSizeProperty));
            CompiledAvaloniaXaml.XamlDynamicSetters.zri(nameText, ProvideResource(context, "Brush.Ink.High", TextBlock.ForegroundProperty));
            // Overflowing text is cut with an ellipsis instead of wrapping, which keeps the band
            // within the bound maximum width.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)nameText).EndInit();

            // The detail line uses the same resources and trimming as the name line, but binds to
            // a different data-context property.
            var lineText = new TextBlock();
            ((ISupportInitialize)lineText).BeginInit();
            root.Children.Add(lineText);
            context.PushParent(lineText);
            var lineTextBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.wva(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            lineText.Bind(TextBlock.TextProperty, ProvideBinding(context, lineTextBinding, TextBlock.TextProperty));
            CompiledAvaloniaXaml.XamlDynamicSetters.zrg(lineText, ProvideResource(context, "Font.Body", TextBlock.FontFamilyProperty));
            CompiledAvaloniaXaml.XamlDynamicSetters.zrh(lineText, ProvideResource(context, "Type.Body", TextBlock.FontSizeProperty));
            CompiledAvaloniaXaml.XamlDynamicSetters.zri(lineText, ProvideResource(context, "Brush.Ink.High", TextBlock.ForegroundProperty));
            lineText.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)lineText).EndInit();

            // This pop balances the push of the band itself, and EndInit comes only after both
            // children have been added and initialized.
            context.PopParent();
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        /// <summary>
        /// Builds a grid tagged "radioCards" with 8 pixels between its columns and rows. Both
        /// spacings are set at Template priority, so a local value or a style trigger can override
        /// them.
        /// </summary>
        public static object Build_22(IServiceProvider prov)
        {
            var context = CreateContext(prov);
            context.IntermediateRoot = new UniformGrid();
            var obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            var grid = (UniformGrid)obj;
            grid.Classes.Add("radioCards");
            grid.SetValue(UniformGrid.ColumnSpacingProperty, 8D, BindingPriority.Template);
            grid.SetValue(UniformGrid.RowSpacingProperty, 8D, BindingPriority.Template);
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        /// <summary>
        /// Repeats Build_22 line for line, so a change to one grid's spacing or class does not
        /// carry over to the other.
        /// </summary>
        public static object Build_23(IServiceProvider prov)
        {
            var context = CreateContext(prov);
            context.IntermediateRoot = new UniformGrid();
            var obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            var grid = (UniformGrid)obj;
            grid.Classes.Add("radioCards");
            grid.SetValue(UniformGrid.ColumnSpacingProperty, 8D, BindingPriority.Template);
            grid.SetValue(UniformGrid.RowSpacingProperty, 8D, BindingPriority.Template);
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        /// <summary>
        /// Builds an option card: auto-width radio, star-width text stack, auto-width timing note.
        /// For example, in a 300-pixel row where the radio plus its margin takes 28 and the note
        /// takes 80, the text stack gets the remaining 192.
        /// </summary>
        public static object Build_24(IServiceProvider prov)
        {
            var context = CreateContext(prov);
            context.IntermediateRoot = new Grid();
            var obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            var root = (Grid)obj;
            context.PushParent(root);
            var columns = new ColumnDefinitions();
            columns.Capacity = 3;
            columns.Add(new ColumnDefinition(new GridLength(0D, GridUnitType.Auto)));
            columns.Add(new ColumnDefinition(new GridLength(1D, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0D, GridUnitType.Auto)));
            root.ColumnDefinitions = columns;

            var radio = new RadioButton();
            ((ISupportInitialize)radio).BeginInit();
            root.Children.Add(radio);
            context.PushParent(radio);
            Grid.SetColumn(radio, 0);
            // The radio is display-only: it can't take focus or hits, so clicks and keys reach the
            // containing ListBoxItem, and the list's selection stays the only source of the
            // checked state.
            radio.Focusable = false;
            radio.IsHitTestVisible = false;
            radio.MinWidth = 0D;
            // The 8-pixel right margin separates the radio from the text. Top alignment keeps it
            // level with the name line instead of centering it against the whole text stack.
            radio.Margin = new Thickness(0D, 0D, 8D, 0D);
            radio.VerticalAlignment = VerticalAlignment.Top;
            // Uses the nearest ListBoxItem ancestor, so the radio shows as checked exactly when
            // its card is selected.
            var checkedBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ListBoxItem), 0)
                .Property(ListBoxItem.IsSelectedProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Build());
            radio.Bind(ToggleButton.IsCheckedProperty, ProvideBinding(context, checkedBinding, ToggleButton.IsCheckedProperty));
            context.PopParent();
            ((ISupportInitialize)radio).EndInit();

            var textStack = new StackPanel();
            ((ISupportInitialize)textStack).BeginInit();
            root.Children.Add(textStack);
            context.PushParent(textStack);
            Grid.SetColumn(textStack, 1);

            var nameText = new TextBlock();
            ((ISupportInitialize)nameText).BeginInit();
            textStack.Children.Add(nameText);
            context.PushParent(nameText);
            // The name's appearance comes from styles matching the cardName class, not from
            // setters here; the detail line uses cardLine the same way.
            nameText.Classes.Add("cardName");
            var nameTextBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.wwu(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            nameText.Bind(TextBlock.TextProperty, ProvideBinding(context, nameTextBinding, TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)nameText).EndInit();

            var lineText = new TextBlock();
            ((ISupportInitialize)lineText).BeginInit();
            textStack.Children.Add(lineText);
            context.PushParent(lineText);
            lineText.Classes.Add("cardLine");
            var lineTextBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.wws(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            lineText.Bind(TextBlock.TextProperty, ProvideBinding(context, lineTextBinding, TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)lineText).EndInit();

            context.PopParent();
            ((ISupportInitialize)textStack).EndInit();

            var qualityTime = new TextBlock();
            ((ISupportInitialize)qualityTime).BeginInit();
            root.Children.Add(qualityTime);
            context.PushParent(qualityTime);
            // Sets the name and also registers it in the name scope, so lookups of "QualityTime"
            // within this template find this text block.
            qualityTime.Name = "QualityTime";
            context.AvaloniaNameScope.Register("QualityTime", qualityTime);
            Grid.SetColumn(qualityTime, 2);
            qualityTime.Classes.Add("cardEnd");
            // TextScaledExtension produces the value from the argument "120". MaxWidthProperty is
            // set as the target only while the value is provided, and the result is applied
            // through a dynamic setter.
            var maxWidthExtension = new TextScaledExtension("120");
            context.ProvideTargetProperty = Layoutable.MaxWidthProperty;
            var maxWidth = maxWidthExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            CompiledAvaloniaXaml.XamlDynamicSetters.zsr(qualityTime, maxWidth);
            // Wrapping lets a long timing note take more lines instead of going past its maximum
            // width.
            qualityTime.TextWrapping = TextWrapping.Wrap;
            var qualityTimeTextBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.wwx(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            qualityTime.Bind(TextBlock.TextProperty, ProvideBinding(context, qualityTimeTextBinding, TextBlock.TextProperty));
            // Visibility comes from the nearest ListBox's data context cast to
            // NewLikenessViewModel, so one view-model property shows or hides the note on every
            // card, while the note's text comes from each card's own item.
            var qualityTimeVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ListBox), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<NewLikenessViewModel>()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.wwz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            qualityTime.Bind(Visual.IsVisibleProperty, ProvideBinding(context, qualityTimeVisibleBinding, Visual.IsVisibleProperty));
            context.PopParent();
            ((ISupportInitialize)qualityTime).EndInit();

            context.PopParent();
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        /// <summary>
        /// Builds a horizontal stack with 4 pixels between items. Both values are set at Template
        /// priority, as in the grids.
        /// </summary>
        public static object Build_25(IServiceProvider prov)
        {
            var context = CreateContext(prov);
            context.IntermediateRoot = new StackPanel();
            var obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            var panel = (StackPanel)obj;
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 4D, BindingPriority.Template);
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        /// <summary>
        /// Sets the target property so the binding extension can resolve against it, then clears it
        /// so the next provider does not see a stale target. Calls must therefore not overlap on
        /// the same context.
        /// </summary>
        private static BindingBase ProvideBinding(CompiledAvaloniaXaml.XamlIlContext.Context<NewLikenessView> context, CompiledBindingExtension binding, AvaloniaProperty targetProperty)
        {
            context.ProvideTargetProperty = targetProperty;
            var value = binding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return value;
        }

        /// <summary>
        /// Follows the same set, resolve, clear steps for a keyed static resource and returns the
        /// raw value, which the callers pass to their setters.
        /// </summary>
        private static object ProvideResource(CompiledAvaloniaXaml.XamlIlContext.Context<NewLikenessView> context, string key, AvaloniaProperty targetProperty)
        {
            var resource = new StaticResourceExtension(key);
            context.ProvideTargetProperty = targetProperty;
            var value = resource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return value;
        }
    }
}
