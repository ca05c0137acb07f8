namespace DradeDor.Platform;

/// <summary>
/// Decides where wizard step transitions skip their animation.
/// </summary>
internal static class LinuxInteractiveMotion
{
    /// <summary>
    /// True on Linux, where wizard step transitions settle at rest instead of
    /// animating; other systems keep the motion.
    /// </summary>
    public static bool SettleWizardStepTransitionsAtRest => OperatingSystem.IsLinux();
}
