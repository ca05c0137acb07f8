/*
 * Opens the photographs (new likeness) screen from a screen that has no way to it of its own; the
 * shell implements it.
 */
namespace DradeDor.Navigation;

/// <summary>Brings the photographs screen forward.</summary>
public interface IPhotographsSurface
{
    /// <summary>Shows the photographs screen.</summary>
    void Show();
}
