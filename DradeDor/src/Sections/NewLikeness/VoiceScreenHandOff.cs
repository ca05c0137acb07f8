/*
 * Opens the voice screen through the given callback and reads the recording there only when the
 * screen comes back with a ready gate.
 */
using System;
using System.Threading.Tasks;
using DradeDor.Sections.Library.Voice;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// Opens the Voice screen for a likeness and, when its gate is ready,
/// has it read the given recording.
/// </summary>
public sealed class VoiceScreenHandOff : IVoiceFromVideo
{
    private readonly Func<string, string, VoiceViewModel?> _openVoiceScreen;

    public VoiceScreenHandOff(Func<string, string, VoiceViewModel?> openVoiceScreen)
    {
        _openVoiceScreen = openVoiceScreen;
    }

    public Task LearnAsync(string likenessId, string likenessName, string recording)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessId);
        ArgumentException.ThrowIfNullOrWhiteSpace(recording);

        var voice = _openVoiceScreen(likenessId, likenessName ?? string.Empty);
        // A screen that did not open, or whose gate is not ready, gives a completed task with
        // nothing read, which the caller cannot tell from success.
        if (voice?.Gate is not { Gate: VoiceGate.Open })
        {
            return Task.CompletedTask;
        }

        return voice.ReadRecordingAsync(recording);
    }
}
