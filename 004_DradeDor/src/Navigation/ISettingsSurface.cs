/*
 * Opens Settings from a screen that has no way to it of its own; the shell implements it.
 */
namespace DradeDor.Navigation;

/// <summary>Brings the Settings screen forward.</summary>
public interface ISettingsSurface
{
    /// <summary>Shows Settings.</summary>
    void Show();
}
