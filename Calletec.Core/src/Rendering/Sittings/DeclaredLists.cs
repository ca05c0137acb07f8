using System.Diagnostics.CodeAnalysis;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The two questions every id-keyed list on a sitting plan asks: is this id
/// here, and which one of these is it.
/// </summary>
/// <remarks>
/// Ordinal and case-sensitive, once.
/// </remarks>
internal static class DeclaredLists
{
    public static bool TryFind<T>(
        IReadOnlyList<T> items,
        Func<T, string> idOf,
        string id,
        [MaybeNullWhen(false)] out T found)
        where T : class
    {
        foreach (var item in items)
        {
            if (string.Equals(idOf(item), id, StringComparison.Ordinal))
            {
                found = item;

                return true;
            }
        }

        found = default;

        return false;
    }

    public static int IndexOf<T>(IReadOnlyList<T> items, Func<T, string> idOf, string id)
    {
        for (var index = 0; index < items.Count; index++)
        {
            if (string.Equals(idOf(items[index]), id, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }
}
