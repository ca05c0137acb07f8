/*
 * The app's relaunch: the running executable is started again with the same arguments as this
 * process ends, and the app is asked to exit through its ordinary way out. The new copy waits for
 * this one to let go of the one-window guard (Program.WindowHandOver).
 */
using System.Diagnostics;

namespace DradeDor.Sections.Settings;

/// <summary>The <see cref="IAppRelaunch"/> of this process.</summary>
public sealed class AppRelaunch(Action exit) : IAppRelaunch
{
    private readonly Action _exit = exit ?? throw new ArgumentNullException(nameof(exit));
    private int _asked;

    public bool CanRelaunch => Environment.ProcessPath is { Length: > 0 };

    public void Relaunch()
    {
        if (Environment.ProcessPath is not { Length: > 0 } program || Interlocked.Exchange(ref _asked, 1) == 1)
        {
            return;
        }
        var start = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
        {
            start.ArgumentList.Add(argument);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Process.Start(start)?.Dispose();
        _exit();
    }
}
