/*
 * The build's stand-in entry point while Program.cs waits for App.axaml.cs and AppWorkerEntry to
 * compile (both out of the build, see the csproj). It starts nothing. Delete this file in the
 * same change that takes Program.cs back into the build.
 */
namespace DradeDor.Composition;

internal static class PendingStart
{
    [STAThread]
    public static int Main(string[] args) => 0;
}
