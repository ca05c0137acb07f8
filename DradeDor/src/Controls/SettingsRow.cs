/*
 * Provides a templated settings row control and the panel that lays out its header. The row finds
 * its expand and navigate buttons each time a template is applied. It wires their clicks to toggle
 * IsExpanded or to run NavigateCommand, and mirrors its flags into pseudo-classes that templates
 * style on. It also gives screen-reader names, taken from Title, to the buttons and to a
 * recognized editor. The header panel measures four indexed children, decides during measure
 * whether to stack the header above the editor, and stores that verdict so arrange lays out the
 * same way without re-testing width.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using DradeDor.Themes;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace DradeDor.Controls;

/// <summary>
/// A settings row: leading icon, a title and subtitle stacked at its side, then a trailing
/// editor.
///
/// The row stacks the header's parts over its editor at the 476 width floor, or when the header
/// is left less than the 160 a title needs once an editor claims its share. Width is the whole
/// test, not line count.
/// </summary>
[TemplatePart(DetailPart, typeof(ContentPresenter))]
[TemplatePart(SubtitlePart, typeof(ContentPresenter))]
[PseudoClasses(
    ChildPseudoClass,
    DetailPseudoClass,
    ExpandedPseudoClass,
    SelectedPseudoClass,
    NavigatePseudoClass)]
public partial class SettingsRow : ContentControl
{
    /// <summary>
    /// Template part names. The Detail and Subtitle presenters are claimed in
    /// RegisterContentPresenter, and the two buttons are looked up by name in OnApplyTemplate,
    /// where a missing button is simply left unwired.
    /// </summary>
    public const string DetailPart = "PART_Detail";
    public const string SubtitlePart = "PART_Subtitle";
    public const string ExpandPart = "PART_Expand";
    public const string NavigatePart = "PART_Navigate";

    /// <summary>
    /// Pseudo-classes toggled in OnPropertyChanged. :expanded is set only while Detail is non-null,
    /// so a row with nothing to show never styles as open.
    /// </summary>
    private const string ChildPseudoClass = ":child";
    private const string DetailPseudoClass = ":detail";
    private const string ExpandedPseudoClass = ":expanded";
    private const string SelectedPseudoClass = ":selected";
    private const string NavigatePseudoClass = ":navigate";

    private Button? _expand;
    private Button? _navigate;

    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<SettingsRow, Geometry?>(nameof(Icon));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SettingsRow, string?>(nameof(Title));

    /// <summary>
    /// Subtitle and Detail take any object; when either is a control, Adopt adds it to the row's
    /// logical children.
    /// </summary>
    public static readonly StyledProperty<object?> SubtitleProperty =
        AvaloniaProperty.Register<SettingsRow, object?>(nameof(Subtitle));

    public static readonly StyledProperty<object?> DetailProperty =
        AvaloniaProperty.Register<SettingsRow, object?>(nameof(Detail));

    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<SettingsRow, bool>(nameof(IsExpanded));

    public static readonly StyledProperty<bool> IsChildProperty =
        AvaloniaProperty.Register<SettingsRow, bool>(nameof(IsChild));

    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<SettingsRow, bool>(nameof(IsSelected));

    public static readonly StyledProperty<ICommand?> NavigateCommandProperty =
        AvaloniaProperty.Register<SettingsRow, ICommand?>(nameof(NavigateCommand));

    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public object? Detail
    {
        get => GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public bool IsChild
    {
        get => GetValue(IsChildProperty);
        set => SetValue(IsChildProperty, value);
    }

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public ICommand? NavigateCommand
    {
        get => GetValue(NavigateCommandProperty);
        set => SetValue(NavigateCommandProperty, value);
    }

    /// <summary>
    /// This runs again whenever a new template is applied, so the Click handlers are removed from
    /// the previous template's buttons before the new ones are looked up; otherwise an old button
    /// would keep toggling this row. Names are set last because the buttons just found need their
    /// spoken names.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        base.OnApplyTemplate(e);

        if (_expand is not null)
        {
            _expand.Click -= OnExpandClick;
        }

        if (_navigate is not null)
        {
            _navigate.Click -= OnNavigateClick;
        }

        _expand = e.NameScope.Find<Button>(ExpandPart);
        _navigate = e.NameScope.Find<Button>(NavigatePart);

        if (_expand is not null)
        {
            _expand.Click += OnExpandClick;
        }

        if (_navigate is not null)
        {
            _navigate.Click += OnNavigateClick;
        }

        NameSpokenParts();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // :expanded depends on both Detail and IsExpanded, so it is recomputed here as well as
        // under IsExpandedProperty. For example, setting Detail to null while IsExpanded is true
        // clears :expanded.
        if (change.Property == DetailProperty)
        {
            Adopt(change);
            PseudoClasses.Set(DetailPseudoClass, change.NewValue is not null);
            PseudoClasses.Set(ExpandedPseudoClass,
                IsExpanded && change.NewValue is not null);
        }
        else if (change.Property == SubtitleProperty)
        {
            Adopt(change);
        }
        else if (change.Property == IsExpandedProperty)
        {
            PseudoClasses.Set(ExpandedPseudoClass,
                change.GetNewValue<bool>() && Detail is not null);
        }
        else if (change.Property == IsChildProperty)
        {
            PseudoClasses.Set(ChildPseudoClass, change.GetNewValue<bool>());
        }
        else if (change.Property == IsSelectedProperty)
        {
            PseudoClasses.Set(SelectedPseudoClass, change.GetNewValue<bool>());
        }
        else if (change.Property == NavigateCommandProperty)
        {
            // :navigate is on only while a command is set, so a row without a command carries no
            // :navigate.
            PseudoClasses.Set(NavigatePseudoClass, change.NewValue is ICommand);
        }
        else if (change.Property == TitleProperty
            || change.Property == ContentProperty)
        {
            // Only Title and Content feed the spoken names, so other property changes rename
            // nothing; a later template application also renames.
            NameSpokenParts();
        }
    }

    /// <summary>
    /// Sets screen-reader names from Title. The expand button is named Show alone when Title is
    /// blank, or Show followed by the title otherwise. The navigate button keeps whatever name it
    /// had when Title is blank. The content is named only when it is a toggle switch, combo box,
    /// text box, radio button or slider, and only when it has neither its own name nor a LabeledBy,
    /// so a name set by the page is never replaced.
    /// </summary>
    private void NameSpokenParts()
    {
        var title = Title;

        if (_expand is not null)
        {
            AutomationProperties.SetName(_expand,
                string.IsNullOrWhiteSpace(title) ? "Show" : $"Show {title}");
        }

        if (_navigate is not null && !string.IsNullOrWhiteSpace(title))
        {
            AutomationProperties.SetName(_navigate, title);
        }

        if (Content is not Control content || string.IsNullOrWhiteSpace(title)
            || content is not (ToggleSwitch or ComboBox or TextBox or RadioButton or Slider))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(content))
            && AutomationProperties.GetLabeledBy(content) is null)
        {
            AutomationProperties.SetName(content, title);
        }
    }

    /// <summary>
    /// Returning true for the Detail and Subtitle presenters claims them as hosted by this row,
    /// alongside the main content presenter that the base call handles; any other name falls
    /// through to the base result.
    /// </summary>
    protected override bool RegisterContentPresenter(ContentPresenter presenter)
    {
        ArgumentNullException.ThrowIfNull(presenter);

        return string.Equals(presenter.Name, DetailPart, StringComparison.Ordinal)
            || string.Equals(presenter.Name, SubtitlePart, StringComparison.Ordinal)
            || base.RegisterContentPresenter(presenter);
    }

    /// <summary>
    /// Toggles IsExpanded, which updates :expanded through OnPropertyChanged.
    /// </summary>
    private void OnExpandClick(object? sender, RoutedEventArgs e)
    {
        IsExpanded = !IsExpanded;
    }

    /// <summary>
    /// With no command set, the CanExecute check falls back to true and the null-conditional
    /// Execute does nothing; the command always receives a null parameter.
    /// </summary>
    private void OnNavigateClick(object? sender, RoutedEventArgs e)
    {
        if (NavigateCommand?.CanExecute(null) ?? true)
        {
            NavigateCommand?.Execute(null);
        }
    }

    /// <summary>
    /// Moves a control value of Subtitle or Detail into the row's logical children and drops the
    /// control it replaced, so a swapped-out control is not left attached. Values that are not
    /// logical elements, such as strings, are ignored here.
    /// </summary>
    private void Adopt(AvaloniaPropertyChangedEventArgs change)
    {
        if (change.OldValue is ILogical old)
        {
            LogicalChildren.Remove(old);
        }

        if (change.NewValue is ILogical added)
        {
            LogicalChildren.Add(added);
        }
    }
}

/// <summary>
/// Spaces a settings row's four children so the icon, the header, the editor, and the chevron
/// share the row rather than piling at the leading edge.
///
/// The row gives the header panel the whole card width. The header panel therefore holds the
/// space itself: icon and chevron at the ends, header in the middle, editor at the trailing
/// edge. The editor is right-aligned and sized to its own request; the header takes the rest.
///
/// At 476 or less, or where the header would be left less than 160 wide, the header's parts
/// stack above the left-aligned editor.
/// </summary>
public sealed class SettingsRowHeaderPanel : Panel
{
    /// <summary>
    /// ColumnSpacing counts once between each pair of present slots in the width sums, and
    /// RowSpacing separates the stacked editor from the line above it.
    /// </summary>
    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<SettingsRowHeaderPanel, double>(nameof(ColumnSpacing));

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<SettingsRowHeaderPanel, double>(nameof(RowSpacing));

    /// <summary>
    /// The row width at which the parts stack above the editor. Width, not line count: it
    /// holds at any font scale.
    /// </summary>
    public const double NarrowRowWidth = 476;

    /// <summary>
    /// The width the header must keep once an editor claims its share. Below it the title
    /// stops reading as a label.
    /// </summary>
    public const double LeastTextWidth = 160;

    /// <summary>
    /// Half a unit of slack on both width tests, so a row that falls just short of a floor through
    /// rounding still counts as meeting it.
    /// </summary>
    private const double Tolerance = 0.5;

    // Last measure's verdict, so Arrange follows it without re-testing width.
    private bool _stacked;

    /// <summary>
    /// Spacing changes re-run measure, and with it the stacking test.
    /// </summary>
    static SettingsRowHeaderPanel()
    {
        AffectsMeasure<SettingsRowHeaderPanel>(ColumnSpacingProperty, RowSpacingProperty);
    }

    public double ColumnSpacing
    {
        get => GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    public double RowSpacing
    {
        get => GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    /// <summary>
    /// Reports the verdict of the last measure pass; it is false before any measure.
    /// </summary>
    public bool IsStacked => _stacked;

    /// <summary>
    /// Every present child is first measured at unbounded size to get its natural width, and the
    /// stacking test runs on those widths. The row stacks only when the editor slot holds a control
    /// and the width is finite, so a row measured without a width limit always lays out side by
    /// side.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var icon = ChildAt(0);
        var header = ChildAt(1);
        var editor = ChildAt(2);
        var chevron = ChildAt(3);

        var unbounded = new Size(
            double.PositiveInfinity, double.PositiveInfinity);
        var iconWidth = MeasureChild(icon, unbounded).Width;
        var headerWidth = MeasureChild(header, unbounded).Width;
        var editorWidth = MeasureChild(editor, unbounded).Width;
        var chevronWidth = MeasureChild(chevron, unbounded).Width;
        var gaps = Gaps(icon, header, editor, chevron);

        // HoldsAControl must run after the editor has been measured above, since it reads
        // DesiredSize. Example with all four parts present and ColumnSpacing 12: gaps is 36. At an
        // available width of 420, with icon 24, editor 200 and chevron 16, the header is left 420
        // - 24 - 200 - 16 - 36 = 144, which stacks if the scaled text floor is 160.
        _stacked = HoldsAControl(editor) && !double.IsInfinity(availableSize.Width) && (
            RowWidth(availableSize.Width) < OsPreferences.Scaled(NarrowRowWidth) - Tolerance
            || availableSize.Width - iconWidth - editorWidth - chevronWidth - gaps
            < OsPreferences.Scaled(LeastTextWidth) - Tolerance);

        if (_stacked)
        {
            // The stacked width is the wider of two values, capped by the available width. One is
            // the top line, with gaps counted only between icon, header and chevron; the other is
            // the editor's own width. Example: icon 24, header 180, chevron 16 and ColumnSpacing
            // 12 give 24 + 180 + 16 + 24 = 244, so with an editor of 200 the row asks for 244.
            var needed = Math.Max(
                iconWidth + headerWidth + chevronWidth + Gaps(icon, header, null, chevron),
                editorWidth);

            if (!double.IsInfinity(availableSize.Width))
            {
                needed = Math.Min(needed, availableSize.Width);
            }

            // The header's parts keep their content width; the stacked editor claims the rest.
            var innerWidth = Math.Max(0, needed - iconWidth - chevronWidth
                - Gaps(icon, header, null, chevron));

            // The header is remeasured at its share so long text wraps to that width, and the
            // editor gets the full stacked width.
            MeasureChild(header, new Size(innerWidth, double.PositiveInfinity));
            MeasureChild(editor, new Size(needed, double.PositiveInfinity));

            // The height is the tallest of icon, header and chevron, then RowSpacing, then the
            // editor's height below them.
            var height = Math.Max(RowHeight(icon, header, chevron), 0) + RowSpacing
                + MeasureChild(editor, new Size(needed, double.PositiveInfinity)).Height;

            return new Size(needed, height);
        }

        // Side by side, the header gets whatever the other parts and gaps leave, never below zero;
        // with an unlimited width it keeps its natural width.
        var headerBudget = double.IsInfinity(availableSize.Width)
            ? headerWidth
            : Math.Max(0, availableSize.Width - iconWidth - editorWidth
                - chevronWidth - gaps);

        MeasureChild(header, new Size(headerBudget, double.PositiveInfinity));

        var width = iconWidth + headerBudget + editorWidth + chevronWidth + gaps;

        if (!double.IsInfinity(availableSize.Width))
        {
            width = Math.Min(width, availableSize.Width);
        }

        // The row is as tall as its tallest part. The header's height is taken at its budget, so
        // wrapping text can make it the tallest.
        var beside = Math.Max(
            MeasureChild(icon, unbounded).Height,
            Math.Max(
                MeasureChild(header, new Size(headerBudget, double.PositiveInfinity)).Height,
                Math.Max(
                    MeasureChild(editor, unbounded).Height,
                    MeasureChild(chevron, unbounded).Height)));

        return new Size(width, beside);
    }

    /// <summary>
    /// Follows the stacked verdict stored by the last measure, so a call before any measure lays
    /// out side by side.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var icon = ChildAt(0);
        var header = ChildAt(1);
        var editor = ChildAt(2);
        var chevron = ChildAt(3);

        if (_stacked)
        {
            // x tracks the header's leading edge, and belowY tracks the bottom of the tallest
            // top-line part, which is where the editor starts.
            var x = 0d;
            var belowY = 0d;

            if (icon is not null)
            {
                icon.Arrange(new Rect(
                    x, 0, icon.DesiredSize.Width, icon.DesiredSize.Height));
                x += icon.DesiredSize.Width + ColumnSpacing;
                belowY = Math.Max(belowY, icon.DesiredSize.Height);
            }

            // The header spans from after the icon to the chevron's leading edge, less one
            // ColumnSpacing, and never goes negative.
            var innerWidth = Math.Max(0, finalSize.Width - x
                - (chevron is null ? 0 : chevron.DesiredSize.Width)
                - (chevron is null ? 0 : ColumnSpacing));

            if (header is not null)
            {
                header.Arrange(new Rect(x, 0, innerWidth, header.DesiredSize.Height));
                belowY = Math.Max(belowY, header.DesiredSize.Height);
            }

            if (chevron is not null)
            {
                chevron.Arrange(new Rect(
                    finalSize.Width - chevron.DesiredSize.Width,
                    0,
                    chevron.DesiredSize.Width,
                    chevron.DesiredSize.Height));
                belowY = Math.Max(belowY, chevron.DesiredSize.Height);
            }

            if (editor is not null)
            {
                // The stacked editor starts at the left edge, one RowSpacing below the top line,
                // and gets the full final width.
                editor.Arrange(new Rect(
                    0,
                    belowY + RowSpacing,
                    finalSize.Width,
                    editor.DesiredSize.Height));
            }

            return finalSize;
        }

        // Side by side, parts are placed inward from both ends. The icon goes at the leading edge,
        // then the chevron and the editor from the trailing edge, each at its desired width and
        // the full row height. The header fills what is left between them, never negative.
        var leading = 0d;

        if (icon is not null)
        {
            icon.Arrange(new Rect(leading, 0, icon.DesiredSize.Width, finalSize.Height));
            leading += icon.DesiredSize.Width + ColumnSpacing;
        }

        var trailing = finalSize.Width;

        if (chevron is not null)
        {
            trailing -= chevron.DesiredSize.Width;
            chevron.Arrange(new Rect(
                trailing, 0, chevron.DesiredSize.Width, finalSize.Height));
            trailing -= ColumnSpacing;
        }

        if (editor is not null)
        {
            trailing -= editor.DesiredSize.Width;
            editor.Arrange(new Rect(
                trailing, 0, editor.DesiredSize.Width, finalSize.Height));
            trailing -= ColumnSpacing;
        }

        if (header is not null)
        {
            var budget = Math.Max(0, trailing - leading);
            header.Arrange(new Rect(leading, 0, budget, finalSize.Height));
        }

        return finalSize;
    }

    // A slot counts as present when its control is both visible and has measured width — a
    // collapsed or zero-width slot reports Visible at a zero request.
    private static bool HoldsAControl(Control? slot) =>
        slot is ContentPresenter { Child: { } child }
            && child.IsVisible
            && child.DesiredSize.Width > 0
        || slot is not null and not ContentPresenter
            && slot.DesiredSize.Width - slot.Margin.Left - slot.Margin.Right > 0;

    // The row's width: the panel's width plus its own margin and its host's border.
    private double RowWidth(double headerWidth)
    {
        // Example: a panel given 440, with a margin of 16 on each side, inside a host with a
        // border of 1 on each side, tests a row width of 474.
        var row = headerWidth + Margin.Left + Margin.Right;

        if (TemplatedParent is TemplatedControl host)
        {
            row += host.BorderThickness.Left + host.BorderThickness.Right;
        }

        return row;
    }

    /// <summary>
    /// Counts the non-null slots passed in and puts one ColumnSpacing between neighbours; callers
    /// pass null for the editor when it sits on its own line. Example: three present slots with
    /// spacing 12 give 24, while none or one give 0.
    /// </summary>
    private double Gaps(Control? icon, Control? header, Control? editor, Control? chevron)
    {
        var present = 0;

        if (icon is not null)
        {
            present++;
        }

        if (header is not null)
        {
            present++;
        }

        if (editor is not null)
        {
            present++;
        }

        if (chevron is not null)
        {
            present++;
        }

        return ColumnSpacing * Math.Max(0, present - 1);
    }

    /// <summary>
    /// The height of the top line in stacked mode, read from the sizes of the last measure. Absent
    /// parts are skipped, and none at all gives 0.
    /// </summary>
    private static double RowHeight(Control? icon, Control? header, Control? chevron)
    {
        var height = 0d;

        foreach (var child in new[] { icon, header, chevron })
        {
            if (child is not null)
            {
                height = Math.Max(height, child.DesiredSize.Height);
            }
        }

        return height;
    }

    /// <summary>
    /// Slots are fixed by index: icon, header, editor, chevron. A child past the end of Children,
    /// or one that is not visible, comes back null, so every later step treats it as an absent slot
    /// with no width, no gap and no arrange.
    /// </summary>
    private Control? ChildAt(int index) =>
        (index < Children.Count && Children[index].IsVisible) ? Children[index] : null;

    /// <summary>
    /// An absent slot measures as zero width and height, so the sums stay correct without null
    /// checks.
    /// </summary>
    private static Size MeasureChild(Control? child, Size constraint)
    {
        if (child is null)
        {
            return default;
        }

        child.Measure(constraint);
        return child.DesiredSize;
    }
}
