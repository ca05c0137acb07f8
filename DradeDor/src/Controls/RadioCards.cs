/*
 * Behaviour for a list shown as radio cards. KeepsTheAnswer (true unless set otherwise) holds the
 * answer once one is given: a press that would leave the list with nothing selected puts the last
 * answer back. A list that may be left empty sets it to false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace DradeDor.Controls;

public static class RadioCards
{
	public static readonly AttachedProperty<bool> KeepsTheAnswerProperty =
		AvaloniaProperty.RegisterAttached<SelectingItemsControl, bool>("KeepsTheAnswer", typeof(RadioCards), true);

	static RadioCards()
	{
		KeepsTheAnswerProperty.Changed.AddClassHandler<SelectingItemsControl>((list, _) => Follow(list));
	}

	public static bool GetKeepsTheAnswer(SelectingItemsControl list) => list.GetValue(KeepsTheAnswerProperty);

	public static void SetKeepsTheAnswer(SelectingItemsControl list, bool value) => list.SetValue(KeepsTheAnswerProperty, value);

	private static void Follow(SelectingItemsControl list)
	{
		list.SelectionChanged -= OnSelectionChanged;
		if (GetKeepsTheAnswer(list))
		{
			list.SelectionChanged += OnSelectionChanged;
		}
	}

	private static void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (sender is SelectingItemsControl list && list.SelectedItem is null && e.RemovedItems.Count > 0
			&& e.RemovedItems[0] is { } last && list.ItemsSource is System.Collections.IEnumerable items
			&& items.Cast<object>().Contains(last))
		{
			list.SelectedItem = last;
		}
	}
}
