/*
 * Presents three radio cards in a single-selection list box, with each card bound to this
 * control's styled properties for its selection, availability, visibility, reason line and tag.
 * The constructor runs after the markup loads, gives the three radios one group name per instance
 * and adds a tunnelling arrow-key handler. That handler walks CardItems in render order, skips
 * cards that cannot be reached and selects the next one. Selecting a card writes back through
 * two-way bindings to the matching Is… property and then to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace DradeDor.Controls;

// The "Where the work runs" radio cards as a recipe of their own. One
// place owns WAI-ARIA radio-group semantics (which radios in what order,
// the one shared group, the arrow keys) instead of every setup page
// re-writing them.
//
// Usage:
// <controls:WhereTheWorkRuns
//     ShowsThisComputer="{Binding AllowsWorkOnThisComputer}"
//     ShowsBoth="{Binding AllowsBothLocations}"
//     CloudTag="..."
//     ThisComputerEnabled="..." ThisComputerReason="..."
//     CalletecCloudEnabled="..."
//     BothEnabled="..." BothReason="..."
//     IsThisComputer="{Binding UsesLocalWork}"
//     IsCalletecCloud="..."
//     IsBoth="..." />
public sealed partial class WhereTheWorkRuns : UserControl
{
    /// <summary>
    /// Two-way by default, so a card picked inside the control reaches the caller's bound property
    /// without writing Mode=TwoWay at the call site.
    /// </summary>
    public static readonly StyledProperty<bool> IsThisComputerProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, bool>(
            nameof(IsThisComputer), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsCalletecCloudProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, bool>(
            nameof(IsCalletecCloud), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsBothProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, bool>(
            nameof(IsBoth), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// The enabled flags default to true, so a card whose flag is left unset stays selectable.
    /// </summary>
    public static readonly StyledProperty<bool> CalletecCloudEnabledProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, bool>(
            nameof(CalletecCloudEnabled), defaultValue: true);

    public static readonly StyledProperty<bool> BothEnabledProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, bool>(
            nameof(BothEnabled), defaultValue: true);

    public static readonly StyledProperty<bool> ShowsThisComputerProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, bool>(
            nameof(ShowsThisComputer), defaultValue: true);

    public static readonly StyledProperty<bool> ShowsBothProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, bool>(
            nameof(ShowsBoth), defaultValue: true);

    /// <summary>
    /// No default, so the tag starts hidden; null and empty are treated the same by the markup's
    /// IsNotNullOrEmpty check.
    /// </summary>
    public static readonly StyledProperty<string?> CloudTagProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, string?>(nameof(CloudTag));

    public static readonly StyledProperty<bool> ThisComputerEnabledProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, bool>(
            nameof(ThisComputerEnabled), defaultValue: true);

    public static readonly StyledProperty<string?> ThisComputerReasonProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, string?>(nameof(ThisComputerReason));

    public static readonly StyledProperty<string?> BothReasonProperty =
        AvaloniaProperty.Register<WhereTheWorkRuns, string?>(nameof(BothReason));

    public WhereTheWorkRuns()
    {
        // This must come first: until the markup is loaded the lookups below find nothing, and the
        // first null radio would then throw when its GroupName is set.
        this.InitializeComponent(loadXaml: true);

        // One GroupName for the three radio cards in one control instance,
        // but unique across every instance too: a shared GroupName would
        // merge the RadioButton groups of visually separate pages.
        var groupName = $"WhereTheWorkRuns-{Guid.NewGuid():N}";
        // The null-forgiving lookups rely on these PART_ names matching the markup exactly, so a
        // renamed element fails here rather than later.
        Cards =
        [
            this.FindControl<RadioButton>("PART_ThisComputer")!,
            this.FindControl<RadioButton>("PART_CalletecCloud")!,
            this.FindControl<RadioButton>("PART_Both")!
        ];
        foreach (var radio in Cards)
            radio.GroupName = groupName;

        CardItems =
        [
            this.FindControl<ListBoxItem>("PART_ThisComputerCard")!,
            this.FindControl<ListBoxItem>("PART_CalletecCloudCard")!,
            this.FindControl<ListBoxItem>("PART_BothCard")!
        ];

        // The arrow keys are handled on the way down, before the list's own
        // key handling, so they step past hidden or disabled cards instead
        // of stopping on them.
        this.FindControl<ListBox>("PART_Cards")!
            .AddHandler(KeyDownEvent, OnCardsKeyDown, RoutingStrategies.Tunnel);
    }

    // "Where the work runs" option radios, in render order — the same
    // order as CardItems, so both lists must move together.
    internal IReadOnlyList<RadioButton> Cards { get; }

    // The ListBoxItem hosting each option. These are the selectable items.
    internal IReadOnlyList<ListBoxItem> CardItems { get; }

    /// <summary>
    /// Steps one card per keypress in the key's direction and skips cards that are hidden or
    /// disabled. For example, with focus on This computer (0), Calletec Cloud (1) disabled and Down
    /// pressed, the walk skips 1 and lands on Both (2).
    /// </summary>
    private void OnCardsKeyDown(object? sender, KeyEventArgs e)
    {
        var direction = e.Key switch
        {
            Key.Down or Key.Right => 1,
            Key.Up or Key.Left => -1,
            _ => 0
        };
        if (direction == 0)
            return;

        // Copied to a List so FindIndex is available; the read-only list does not offer it.
        var cards = CardItems.ToList();
        var index = cards.FindIndex(card => card.IsFocused);
        // When focus sits on the list itself rather than on a card, the walk starts from the
        // selected card.
        if (index < 0)
            index = cards.FindIndex(card => card.IsSelected);
        // Returns with Handled still false, so the list's own key handling is left to run.
        if (index < 0)
            return;

        // Marked handled before the walk, so at either end, or with no reachable card ahead, the
        // key is consumed and the selection stays put.
        e.Handled = true;
        // Walk the options the keyboard can actually land on.
        for (var candidate = index + direction;
             candidate >= 0 && candidate < cards.Count;
             candidate += direction)
        {
            var card = cards[candidate];
            // The effective flags also reflect ancestors, so a card hidden by ShowsBoth or
            // ShowsThisComputer, or disabled by its Enabled property, is skipped.
            if (!card.IsEffectivelyVisible || !card.IsEffectivelyEnabled)
                continue;

            // Through the two-way IsSelected binding, this sets the matching Is… property, for
            // example IsBoth, and so the caller's value.
            card.IsSelected = true;
            // Passed as directional navigation, so the focus change is reported as arrow-key
            // movement rather than a pointer or tab move.
            card.Focus(NavigationMethod.Directional);
            break;
        }
    }

    public bool IsThisComputer
    {
        get => GetValue(IsThisComputerProperty);
        set => SetValue(IsThisComputerProperty, value);
    }

    public bool IsCalletecCloud
    {
        get => GetValue(IsCalletecCloudProperty);
        set => SetValue(IsCalletecCloudProperty, value);
    }

    public bool IsBoth
    {
        get => GetValue(IsBothProperty);
        set => SetValue(IsBothProperty, value);
    }

    /// <summary>
    /// The Calletec Cloud card cannot be hidden, but it can be disabled, and the arrow keys then
    /// step over it.
    /// </summary>
    public bool CalletecCloudEnabled
    {
        get => GetValue(CalletecCloudEnabledProperty);
        set => SetValue(CalletecCloudEnabledProperty, value);
    }

    public bool BothEnabled
    {
        get => GetValue(BothEnabledProperty);
        set => SetValue(BothEnabledProperty, value);
    }

    // Which options are offered at all. "This computer" and "Both" can be
    // hidden; the Calletec Cloud card is always shown.
    public bool ShowsThisComputer
    {
        get => GetValue(ShowsThisComputerProperty);
        set => SetValue(ShowsThisComputerProperty, value);
    }

    public bool ShowsBoth
    {
        get => GetValue(ShowsBothProperty);
        set => SetValue(ShowsBothProperty, value);
    }

    // Caller-localized tag for the Calletec Cloud card ("Recommended on
    // Linux"), also shown on the Both card while it has no reason line.
    // Empty hides the tag; the control never owns this wording.
    public string? CloudTag
    {
        get => GetValue(CloudTagProperty);
        set => SetValue(CloudTagProperty, value);
    }

    // Whether "This computer" can be chosen at all right now. A disabled
    // card keeps its title and meaning legible through the disabled ink
    // brush, and pairs with ThisComputerReason to say why.
    public bool ThisComputerEnabled
    {
        // False disables both the list item and its radio, so the card is neither selectable nor
        // reachable by the arrow keys.
        get => GetValue(ThisComputerEnabledProperty);
        set => SetValue(ThisComputerEnabledProperty, value);
    }

    // The card's explanation line when "This computer" is blocked; it
    // replaces the card's usual meaning line.
    public string? ThisComputerReason
    {
        get => GetValue(ThisComputerReasonProperty);
        set => SetValue(ThisComputerReasonProperty, value);
    }

    // Same idea for the "Both" card: its explanation line when blocked,
    // shown instead of the usual meaning line and the tag.
    public string? BothReason
    {
        // A non-empty value shows this text, hides the Both card's usual meaning line and also
        // hides the cloud tag there. Null or empty brings both back.
        get => GetValue(BothReasonProperty);
        set => SetValue(BothReasonProperty, value);
    }
}
