namespace DradeDor.Controls;

/// <summary>
/// One photograph's sharpening attempt as the viewer shows it.
/// </summary>
/// <param name="State">Where this attempt stands.</param>
/// <param name="BeforePath">The original photograph's file.</param>
/// <param name="BeforeReading">The original photograph's reading.</param>
/// <param name="AfterPath">The sharpened photograph's file, once it
/// exists — null while it has not been produced yet.</param>
/// <param name="AfterReading">The sharpened photograph's reading, once
/// known — null while it is not.</param>
/// <param name="TrainsSharpened">True when training uses the sharpened
/// photograph in place of the original.</param>
/// <param name="Problem">The reason the attempt failed, when it did.</param>
public sealed record PhotographSharpen(
    PhotographSharpenState State,
    string BeforePath,
    double BeforeReading,
    string? AfterPath = null,
    double? AfterReading = null,
    bool TrainsSharpened = false,
    string? Problem = null);
