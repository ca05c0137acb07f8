/*
 * Starts the read-sentence take: the meter's level-only capture gives way to a capture that writes
 * the likeness's recording/take.wav, and the timer follows it until Stop or the scale's end.
 */
using System.IO;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Sections.Library.Voice;

public sealed partial class VoiceViewModel
{
    /// <summary>Starts reading the sentence into a take.</summary>
    [RelayCommand]
    private void Record()
    {
        if (!IsReadASentence || TakeState != TakeState.Ready || _recording is not null) return;
        var folder = Path.Combine(VoiceDirectory, "recording");
        try
        {
            Directory.CreateDirectory(folder);
            _recording = _microphone.Open(Path.Combine(folder, "take.wav"));
        }
        catch (Exception ex) when (ex is SoundUnavailableException or IOException or UnauthorizedAccessException)
        {
            ShowError("Calletec could not record.", ex.Message);
            return;
        }
        _meter?.Dispose();
        _meter = null;
        _take = null;
        TakeBars.Clear();
        TakeSeconds = 0;
        ClearError();
        TakeState = TakeState.Recording;
        StartTicking();
        NotifyFoot();
    }
}
