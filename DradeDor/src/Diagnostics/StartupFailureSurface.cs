/*
 * Builds and shows the message for a GUI failure. StartupFailureCopy composes the text from the
 * failure kind and from whether a crash report was written. StartupFailureSurface shows that text
 * in a Windows dialog, or writes it to standard error on other platforms.
 */
using System;
using System.Runtime.InteropServices;

namespace DradeDor.Diagnostics;

/// <summary>Words for an unexpected GUI failure, kept separate from the already-running message.</summary>
internal static class StartupFailureCopy
{
    public const string Caption = "Calletec";

    public static string FormatMessage(
        string crashLogDirectory,
        bool reportWritten,
        GuiFailureKind kind = GuiFailureKind.Startup)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(crashLogDirectory);

        // A kind other than Startup or Runtime throws, so a new kind needs its own opening line
        // here.
        string opening = kind switch
        {
            GuiFailureKind.Startup => "Calletec could not start.",
            GuiFailureKind.Runtime => "Calletec stopped unexpectedly.",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

        if (reportWritten)
        {
            // The message is four paragraphs separated by blank lines: the opening, a lead-in, the
            // folder path on a line of its own, then the advice.
            return string.Join(
                Environment.NewLine + Environment.NewLine,
                opening,
                "A redacted crash report was written to:",
                crashLogDirectory,
                "Send the newest file from that folder if you need help with this failure.");
        }

        return string.Join(
            Environment.NewLine + Environment.NewLine,
            opening,
            "Calletec could not write a redacted crash report. The profile folder is:",
            crashLogDirectory,
            "Check that this location is available, then try again.");
    }
}

internal static class StartupFailureSurface
{
    public static void ShowBlocking(
        string crashLogDirectory,
        bool reportWritten,
        GuiFailureKind kind = GuiFailureKind.Startup)
    {
        // The directory is checked here as well, so a blank one throws before any message is built
        // or shown.
        ArgumentException.ThrowIfNullOrWhiteSpace(crashLogDirectory);

        string message = StartupFailureCopy.FormatMessage(crashLogDirectory, reportWritten, kind);

        // On Windows the dialog replaces console output, and the return keeps the message from
        // also going to standard error.
        if (OperatingSystem.IsWindows())
        {
            WindowsStartupFailureDialog.Show(message, StartupFailureCopy.Caption);
            return;
        }

        Console.Error.WriteLine(message);
    }
}
