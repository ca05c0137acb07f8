/*
 * A read-only list handed to a binding: a copy of the items taken once, so a list the view is
 * reading never changes under it; a new list is handed over for every change.
 */
using System.Collections.ObjectModel;

namespace DradeDor.Sections.Scenes;

/// <summary>A fixed copy of <paramref name="items"/> for a binding to read.</summary>
public sealed class BindingSafeList<T>(IEnumerable<T> items) : ReadOnlyCollection<T>(items.ToList());
