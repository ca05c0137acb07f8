/*
 * A screen walked in steps, so the shell's title bar can show the step it is on.
 */
namespace DradeDor.Navigation;

/// <summary>A screen whose content is walked as steps.</summary>
public interface IScreenWithSteps
{
    /// <summary>The step on screen.</summary>
    object? CurrentStep { get; }
}
