/*
 * Captures the default microphone on a background thread, keeping a live level, a peak for the
 * whole take and, when given a path, a mono WAV file. Start runs the capture delegate and waits
 * for MarkStarted, a failure or the timeout, and the same MarkStarted and Abandon handshake as the
 * loopback recorder decides a late start. CaptureFromDevice opens the device, and Record folds
 * each packet to mono and passes it to Write, which feeds the LevelWindow, the peak, the frame
 * count and the file. Begin must come before Write. Finish joins the thread, whose Run has already
 * rewritten the header, and returns the take.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace DradeDor.Sections.Library.Voice;

/// <summary>
/// Records from the computer's default microphone, into a WAV file or only as a level.
/// </summary>
/// <remarks>
/// The audio goes through a WASAPI packet loop on its own thread and is folded into one
/// channel. Given a path, the take is written as a mono WAV file; without one, only the
/// level and the peak are kept.
/// </remarks>
internal sealed class MicrophoneCapture : ISoundCapture
{
    private const int PollMilliseconds = 10;
    /// <summary>
    /// Compared with an exception's HResult to pick the microphone-permission sentence.
    /// </summary>
    private const int AccessDeniedResult = unchecked((int)0x80070005);

    private readonly string? _path;
    private readonly Action<MicrophoneCapture> _capture;
    private readonly Thread _thread;
    private Exception? _failure;
    /// <summary>
    /// Null without a path, and cleared again by FinishFile.
    /// </summary>
    private BinaryWriter? _writer;
    /// <summary>
    /// Null until Begin; Write refuses to run before then.
    /// </summary>
    private LevelWindow _window = null!;
    private int _sampleRate;
    private long _framesWritten;
    /// <summary>
    /// The loudness from the LevelWindow; Run sets it back to 0 when the thread ends.
    /// </summary>
    private int _level;
    private int _peak;
    private bool _stopped;
    /// <summary>
    /// Cached, so a repeated Finish returns the same take.
    /// </summary>
    private SoundTake? _take;
    private volatile bool _listening;
    private volatile bool _fileCreated;
    private bool _abandoned;
    private readonly ManualResetEventSlim _stop = new();
    private readonly ManualResetEventSlim _started = new();
    private readonly Lock _handshake = new();

    private MicrophoneCapture(string? path, Action<MicrophoneCapture> capture)
    {
        _path = path;
        _capture = capture;
        _thread = new(Run) { IsBackground = true, Name = "Calletec Microphone" };
    }

    /// <summary>What has been recorded so far; it stops growing once the take is stopped.</summary>
    public TimeSpan Elapsed => _path is not null && Volatile.Read(ref _sampleRate) is > 0 and var rate
        ? TimeSpan.FromSeconds(Interlocked.Read(ref _framesWritten) / (double)rate)
        : TimeSpan.Zero;

    /// <summary>The loudest part of the last twentieth of a second; <c>0</c> is silence, <c>1</c> is full.</summary>
    public double Level => Math.Min(1, Volatile.Read(ref _level) / (double)short.MaxValue);

    /// <summary>The loudest frame of the whole take, from <c>0</c> silence to <c>1</c> full.</summary>
    public double Peak => Math.Min(1, Volatile.Read(ref _peak) / (double)short.MaxValue);

    internal static MicrophoneCapture Start(string? wavPath, Action<MicrophoneCapture> capture, TimeSpan startTimeout)
    {
        var recorder = new MicrophoneCapture(wavPath is null ? null : Path.GetFullPath(wavPath), capture);
        recorder._thread.Start();

        // The same handshake as the loopback recorder: the start is given up on only if the
        // capture is not yet listening.
        if (!recorder._started.Wait(startTimeout) && recorder.Abandon())
        {
            recorder._stopped = true;
            recorder._stop.Set();
            throw new SoundUnavailableException(
                "Windows' sound did not answer, so Calletec could not open the microphone. Try again in a moment.");
        }

        if (recorder._failure is { } failure)
        {
            recorder.Dispose();
            // A failure already worded for the user passes through; any other is wrapped under the
            // no-microphone sentence.
            throw failure as SoundUnavailableException
                ?? new SoundUnavailableException(WasapiMicrophone.NoMicrophoneSentence, failure);
        }

        return recorder;
    }

    /// <summary>Stops listening, closes the WAV file, and returns what was made - or <c>null</c> when no file was asked for.</summary>
    public SoundTake? Finish()
    {
        // Joining leaves _failure final and the header rewritten before either is read.
        StopAndWait();

        // A level-only capture returns null, even after a failure.
        if (_path is null) return null;

        // A recording that had to stop says so, and leaves nothing behind.
        if (_failure is { } failure)
        {
            // A failed take is deleted here even if frames were written, which Run alone would
            // have kept.
            RemoveFile();
            throw new SoundUnavailableException(WasapiMicrophone.StoppedSentence, failure);
        }

        var rate = _sampleRate;
        // Example: 144000 frames at 48000 Hz make a 3-second take.
        return _take ??= new SoundTake(_path, rate > 0 ? Interlocked.Read(ref _framesWritten) / (double)rate : 0, Peak);
    }

    public void Dispose()
    {
        // The events are disposed only once the thread has ended, since a late-answering capture
        // still uses them.
        if (_thread.IsAlive && !_stopped) StopAndWait();
        if (!_thread.IsAlive)
        {
            _stop.Dispose();
            _started.Dispose();
        }
    }

    /// <returns><c>false</c> when the start had already been given up on.</returns>
    internal bool MarkStarted()
    {
        lock (_handshake)
        {
            if (_abandoned) return false;
            _listening = true;
        }

        _started.Set();
        return true;
    }

    internal bool StopRequested(int milliseconds) => _stop.Wait(milliseconds);

    /// <summary>Opens the take once the sample rate is known.</summary>
    internal void Begin(int sampleRate)
    {
        // A rate of zero or below throws before anything is opened.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        // The window is made before the path check, so a level-only capture still has a level.
        _window = new LevelWindow(sampleRate);
        Volatile.Write(ref _sampleRate, sampleRate);

        if (_path is null) return;

        try
        {
            // If the file cannot be made, _fileCreated stays false, so cleanup deletes nothing at
            // that path.
            _writer = new BinaryWriter(new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Surfaces through Start, so the take is not declared started.
            throw new SoundUnavailableException(WasapiMicrophone.NotWrittenSentence, exception);
        }

        _fileCreated = true;
        // A zero-frame header holds the place until FinishFile writes the real count.
        PcmWave.WriteMonoHeader(_writer, sampleRate, 0);
    }

    /// <summary>Folds a packet of mono samples into the level and the file.</summary>
    internal void Write(ReadOnlySpan<short> samples)
    {
        var window = _window
            ?? throw new InvalidOperationException("Begin comes before Write.");

        var peak = Volatile.Read(ref _peak);
        foreach (var sample in samples)
        {
            window.Add(sample);
            peak = Math.Max(peak, Math.Abs((int)sample));
        }

        // Writes the span's bytes in one call; skipped entirely without a file.
        _writer?.Write(MemoryMarshal.AsBytes(samples));
        Volatile.Write(ref _peak, peak);
        // The level is published once per packet from the last five slices.
        Volatile.Write(ref _level, window.Loudest);
        Interlocked.Add(ref _framesWritten, samples.Length);
    }

    /// <summary>Fills what the device never gave with silence.</summary>
    internal void WriteSilence(long frames)
    {
        // Zeros go out in chunks of up to 256: 600 frames become 256, 256 and 88.
        Span<short> zeros = stackalloc short[256];
        zeros.Clear();

        while (frames > 0)
        {
            var chunk = (int)Math.Min(frames, zeros.Length);
            // Goes through Write, so the frame count, the window and the file all advance.
            Write(zeros[..chunk]);
            frames -= chunk;
        }
    }

    [SupportedOSPlatform("windows")]
    internal void CaptureFromDevice()
    {
        Wasapi.IAudioClient? client = null;
        Wasapi.IAudioCaptureClient? capture = null;
        var started = false;

        try
        {
            Wasapi.MixFormat format;
            Wasapi.IMMDeviceEnumerator? enumerator = null;
            Wasapi.IMMDevice? device = null;
            try
            {
                enumerator = Wasapi.CreateEnumerator();
                // The default microphone for the console role. With none, the start ends with the
                // no-microphone sentence.
                device = Wasapi.DefaultDevice(enumerator, (int)EDataFlow.eCapture, (int)ERole.eConsole)
                         ?? throw new SoundUnavailableException(WasapiMicrophone.NoMicrophoneSentence);
                client = Wasapi.ActivateClient(device);
                Marshal.ThrowExceptionForHR(client.GetMixFormat(out var formatPointer));
                try
                {
                    // A format TryRead cannot use also gives the no-microphone sentence.
                    format = Wasapi.MixFormat.TryRead(formatPointer)
                             ?? throw new SoundUnavailableException(WasapiMicrophone.NoMicrophoneSentence);

                    // Plain capture only; loopback records what a device plays, not what it hears.
                    Marshal.ThrowExceptionForHR(client.Initialize(
                        (uint)AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED, 0,
                        Wasapi.OneSecondInHundredNanoseconds, 0, formatPointer, IntPtr.Zero));
                }
                finally
                {
                    Marshal.FreeCoTaskMem(formatPointer);
                }

                capture = Wasapi.Service<Wasapi.IAudioCaptureClient>(client);
                Marshal.ThrowExceptionForHR(client.Start());
                started = true;
            }
            catch (Exception exception) when (exception.HResult == AccessDeniedResult)
            {
                throw new SoundUnavailableException(WasapiMicrophone.NotAllowedSentence, exception);
            }
            finally
            {
                Wasapi.Release(device);
                Wasapi.Release(enumerator);
            }

            // A stop asked for while starting leaves no take.
            if (StopRequested(0)) return;
            // capture is set here, because setup either completed or threw.
            Record(capture!, format);
        }
        finally
        {
            // Stop before Release, in the reverse of the order they were acquired.
            if (started) client!.Stop();
            Wasapi.Release(capture);
            Wasapi.Release(client);
        }
    }

    [SupportedOSPlatform("windows")]
    private void Record(Wasapi.IAudioCaptureClient capture, Wasapi.MixFormat format)
    {
        // Begin runs before MarkStarted, so a file that cannot be written fails the start instead
        // of a running take.
        Begin(format.SampleRate);
        // If the start was abandoned, this returns, and Run deletes any file since listening never
        // began.
        if (!MarkStarted()) return;

        // Gaps the device reports are filled with silence, as the loopback capture does.
        var position = new LoopbackRecorder.DevicePosition();
        var packet = Array.Empty<byte>();
        var samples = Array.Empty<short>();
        while (!StopRequested(PollMilliseconds))
        {
            Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out var frames));
            while (frames > 0)
            {
                Marshal.ThrowExceptionForHR(capture.GetBuffer(
                    out var buffer, out var got, out var flags, out var devicePosition, out _));

                var count = checked((int)got);
                var bytes = checked(count * format.BlockAlign);
                // Both buffers only grow and are reused, staying at least as long as the packet.
                if (packet.Length < bytes)
                {
                    packet = new byte[bytes];
                    samples = new short[count];
                }
                else if (samples.Length < count)
                {
                    samples = new short[count];
                }

                if ((flags & (uint)AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                    Array.Clear(packet, 0, bytes);
                else
                    Marshal.Copy(buffer, packet, 0, bytes);
                Marshal.ThrowExceptionForHR(capture.ReleaseBuffer(got));

                var missed = position.Advance(devicePosition, got, flags, format.SampleRate);
                // Gap silence goes in before the packet, so later audio stays at its true time.
                if (missed > 0) WriteSilence(missed);

                // Each frame is folded into one sample before the whole packet goes to Write.
                for (var frame = 0; frame < count; frame++) samples[frame] = format.Mono(packet, frame);
                Write(samples.AsSpan(0, count));

                Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out frames));
            }
        }
    }

    private void StopAndWait()
    {
        // Lets a second Finish or Dispose skip signalling and joining again.
        if (_stopped) return;
        _stopped = true;
        _stop.Set();
        _thread.Join();
    }

    /// <returns>Whether the start was given up on and the microphone must be let go again.</returns>
    private bool Abandon()
    {
        lock (_handshake)
        {
            // Gives up only if the capture is not yet listening, under the same lock that
            // MarkStarted takes.
            _abandoned = !_listening;
            return _abandoned;
        }
    }

    private void Run()
    {
        try
        {
            _capture(this);
        }
        catch (Exception exception)
        {
            // The exception is kept for Start or Finish to report.
            _failure = exception;
        }
        finally
        {
            // The header is finished even after a failed capture. A file error is recorded only if
            // nothing failed earlier.
            try { FinishFile(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _failure ??= e;
            }

            // The file stays only if listening began and, on failure, at least one frame was
            // written.
            if (!_listening || (_failure is not null && Interlocked.Read(ref _framesWritten) == 0))
                RemoveFile();
            // Drops the level to zero, so a meter shows silence once capture has ended.
            Volatile.Write(ref _level, 0);
            // Set last, so Start's wait also ends on failure, and it sees _failure and a finished
            // cleanup.
            _started.Set();
        }
    }

    private void FinishFile()
    {
        if (_writer is not { } writer) return;
        // The writer is cleared first, so the file is finished only once.
        _writer = null;

        try
        {
            writer.Flush();
            writer.BaseStream.Position = 0;
            PcmWave.WriteMonoHeader(writer, _sampleRate, Interlocked.Read(ref _framesWritten));
            writer.Flush();
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>Removes a file that holds no take.</summary>
    private void RemoveFile()
    {
        // Only a file this capture created is deleted, and never when no path was given.
        if (!_fileCreated || _path is null) return;
        try { File.Delete(_path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// The loudness of the loudest part of the last twentieth of a second, so the bar moves without jitter.
/// </summary>
internal sealed class LevelWindow
{
    /// <summary>
    /// Five slices of 10 ms each make the 50 ms window.
    /// </summary>
    internal const int Slices = 5;

    /// <summary>
    /// Frames per slice, sampleRate / 100 and at least 1: 48000 Hz gives 480, and a rate below 100
    /// gives 1.
    /// </summary>
    private readonly int _sliceFrames;
    private int _slice;
    private int _filled;
    private readonly int[] _loudest = new int[Slices];

    internal LevelWindow(int sampleRate) => _sliceFrames = Math.Max(1, sampleRate / 100);

    internal int Loudest
    {
        get
        {
            var loudest = 0;
            // The loudest slice in the ring, including the slice still filling.
            foreach (var slice in _loudest) loudest = Math.Max(loudest, slice);
            return loudest;
        }
    }

    internal void Add(short sample)
    {
        var magnitude = Math.Abs((int)sample);
        // Widened to int so that the lowest short's magnitude fits.
        if (magnitude > _loudest[_slice]) _loudest[_slice] = magnitude;

        // When a slice is full, the ring moves on and clears the slot it enters, so a loud moment
        // drops out after five slices.
        if (++_filled == _sliceFrames)
        {
            _filled = 0;
            _slice = (_slice + 1) % Slices;
            _loudest[_slice] = 0;
        }
    }
}
