/*
 * The graphics driver the training wheels need. The training component's PyTorch index names its
 * CUDA line (…/whl/cu128 is CUDA 12.8), and each CUDA major runs from a known driver major on:
 * 11 from 450, 12 from 525, 13 from 580. A driver version that cannot be read refuses nothing
 * here; the card rows speak for a card that cannot be read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Calletec.Infrastructure.Hardware;

public static partial class CudaDriverRequirement
{
    /// <summary>The CUDA major of a PyTorch wheel index such as <c>https://download.pytorch.org/whl/cu128</c>; 0 when it names none.</summary>
    public static int CudaMajorFromIndex(string? indexUrl)
    {
        var match = CudaTag().Match(indexUrl ?? string.Empty);
        if (!match.Success)
            return 0;
        var digits = match.Groups[1].Value;
        // The last digit is the minor: cu118 is 11.8, cu128 is 12.8, cu130 is 13.0.
        return int.Parse(digits[..^1], CultureInfo.InvariantCulture);
    }

    /// <summary>The least driver major that runs a CUDA major; 0 for a major with no requirement known.</summary>
    public static int MinimumDriverMajor(int cudaMajor) => cudaMajor switch
    {
        11 => 450,
        12 => 525,
        13 => 580,
        _ => 0,
    };

    public static bool RefusesTraining(string? driverVersion, string? trainingIndexUrl)
    {
        var required = MinimumDriverMajor(CudaMajorFromIndex(trainingIndexUrl));
        return required > 0 && DriverMajor(driverVersion) is { } major && major < required;
    }

    public static string Diagnosis(string? driverVersion, string? trainingIndexUrl)
    {
        var cuda = CudaMajorFromIndex(trainingIndexUrl);
        return string.Create(CultureInfo.InvariantCulture,
            $"Your graphics driver is version {driverVersion?.Trim()}. Training uses CUDA {cuda}, which needs driver {MinimumDriverMajor(cuda)} or newer.");
    }

    private static int? DriverMajor(string? driverVersion)
    {
        var text = driverVersion?.Trim() ?? string.Empty;
        var dot = text.IndexOf('.');
        return int.TryParse(dot < 0 ? text : text[..dot], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            ? major
            : null;
    }

    [GeneratedRegex(@"/cu(\d{3,4})/?$")]
    private static partial Regex CudaTag();
}
