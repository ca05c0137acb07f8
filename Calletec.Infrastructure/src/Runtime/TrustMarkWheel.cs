/*
 * The trust-mark package is installed from a wheel the application ships beside itself. A
 * requirements file that names the wheel's download address gets the address swapped for a copy
 * staged beside the file, so uv installs it without going to the network; ProcessUvRunner puts the
 * original text back and removes the staged copy afterwards. Without a shipped wheel the text is
 * left as it is and uv fetches the address.
 */
namespace Calletec.Infrastructure.Runtime;

internal static class TrustMarkWheel
{
    internal const string Address =
        "https://downloads.example/runtime/trustmark/4a1a3ce97b3f81bb00b73bed4512038171508f87/trustmark-0.9.2-py3-none-any.whl";

    internal const string FileName = "trustmark-0.9.2-py3-none-any.whl";

    /// <summary>Where the shipped wheel sits: a "wheels" folder beside the application.</summary>
    internal static string ShippedPath => Path.Combine(AppContext.BaseDirectory, "wheels", FileName);

    public static string RewriteRequirements(string content, string inputFilePath)
    {
        if (!content.Contains(Address, StringComparison.Ordinal) || !File.Exists(ShippedPath))
        {
            return content;
        }

        var folder = Path.GetDirectoryName(Path.GetFullPath(inputFilePath))!;
        var staged = Path.Combine(folder, FileName);
        File.Copy(ShippedPath, staged, overwrite: true);
        return content.Replace(Address, new Uri(staged).AbsoluteUri, StringComparison.Ordinal);
    }
}
