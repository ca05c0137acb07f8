/*
 * Starts Calletec again, for a setting that only takes effect on a fresh start.
 */
namespace DradeDor.Sections.Settings;

/// <summary>Closes Calletec and opens it again.</summary>
public interface IAppRelaunch
{
    /// <summary>Whether this copy knows the program to start again.</summary>
    bool CanRelaunch { get; }

    /// <summary>Closes the app; a new copy starts once this one has gone.</summary>
    void Relaunch();
}
