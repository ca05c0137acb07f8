/*
 * Listens to what this computer plays. WASAPI loopback is Windows only and its interop is not in
 * this build, so this hears the WAV file named by DRADEDOR_LOOPBACK_WAV (see stubs/audio/) in
 * real time, as if the computer played it.
 */
using System.IO;

namespace DradeDor.Sections.Library.Voice;

/// <summary>Stand-in loopback: hears the WAV file the setting names, in real time.</summary>
public sealed class LoopbackListen : IListen
{
    private readonly Func<string?> _source;
    private readonly TimeProvider _clock;

    public LoopbackListen() : this(() => Environment.GetEnvironmentVariable(VoiceAudioDevices.LoopbackWavVariable)) { }

    public LoopbackListen(Func<string?> source, TimeProvider? clock = null)
    {
        _source = source;
        _clock = clock ?? TimeProvider.System;
    }

    public ISoundCapture Start(string wavPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(wavPath);
        if (_source() is not { } path || !File.Exists(path))
            throw new SoundUnavailableException(
                "Calletec found no sound output to listen to. Plug in or turn on speakers or headphones, then try again.");
        return WavFileCapture.Start(path, wavPath, _clock);
    }
}
