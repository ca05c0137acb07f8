namespace DradeDor.Sections.Settings;

/// <summary>How the Settings page brings the Machine screen forward.</summary>
public interface IMachineSurface
{
    void Show();
}
