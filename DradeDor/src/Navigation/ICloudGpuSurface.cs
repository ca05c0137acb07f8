/*
 * Opens the Cloud GPU screen from a screen that has no way to it of its own; the shell implements it.
 */
namespace DradeDor.Navigation;

/// <summary>Brings the Cloud GPU screen forward.</summary>
public interface ICloudGpuSurface
{
    /// <summary>Shows Cloud GPU.</summary>
    void Show();
}
