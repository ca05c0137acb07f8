/*
 * Builds the whole training-settings view in code: it registers local text and list styles, then
 * stacks an error line, intro, base-model picker, preset cards, a cost readout card and an
 * advanced section inside a vertical scroller. Every value, visibility flag and command comes from
 * a binding path on the DataContext, mostly under Settings, so the view keeps no state of its own.
 * Small static helpers build the repeated rows, knobs, choices and toggles. The name scope is
 * attached and completed only after every control exists, so the registered PresetsList can be
 * looked up by name.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using DradeDor.Controls;
using DradeDor.Themes;
using DradeDor.Wizard.Steps;

namespace DradeDor.Wizard.Views;

/// <summary>
/// Training settings. Presenter-only. The knobs are text boxes rather than
/// sliders: these are not continuous quantities and each has a range the trainer
/// enforces. A slider here would suggest precision the value does not have.
/// </summary>
public partial class TrainSettingsView : UserControl
{
    public TrainSettingsView() => InitializeComponent();

    /// <summary>
    /// The styles are added to this control, so they reach every descendant TextBlock or ListBox
    /// that carries the matching class.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("figure"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Mono")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.MonoSize")),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.High")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("readoutLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.Body")),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.Low")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("knobLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, Resource("Font.Body")),
                new Setter(TextBlock.FontSizeProperty, Resource("Type.Body")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                new Setter(TextBlock.ForegroundProperty, Resource("Brush.Ink.High")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("segmented"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            },
        });

        var root = new StackPanel
        {
            Spacing = 24,
            MaxWidth = 1040,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Content = new ScrollViewer
        {
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = root,
        };

        var error = BodyText("Type.BodyLarge", "Brush.Signal.Error");
        error.LineHeight = 26;
        error.MaxWidth = 640;
        error.TextWrapping = TextWrapping.Wrap;
        error.HorizontalAlignment = HorizontalAlignment.Left;
        error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
        error.Bind(IsVisibleProperty, new Binding("ErrorText") { Converter = ObjectConverters.IsNotNull });
        root.Children.Add(error);

        var intro = BodyText("Type.BodyLarge", "Brush.Ink.Low");
        intro.LineHeight = 26;
        intro.MaxWidth = 640;
        intro.TextWrapping = TextWrapping.Wrap;
        intro.HorizontalAlignment = HorizontalAlignment.Left;
        intro.Bind(TextBlock.TextProperty, new Binding("Intro"));
        root.Children.Add(intro);

        var picker = new BaseModelPickerView { HorizontalAlignment = HorizontalAlignment.Left };
        picker.Bind(DataContextProperty, new Binding("BaseModelPicker"));
        root.Children.Add(picker);

        var presetsList = new ListBox
        {
            Name = "PresetsList",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemsPanel = new FuncTemplate<Panel?>(BuildPresetsPanel),
            ItemTemplate = new FuncDataTemplate<PresetCardViewModel>((_, _) => BuildPresetCard()),
        };
        names.Register("PresetsList", presetsList);
        presetsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Settings.Presets"));
        presetsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Settings.SelectedPreset") { Mode = BindingMode.TwoWay });
        root.Children.Add(presetsList);

        // What the chosen settings will take.
        var estimate = new StackPanel { Spacing = 12 };
        root.Children.Add(Card(estimate, 420));

        var heading = BodyText("Type.Body", "Brush.Ink.High");
        heading.Text = "What this will take";
        heading.FontWeight = FontWeight.Medium;
        estimate.Children.Add(heading);

        var readout = new Grid
        {
            ColumnDefinitions = (ColumnDefinitions)new TextScaledExtension("220,*").ProvideValue(null!),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
        };
        AddReadout(readout, 0, "Photographs included", "Settings.PhotoCount");
        AddReadout(readout, 1, "Steps per epoch", "Settings.StepsPerEpoch");
        AddReadout(readout, 2, "Total steps", "Settings.TotalSteps");
        AddReadout(readout, 3, "Time to train", "Settings.TimeToTrain");
        AddReadout(readout, 4, "Block swap (resolved)", "Settings.BlockSwap");

        var vramLabel = ReadoutLabel("VRAM planned / free");
        vramLabel.Margin = new Thickness(0, 6, 0, 0);
        Grid.SetRow(vramLabel, 5);
        Grid.SetColumn(vramLabel, 0);
        readout.Children.Add(vramLabel);

        var vram = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0),
        };
        Grid.SetRow(vram, 5);
        Grid.SetColumn(vram, 1);
        vram.Children.Add(Figure("Settings.VramPlanned"));
        vram.Children.Add(ReadoutLabel("/"));
        vram.Children.Add(Figure("Settings.VramFree"));
        readout.Children.Add(vram);
        estimate.Children.Add(readout);

        var recheck = new Button
        {
            Content = "Re-check free VRAM",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        recheck.Bind(Button.CommandProperty, new Binding("Settings.RecheckVramCommand"));
        recheck.Bind(IsVisibleProperty, new Binding("Settings.CanRecheckVram"));
        estimate.Children.Add(recheck);

        var blockSwapNote = BodyText("Type.Body", "Brush.Ink.Low");
        blockSwapNote.Text = "Block swap is chosen to fit this card, with one block of VRAM kept back for the rest of the machine. The planned figure is therefore sized to the free reading, not tested against it.";
        blockSwapNote.LineHeight = 20;
        blockSwapNote.MaxWidth = 420;
        blockSwapNote.HorizontalAlignment = HorizontalAlignment.Left;
        blockSwapNote.TextWrapping = TextWrapping.Wrap;
        blockSwapNote.Bind(IsVisibleProperty, new Binding("Settings.ShowsBlockSwapNote"));
        estimate.Children.Add(blockSwapNote);

        var vramWarning = BodyText("Type.Body", "Brush.Signal.Warn");
        vramWarning.LineHeight = 22;
        vramWarning.TextWrapping = TextWrapping.Wrap;
        vramWarning.Margin = new Thickness(0, 8, 0, 0);
        vramWarning.Bind(TextBlock.TextProperty, new Binding("Settings.VramWarning"));
        vramWarning.Bind(IsVisibleProperty, new Binding("Settings.HasVramWarning"));
        estimate.Children.Add(vramWarning);

        var warnings = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildWarningLine()),
        };
        warnings.Bind(ItemsControl.ItemsSourceProperty, new Binding("Settings.Warnings"));
        warnings.Bind(IsVisibleProperty, new Binding("Settings.HasWarnings"));
        estimate.Children.Add(warnings);

        // Advanced settings.
        var advancedSection = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        root.Children.Add(advancedSection);

        var advancedButton = new Button
        {
            Content = "Advanced settings",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        advancedButton.Bind(Button.CommandProperty, new Binding("Settings.ToggleAdvancedCommand"));
        advancedSection.Children.Add(advancedButton);

        var locked = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        locked.Bind(IsVisibleProperty, new Binding("!Settings.AdvancedAccess.IsUnlocked"));
        var lockedMessage = BodyText("Type.Body", "Brush.Ink.Low");
        lockedMessage.MaxWidth = 380;
        lockedMessage.TextWrapping = TextWrapping.Wrap;
        lockedMessage.VerticalAlignment = VerticalAlignment.Center;
        lockedMessage.Bind(TextBlock.TextProperty, new Binding("Settings.AdvancedAccess.Message"));
        locked.Children.Add(lockedMessage);
        var passButton = new Button
        {
            Content = "See your pass",
            VerticalAlignment = VerticalAlignment.Center,
        };
        passButton.Bind(Button.CommandProperty, new Binding("Settings.ShowPassCommand"));
        passButton.Bind(IsVisibleProperty, new Binding("Settings.AdvancedAccess.CanShowPass"));
        locked.Children.Add(passButton);
        advancedSection.Children.Add(locked);

        var knobs = new StackPanel { Spacing = 14 };
        var advancedCard = Card(knobs, 480);
        advancedCard.Bind(IsVisibleProperty, new Binding("Settings.IsAdvancedOpen"));
        advancedSection.Children.Add(advancedCard);

        var knobGrid = new Grid
        {
            ColumnDefinitions = (ColumnDefinitions)new TextScaledExtension("200,160").ProvideValue(null!),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
        };
        AddKnob(knobGrid, 0, "Rank (network dim)", "Settings.Rank",
            "The LoRA's capacity: how much of the likeness it can store. Raising it captures finer detail and makes a larger file; lowering it generalises more. Too low and a difficult likeness never resolves; too high and it memorises the photographs, backgrounds and all. The presets step 16, 32, 48; the Krea2 authors' own figure is 32. Range 4 to 128.");
        AddKnob(knobGrid, 1, "Alpha", "Settings.Alpha",
            "Scales how strongly the trained weights apply, as alpha divided by rank. Equal to rank leaves the scaling neutral; half the rank halves the effective learning rate. Keep it at or below rank: above it, updates overshoot and the likeness turns brittle, and far below it training barely moves. Range 4 to 128.");
        AddKnob(knobGrid, 2, "Epochs", "Settings.Epochs",
            "How many times training passes over the whole set. More passes sharpen the likeness up to a point, then start baking in the photographs themselves. Too few and the likeness stays vague; too many and it overfits, reproducing poses and backgrounds rather than a face. Range 4 to 20.");
        AddKnob(knobGrid, 3, "Repeats", "Settings.Repeats",
            "How many times each photograph is seen within one epoch. Together with the photograph count this sets the steps per epoch shown above. Too few and a small set trains too briefly to settle; too many and the run lengthens without adding anything. Range 1 to 20.");
        AddKnob(knobGrid, 4, "Learning rate", "Settings.LearningRate",
            "How far the weights move at each step. Raising it reaches a likeness sooner; lowering it moves more carefully. Too low and training stalls short of the likeness; too high and it overshoots, and results turn noisy or collapse. The Krea2 guidance uses 0.0001. Range 0.00005 to 0.0002.");
        AddKnob(knobGrid, 5, "Resolution", "Settings.Resolution",
            "The pixel size photographs train at. Higher holds finer facial detail and costs more VRAM and time; lower is faster and lighter. Too low and fine features are lost before training sees them; too high and the run may not fit in your card's memory. Range 768 to 1280.");
        AddKnob(knobGrid, 6, "Save every N epochs", "Settings.SaveEveryEpochs",
            "How often an intermediate copy of the LoRA is written. Saving every epoch gives the most copies to compare afterwards and uses the most disk. Too rare and there are fewer versions to compare when training ends. Range 1 to 4.");
        AddKnob(knobGrid, 7, "Seed", "Settings.Seed",
            "Fixes the random starting point so a run can be repeated exactly. Any whole number works and the value itself carries no meaning. Keeping it fixed lets you change one setting at a time and see what that change did; changing it gives an independent run of the same settings.");
        knobs.Children.Add(knobGrid);

        knobs.Children.Add(Choice("Optimizer",
            "The algorithm that applies each weight update. adamw8bit holds its state in 8-bit, cutting optimizer memory by roughly three quarters for very little speed cost, which is why it is the default and what the Krea2 guidance uses. adamw holds full-precision state for a difference most likenesses will not show, at a real memory cost.",
            "Settings.Optimizers", "Settings.SelectedOptimizer", BuildOptimizerPanel));

        knobs.Children.Add(Choice("Timestep sampling",
            "Which noise levels training samples from. Krea2Shift is the resolution-aware schedule built for this model and needs no shift value of its own, which is why it is the default. Shift applies one fixed shift you set yourself. FluxShift is another family's schedule and is documented as weaker at higher resolutions.",
            "Settings.TimestepSamplings", "Settings.SelectedTimestepSampling", BuildSamplingPanel));

        var flowShift = new StackPanel { Spacing = 6 };
        flowShift.Bind(IsVisibleProperty, new Binding("Settings.UsesShift"));
        flowShift.Children.Add(KnobHeader("Discrete flow shift",
            "How far Shift biases sampling toward noisier timesteps. Higher concentrates training on the high-noise steps that set overall structure; lower spreads it toward the low-noise steps that carry fine detail. 2.5 is the documented starting point. This applies only to Shift, which is why it appears only when Shift is chosen. Range 1.6 to 3.2."));
        var flowShiftBox = new TextBox
        {
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        flowShiftBox.Bind(TextBox.TextProperty, new Binding("Settings.DiscreteFlowShift") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(flowShiftBox, "Discrete flow shift");
        flowShift.Children.Add(flowShiftBox);
        knobs.Children.Add(flowShift);

        knobs.Children.Add(Choice("LoRA target",
            "Which layers the LoRA may modify. AllLinear reaches all 264 linear layers and captures a likeness most completely. AttentionOnly keeps just the 140 per-block attention projections for a smaller file and a lighter run, at some cost in fidelity, and is worth trying when VRAM is tight.",
            "Settings.LoraTargets", "Settings.SelectedLoraTarget", BuildTargetPanel));

        knobs.Children.Add(Toggle("fp8 weights (base + scaled, paired)", "Settings.Fp8Weights",
            "Stores the base model's weights in 8-bit and expands them back as each layer runs. On, it cuts VRAM substantially, which is what lets a model this size train on a consumer card. Off is more precise but needs considerably more memory, and the run may not fit. The two fp8 settings are paired because the trainer requires them together."));

        knobs.Children.Add(Toggle("Gradient checkpointing", "Settings.GradientCheckpointing",
            "Recomputes intermediate values during the backward pass instead of holding them all in memory. On, it trades speed for a large VRAM saving. Off is faster when the memory is there to spare, and is the first thing to try when a run is slower than the estimate above."));

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Returns null when there is no current Application, and the property being set then receives
    /// null.
    /// </summary>
    private static object? Resource(string key) => Application.Current?.FindResource(key);

    /// <summary>
    /// Both arguments are resource keys, not values. Each key is looked up once, at construction,
    /// and the result is stored locally, so a later change to that resource is not picked up.
    /// </summary>
    private static TextBlock BodyText(string fontSize, string foreground)
    {
        var text = new TextBlock();
        text.SetValue(TextBlock.FontFamilyProperty, Resource("Font.Body"));
        text.SetValue(TextBlock.FontSizeProperty, Resource(fontSize));
        text.SetValue(TextBlock.ForegroundProperty, Resource(foreground));
        return text;
    }

    /// <summary>
    /// Border colours and corner radius are read from resources the same once-only way. minWidth
    /// sets a floor, so a card can still grow wider.
    /// </summary>
    private static Border Card(Control child, double minWidth)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 16),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = minWidth,
            UseLayoutRounding = true,
            Child = child,
        };
        card.SetValue(Border.BackgroundProperty, Resource("Brush.Surface"));
        card.SetValue(Border.BorderBrushProperty, Resource("Brush.Divider"));
        card.SetValue(Border.CornerRadiusProperty, Resource("Corner.Surface"));
        return card;
    }

    private static TextBlock ReadoutLabel(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("readoutLabel");
        return label;
    }

    private static TextBlock Figure(string path)
    {
        var figure = new TextBlock();
        figure.Classes.Add("figure");
        figure.Bind(TextBlock.TextProperty, new Binding(path));
        return figure;
    }

    private static void AddReadout(Grid grid, int row, string label, string path)
    {
        // Only rows after the first get a 6-pixel top gap, so spacing appears between rows and
        // never above row 0. The VRAM row sets the same gap by hand.
        var margin = row == 0 ? default : new Thickness(0, 6, 0, 0);

        var name = ReadoutLabel(label);
        name.Margin = margin;
        Grid.SetRow(name, row);
        Grid.SetColumn(name, 0);
        grid.Children.Add(name);

        var figure = Figure(path);
        figure.Margin = margin;
        Grid.SetRow(figure, row);
        Grid.SetColumn(figure, 1);
        grid.Children.Add(figure);
    }

    private static StackPanel KnobHeader(string label, string help)
    {
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var name = new TextBlock { Text = label };
        name.Classes.Add("knobLabel");
        header.Children.Add(name);
        header.Children.Add(new HelpMarker { Help = help });
        return header;
    }

    private static void AddKnob(Grid grid, int row, string label, string path, string help)
    {
        // Same scheme with an 8-pixel gap between knob rows.
        var margin = row == 0 ? default : new Thickness(0, 8, 0, 0);

        var header = KnobHeader(label, help);
        header.Margin = margin;
        Grid.SetRow(header, row);
        Grid.SetColumn(header, 0);
        grid.Children.Add(header);

        var box = new TextBox
        {
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = margin,
        };
        // Typed text is written back to the bound property. The view itself does no range
        // checking.
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        // The visible label becomes the accessible name, so a screen reader announces each box by
        // its knob.
        AutomationProperties.SetName(box, label);
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
    }

    private static StackPanel Choice(string label, string help, string itemsPath, string selectedPath, Func<Panel?> itemsPanel)
    {
        var choice = new StackPanel { Spacing = 6 };
        choice.Children.Add(KnobHeader(label, help));

        // The segmented class is what picks up the transparent, borderless style registered above.
        var options = new ListBox { ItemsPanel = new FuncTemplate<Panel?>(itemsPanel) };
        options.Classes.Add("segmented");
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        options.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        choice.Children.Add(options);
        return choice;
    }

    private static StackPanel Toggle(string content, string path, string help)
    {
        var toggle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var check = new CheckBox { Content = content };
        // TwoWay binding lets ticking the box write back to the bound setting.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        toggle.Children.Add(check);
        toggle.Children.Add(new HelpMarker { Help = help });
        return toggle;
    }
}
