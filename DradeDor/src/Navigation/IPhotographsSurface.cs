/*
 * Opens the Photographs screen from a screen that has no way to it of its own; the shell implements it.
 */
namespace DradeDor.Navigation;

/// <summary>Brings the Photographs screen forward.</summary>
public interface IPhotographsSurface
{
    /// <summary>Shows Photographs.</summary>
    void Show();
}
