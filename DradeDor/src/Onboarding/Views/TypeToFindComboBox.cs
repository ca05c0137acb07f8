/*
 * Extends the stock combo box with type-to-find and, when HoldsPicks is set, a held selection that
 * may differ from CommittedItem until confirmed. Typed characters reach Find through OnTextInput
 * and a tunneling key handler, building a search term that expires SearchPause after the last key,
 * timed by the injectable Clock. Enter, or an item chosen through UpdateSelectionFromEvent, goes
 * through Commit. Escape, a closing drop-down or lost focus goes through PutBack, which reselects
 * the committed item via ShowCommitted. A pick must therefore be committed before the drop-down
 * closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace DradeDor.Onboarding.Views;

/// <summary>
/// A combo box that finds as you type, and gives the choice back when you leave.
///
/// Typing the first letters of an item selects it. While <see cref="HoldsPicks"/>
/// is set, the box keeps <see cref="CommittedItem"/> until a pick is confirmed with
/// Enter or by choosing an item with the pointer or keyboard. Escape, closing the
/// drop-down or moving focus away puts the committed value back.
/// </summary>
public sealed class TypeToFindComboBox : ComboBox
{
    /// <summary>The value to keep showing while the box is not being typed into.</summary>
    public static readonly StyledProperty<object?> CommittedItemProperty =
        AvaloniaProperty.Register<TypeToFindComboBox, object?>(nameof(CommittedItem), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Whether picks are held until confirmed rather than written straight to
    /// <see cref="CommittedItem"/>.
    /// </summary>
    public static readonly StyledProperty<bool> HoldsPicksProperty =
        AvaloniaProperty.Register<TypeToFindComboBox, bool>(nameof(HoldsPicks));

    public object? CommittedItem
    {
        get => GetValue(CommittedItemProperty);
        set => SetValue(CommittedItemProperty, value);
    }

    public bool HoldsPicks
    {
        get => GetValue(HoldsPicksProperty);
        set => SetValue(HoldsPicksProperty, value);
    }

    /// <summary>How long a typed search runs on before it starts over.</summary>
    internal static readonly TimeSpan SearchPause = TimeSpan.FromSeconds(1); // a run of keys finds one item, not one per letter

    /// <summary>The clock the pause between typed keys is measured against.</summary>
    internal Func<long> Clock { get; set; } = static () => Environment.TickCount64;

    /// <summary>What has been typed so far, or nothing once it has run out.</summary>
    internal string SearchTerm => TermIsLive ? _term : string.Empty;

    /// <summary>
    /// Styles and templates are looked up as for a plain ComboBox.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ComboBox);

    /// <summary>
    /// Typed at 5000 ms, the term is still live at 5999 and expired at 6000.
    /// </summary>
    bool TermIsLive => _term.Length > 0 && Clock() - _lastTypedAt < (long)SearchPause.TotalMilliseconds;

    /// <summary>
    /// Equals copes with nulls, so a null selection against a null committed item is no pick.
    /// </summary>
    bool HasPick => HoldsPicks && !Equals(SelectedItem, CommittedItem);

    bool _following; // guards ShowCommitted against the change notification it fires
    bool _puttingBack;
    string _term = string.Empty;
    long _lastTypedAt;

    public TypeToFindComboBox() => AddHandler(InputElement.KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CommittedItemProperty || change.Property == HoldsPicksProperty
            || change.Property == ItemsSourceProperty)
        {
            if (HoldsPicks)
            {
                ShowCommitted();
            }
        }
        else if (change.Property == IsDropDownOpenProperty && HoldsPicks && !change.GetNewValue<bool>() && !_puttingBack)
        {
            // Closed some way other than putting the chosen value back.
            PutBack();
        }
    }

    public override bool UpdateSelectionFromEvent(Control container, RoutedEventArgs? eventArgs)
    {
        // A pick made with the pointer or the keyboard is confirmed straight away.
        var held = HoldsPicks && (eventArgs is PointerEventArgs or KeyEventArgs);
        // Taken before the base call; a container that is not one of this box's gives -1, which
        // skips the commit.
        var index = IndexFromContainer(container);
        var moved = base.UpdateSelectionFromEvent(container, eventArgs);

        if (moved && held && index >= 0)
        {
            // Selecting the container's item lets Commit's HasPick check compare it with the
            // committed value; if they match, Commit only clears the term.
            SetCurrentValue(SelectingItemsControl.SelectedItemProperty, Items[index]);
            Commit();
        }

        return moved;
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);

        // Checked once focus has settled, so moving into the drop-down does not
        // count as leaving the box.
        Dispatcher.UIThread.Post(() =>
        {
            // With no pick held nothing is needed, since the selection already shows the committed
            // value.
            if (HasPick && !IsKeyboardFocusWithin && !IsDropDownOpen)
                PutBack();
        });
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        if (!e.Handled && IsTextSearchEnabled && !string.IsNullOrEmpty(e.Text))
        {
            // A space already searched by the key handler arrives again here as text; the flag
            // makes it count once.
            if (_spaceTakenFromKey && string.Equals(e.Text, " ", StringComparison.Ordinal))
            {
                _spaceTakenFromKey = false;
            }
            else if (TermIsLive || !string.IsNullOrWhiteSpace(e.Text))
            {
                // Whitespace with no live term is ignored, so a stray space never starts a search,
                // though it is still marked handled.
                Find(e.Text);
            }

            e.Handled = true;
        }

        base.OnTextInput(e);
    }

    // Tunneling, so this runs before a selection or a handler on the way down
    // acts on the key rather than after it.
    void OnKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        // Escape with a pick held or the drop-down showing puts the committed value back.
        if (HoldsPicks && e.Key == Key.Escape && (HasPick || IsDropDownOpen))
        {
            PutBack();
            e.Handled = true;
            return;
        }

        if (HoldsPicks && e.Key == Key.Enter)
        {
            // Enter on an item in the open list is left to the list.
            if (IsDropDownOpen && e.Source is ComboBoxItem)
            {
                // Left unhandled for the item; clearing the term makes later typing start a new
                // search.
                _term = string.Empty;
                return;
            }

            if (HasPick)
            {
                // Commit runs before the close, because closing puts back CommittedItem and would
                // drop the pick.
                Commit();

                if (IsDropDownOpen)
                {
                    SetCurrentValue(IsDropDownOpenProperty, false);
                }

                e.Handled = true;
                return;
            }
        }

        if (e.Key != Key.Space)
        {
            // Any other key clears the flag, so a later space typed as text is not skipped.
            _spaceTakenFromKey = false;
            return;
        }

        // Space while a search is live is part of the search; the text input that
        // follows the key is then skipped.
        if (IsTextSearchEnabled && e.KeyModifiers == KeyModifiers.None && TermIsLive)
        {
            // Modified spaces, and spaces with no live search, fall through unhandled.
            Find(" ");
            _spaceTakenFromKey = true;
            e.Handled = true;
        }
    }

    bool _spaceTakenFromKey;

    // Confirms the pick: the selected item becomes the committed one.
    void Commit()
    {
        _term = string.Empty;

        // A null selection is never committed; writing CommittedItem re-runs ShowCommitted through
        // OnPropertyChanged.
        if (HasPick && SelectedItem is not null)
            SetCurrentValue(CommittedItemProperty, SelectedItem);
    }

    // Drops the pick and shows the committed value again.
    void PutBack()
    {
        _term = string.Empty;
        _puttingBack = true;

        try
        {
            // Close first; _puttingBack keeps the close from calling back in here.
            SetCurrentValue(IsDropDownOpenProperty, false);
            ShowCommitted();
        }
        finally
        {
            _puttingBack = false;
        }
    }

    void ShowCommitted()
    {
        if (_following)
            return;

        _following = true;
        try
        {
            // SetCurrentValue keeps any binding on SelectedItem instead of replacing it with a
            // local value.
            SetCurrentValue(SelectingItemsControl.SelectedItemProperty, CommittedItem);
        }
        finally
        {
            _following = false;
        }
    }

    void Find(string text)
    {
        if (!TermIsLive)
            _term = string.Empty;

        _term += text;
        _lastTypedAt = Clock();

        // First match wins: with Apple, Banana and Blueberry, typing b selects Banana and bl
        // within the pause selects Blueberry; no match leaves the selection but keeps the longer
        // term.
        for (var i = 0; i < ItemCount; i++)
        {
            var label = Items[i]?.ToString();
            if (label is not null && label.StartsWith(_term, StringComparison.OrdinalIgnoreCase))
            {
                // With HoldsPicks this only holds a pick, which reaches CommittedItem on Enter and
                // is put back otherwise.
                SelectedIndex = i;
                return;
            }
        }
    }
}
