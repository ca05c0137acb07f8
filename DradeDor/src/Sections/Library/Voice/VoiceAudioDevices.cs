/*
 * Chooses the microphone and the player the voice screen uses. The WASAPI devices are Windows
 * only and their interop is not in this build, so every system gets the stand-ins below: a
 * microphone that plays a WAV file in real time as if it were heard (DRADEDOR_MICROPHONE_WAV,
 * see stubs/audio/), and a player that times the clip it is given and copies it to the folder
 * named by DRADEDOR_PLAYBACK_DIR, so what "played" can be heard afterwards.
 */
using System.Buffers.Binary;
using System.IO;
using System.Threading;

namespace DradeDor.Sections.Library.Voice;

/// <summary>The sound devices the voice screen is given.</summary>
public static class VoiceAudioDevices
{
    /// <summary>The variable naming the WAV file the stand-in microphone plays.</summary>
    public const string MicrophoneWavVariable = "DRADEDOR_MICROPHONE_WAV";

    /// <summary>The variable naming the WAV file the stand-in loopback hears.</summary>
    public const string LoopbackWavVariable = "DRADEDOR_LOOPBACK_WAV";

    /// <summary>The variable naming the folder the stand-in player copies what it plays to.</summary>
    public const string PlaybackDirVariable = "DRADEDOR_PLAYBACK_DIR";

    /// <summary>The microphone.</summary>
    public static IMicrophone Microphone() => new WavFileMicrophone(() => Environment.GetEnvironmentVariable(MicrophoneWavVariable));

    /// <summary>The player.</summary>
    public static ISoundPlayer Player() => new CopyingSoundPlayer(() => Environment.GetEnvironmentVariable(PlaybackDirVariable));
}

/// <summary>Stand-in microphone: hears the WAV file the setting names, in real time.</summary>
public sealed class WavFileMicrophone(Func<string?> source, TimeProvider? clock = null) : IMicrophone
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public string? DeviceName => source() is { } path && File.Exists(path) ? "Stand-in microphone (" + Path.GetFileName(path) + ")" : null;

    public event EventHandler? DevicesChanged
    {
        add { }
        remove { }
    }

    public ISoundCapture Open(string? wavPath)
    {
        if (wavPath is not null) ArgumentException.ThrowIfNullOrWhiteSpace(wavPath);
        if (source() is not { } path || !File.Exists(path)) throw new SoundUnavailableException("Calletec finds no microphone.");
        return WavFileCapture.Start(path, wavPath, _clock);
    }
}

/// <summary>A capture that hears a WAV file from its start as the clock runs, and writes what
/// was heard as a mono 16-bit take.</summary>
internal sealed class WavFileCapture : ISoundCapture
{
    private readonly short[] _samples;
    private readonly int _rate;
    private readonly string? _target;
    private readonly TimeProvider _clock;
    private readonly long _started;
    private TimeSpan? _stoppedAt;
    private SoundTake? _take;

    private WavFileCapture(short[] samples, int rate, string? target, TimeProvider clock)
    {
        _samples = samples;
        _rate = rate;
        _target = target is null ? null : Path.GetFullPath(target);
        _clock = clock;
        _started = clock.GetTimestamp();
    }

    internal static WavFileCapture Start(string source, string? target, TimeProvider clock)
    {
        var (samples, rate) = ReadMono(source);
        if (rate <= 0) throw new SoundUnavailableException("Calletec finds no microphone.");
        return new WavFileCapture(samples, rate, target, clock);
    }

    private long Frames => Math.Min(_samples.Length, (long)((_stoppedAt ?? _clock.GetElapsedTime(_started)).TotalSeconds * _rate));

    public TimeSpan Elapsed => _target is null ? TimeSpan.Zero : TimeSpan.FromSeconds(Frames / (double)_rate);

    public double Level
    {
        get
        {
            var end = (int)Frames;
            var start = Math.Max(0, end - _rate / 20);
            var loudest = 0;
            for (var i = start; i < end; i++) loudest = Math.Max(loudest, Math.Abs((int)_samples[i]));
            return Math.Min(1, loudest / (double)short.MaxValue);
        }
    }

    public double Peak
    {
        get
        {
            var end = (int)Frames;
            var loudest = 0;
            for (var i = 0; i < end; i++) loudest = Math.Max(loudest, Math.Abs((int)_samples[i]));
            return Math.Min(1, loudest / (double)short.MaxValue);
        }
    }

    public SoundTake? Finish()
    {
        _stoppedAt ??= _clock.GetElapsedTime(_started);
        if (_target is null) return null;
        if (_take is not null) return _take;
        var frames = Frames;
        try
        {
            using var writer = new BinaryWriter(new FileStream(_target, FileMode.Create, FileAccess.Write, FileShare.Read));
            PcmWave.WriteMonoHeader(writer, _rate, frames);
            for (var i = 0; i < frames; i++) writer.Write(_samples[i]);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new SoundUnavailableException("Calletec could not write the recording on this computer.", exception);
        }
        return _take = new SoundTake(_target, frames / (double)_rate, Peak);
    }

    public void Dispose() => _stoppedAt ??= _clock.GetElapsedTime(_started);

    /// <summary>The first channel of a 16-bit PCM WAV file, and its rate; no samples and rate 0
    /// when it is not one.</summary>
    internal static (short[] Samples, int Rate) ReadMono(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || BinaryPrimitives.ReadUInt32BigEndian(bytes) != 0x52494646) return ([], 0);
            int channels = 1, rate = 0, bits = 16, at = 12;
            while (at + 8 <= bytes.Length)
            {
                var type = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
                var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at + 4));
                at += 8;
                if (type == "fmt ")
                {
                    channels = Math.Max(1, (int)BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(at + 2)));
                    rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at + 4));
                    bits = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(at + 14));
                }
                else if (type == "data")
                {
                    if (bits != 16) return ([], 0);
                    var frames = Math.Min(size, bytes.Length - at) / (2 * channels);
                    var samples = new short[frames];
                    for (var i = 0; i < frames; i++)
                        samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(at + i * 2 * channels));
                    return (samples, rate);
                }
                at += size + (size & 1);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return ([], 0);
    }
}

/// <summary>Stand-in player: a clip "plays" for its length; when a playback folder is set, the
/// clip is copied there so it can be heard.</summary>
public sealed class CopyingSoundPlayer(Func<string?> playbackDir, TimeProvider? clock = null) : ISoundPlayer
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly Lock _gate = new();
    private ITimer? _end;
    private long _started;
    private TimeSpan _from;
    private TimeSpan _length;

    public bool CanPlay => true;

    public bool IsPlaying
    {
        get { lock (_gate) return _end is not null; }
    }

    public TimeSpan Position
    {
        get
        {
            lock (_gate)
                return _end is null ? TimeSpan.Zero : _from + TimeSpan.FromTicks(Math.Min(_length.Ticks, _clock.GetElapsedTime(_started).Ticks));
        }
    }

    public event EventHandler? Ended;

    public void Play(string path, TimeSpan start = default, TimeSpan? length = null)
    {
        var seconds = WavShape.Seconds(path);
        if (seconds <= 0) throw new SoundUnavailableException("Calletec could not read this file as sound.");
        if (playbackDir() is { Length: > 0 } folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.Copy(path, Path.Combine(folder, Path.GetFileName(path)), overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new SoundUnavailableException("Calletec could not play this.", exception);
            }
        }
        Halt();
        var rest = TimeSpan.FromSeconds(seconds) - start;
        var playFor = length is { } l && l < rest ? l : rest;
        if (playFor < TimeSpan.Zero) playFor = TimeSpan.Zero;
        lock (_gate)
        {
            _from = start;
            _length = playFor;
            _started = _clock.GetTimestamp();
            _end = _clock.CreateTimer(_ => Halt(), null, playFor, Timeout.InfiniteTimeSpan);
        }
    }

    public void Halt()
    {
        ITimer? end;
        lock (_gate)
        {
            end = _end;
            _end = null;
        }
        if (end is null) return;
        end.Dispose();
        Ended?.Invoke(this, EventArgs.Empty);
    }
}
