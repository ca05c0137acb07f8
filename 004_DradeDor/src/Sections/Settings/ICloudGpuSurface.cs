namespace DradeDor.Sections.Settings;

/// <summary>How a screen brings the Cloud GPU screen forward.</summary>
public interface ICloudGpuSurface
{
    void Show();
}
