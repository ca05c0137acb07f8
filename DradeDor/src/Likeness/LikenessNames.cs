using System.Globalization;

namespace DradeDor.Likeness;

/// <summary>
/// How a likeness's name is refused. Existing names live with
/// <see cref="ILikenessRegistry.NameTakenBy"/>.
/// </summary>
public static class LikenessNames
{
    /// <summary>The line shown when a name is already taken by <paramref name="other"/>.</summary>
    public static string TakenLine(string other) =>
        string.Create(CultureInfo.InvariantCulture, $"Another likeness is called {other}. Choose a different name.");
}
