using Avalonia.Media.Imaging;

namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>The newest frame so far — its picture and the recording time it was
/// taken.</summary>
public sealed record NewestFrame(Bitmap Picture, string Time);
