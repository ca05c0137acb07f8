/*
 * Records the default sound output through loopback into a mono WAV file on a background thread.
 * Start launches the thread, which runs the capture delegate, and then waits until the thread
 * marks itself listening, fails or runs out of time; a lock-guarded handshake between MarkStarted
 * and Abandon decides a late start. Capture opens a loopback client and a silent player on the
 * same device. Record then polls packets, fills reported gaps with silence, and folds each frame
 * into one sample, updating the frame count and peak that Elapsed, Peak and Stop read. Stop joins
 * the thread, which has already rewritten the header with the final length.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace DradeDor.Sections.Library.Voice;

/// <summary>
/// Records what this computer's default sound output plays into a mono WAV file.
/// </summary>
/// <remarks>
/// Starting in loopback mode makes Windows copy the default output's sound into this
/// recorder, which folds it into one channel. A second stream on the same output plays
/// silence, so packets keep arriving while nothing else plays.
///
/// The capture delegate is the seam a test drives; Capture is the one that needs Windows.
/// </remarks>
public sealed class LoopbackRecorder : IDisposable
{
    public const string NotWindowsSentence =
        "Listening to what this computer plays needs Windows.";

    public const string NoOutputSentence =
        "Calletec found no sound output to listen to. Plug in or turn on speakers or " +
        "headphones, then try again.";

    public const string NoAnswerSentence =
        "Windows' sound did not answer, so Calletec could not start listening. Try again in a moment.";

    /// <summary>
    /// The wait between checks for a stop and for new packets; at 48000 Hz, 10 ms is 480 frames.
    /// </summary>
    private const int PollMilliseconds = 10;
    /// <summary>
    /// The buffer flag for a packet whose device position cannot be trusted; DevicePosition skips
    /// gap detection for such packets.
    /// </summary>
    private const uint BufferFlagsTimestampError = 4u;

    /// <summary>How long to wait for Windows' sound to answer before giving up on starting.</summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);

    private readonly string _path;
    private readonly Action<LoopbackRecorder> _capture;
    private readonly Thread _thread;
    /// <summary>
    /// Set by the capture thread when the delegate throws. Start reads it after the started signal,
    /// and Stop reads it after Join.
    /// </summary>
    private Exception? _failure;
    private int _sampleRate;
    /// <summary>
    /// Counts mono frames, including filled silence. It is updated with Interlocked so that Elapsed
    /// can read it from another thread.
    /// </summary>
    private long _framesWritten;
    private long _lostFrames;
    /// <summary>
    /// The largest absolute sample seen, kept as a short-range magnitude and written only by the
    /// capture thread.
    /// </summary>
    private int _peak;
    /// <summary>
    /// Lets a second Stop or Dispose skip signalling and joining again.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// True once MarkStarted wins the handshake; Run uses it to decide whether the file stays.
    /// </summary>
    private volatile bool _listening;
    private volatile bool _fileCreated;
    /// <summary>
    /// Set by Abandon when Start timed out before the capture was listening; MarkStarted then
    /// refuses.
    /// </summary>
    private bool _abandoned;
    private readonly ManualResetEventSlim _stop = new();
    private readonly ManualResetEventSlim _started = new();
    private readonly Lock _handshake = new();

    private LoopbackRecorder(string path, Action<LoopbackRecorder> capture)
    {
        _path = path;
        _capture = capture;
        // A background thread, so an unstopped recording does not keep the process alive.
        _thread = new(Run) { IsBackground = true, Name = "Calletec Listen" };
    }

    /// <summary>What has been recorded so far.</summary>
    public TimeSpan Elapsed => _sampleRate > 0
        ? TimeSpan.FromSeconds(Interlocked.Read(ref _framesWritten) / (double)_sampleRate) : TimeSpan.Zero;

    /// <summary>The loudest a sample has been; <c>0</c> is silence, <c>1</c> is the top of the range.</summary>
    public double Peak => Volatile.Read(ref _peak) / (double)short.MaxValue;

    /// <summary>
    /// Silence frames written for device gaps; they are also counted in the frames written.
    /// </summary>
    internal long LostFrames => Interlocked.Read(ref _lostFrames);

    /// <summary>Begins listening on Windows.</summary>
    public static LoopbackRecorder Start(string wavPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(wavPath);
        // Checked before any thread exists, so a caller on another system gets the plain sentence
        // straight away.
        if (!OperatingSystem.IsWindows()) throw new LoopbackUnavailableException(NotWindowsSentence);

        // The delegate repeats the platform check so that the call to the Windows-only Capture is
        // guarded inside the lambda.
        return Start(wavPath, recorder =>
        {
            if (OperatingSystem.IsWindows()) recorder.Capture();
        }, StartTimeout);
    }

    /// <summary>
    /// Takes any capture delegate and timeout, so the handshake and the cleanup can run without a
    /// sound device.
    /// </summary>
    internal static LoopbackRecorder Start(string wavPath, Action<LoopbackRecorder> capture, TimeSpan startTimeout)
    {
        // The path is fixed as a full path now, so a later change of working directory does not
        // move the file.
        var recorder = new LoopbackRecorder(Path.GetFullPath(wavPath), capture);
        recorder._thread.Start();

        // Windows could still be answering when this runs out. Abandoning has to happen
        // inside the handshake lock: Capture never shows itself listening to a recorder
        // declared dead, so there is nothing left to stop it.
        if (!recorder._started.Wait(startTimeout) && recorder.Abandon())
        {
            // Marks the recorder stopped and signals the thread. If Windows answers later, the
            // capture returns at its first stop check, and MarkStarted refuses anyway.
            recorder._stopped = true;
            recorder._stop.Set();
            throw new LoopbackUnavailableException(NoAnswerSentence);
        }

        // Failing to start leaves no recording behind and says why.
        if (recorder._failure is { } failure)
        {
            // Run deleted any file before setting the started signal, so Dispose only has to end
            // the thread and release the events.
            recorder.Dispose();
            // A failure already worded for the user passes through. Any other failure, such as a
            // format TryRead rejects, is wrapped under the no-output sentence.
            throw failure as LoopbackUnavailableException
                ?? new LoopbackUnavailableException(NoOutputSentence, failure);
        }

        // Also reached when the wait ran out but Abandon found the capture already listening; such
        // a late start is kept.
        return recorder;
    }

    /// <summary>Stops listening and returns the recording, or throws whatever stopped it.</summary>
    public LoopbackRecording Stop()
    {
        // Joining makes sure FinishFile has rewritten the header before the length is read back.
        if (!_stopped)
        {
            _stopped = true;
            _stop.Set();
            _thread.Join();
        }

        // A failure after listening began throws here. The file stays in place if any frame was
        // written.
        if (_failure is { } failure)
        {
            throw new IOException("Listening stopped: " + failure.Message, failure);
        }

        var frames = Interlocked.Read(ref _framesWritten);
        // Duration from frames: 96000 frames at 48000 Hz give 2 seconds. With no rate yet, the
        // length is zero.
        return new LoopbackRecording(_path, _sampleRate > 0 ? frames / (double)_sampleRate : 0,
            _sampleRate, Peak);
    }

    public void Dispose()
    {
        if (!_stopped && _thread.IsAlive)
        {
            _stopped = true;
            _stop.Set();
            _thread.Join();
        }

        // The events are disposed only once the thread has ended. After an abandoned start the
        // thread may still be waiting on Windows and will use them.
        if (!_thread.IsAlive)
        {
            _stop.Dispose();
            _started.Dispose();
        }
    }

    internal bool MarkStarted()
    {
        // Called on the capture thread once the file exists. Returning false tells Record to stop
        // without recording.
        lock (_handshake)
        {
            // An abandoned start is never declared listening, so its file is removed.
            if (_abandoned) return false;
            _listening = true;
        }

        // Set outside the lock; the decision Start depends on is already made under it.
        _started.Set();
        return true;
    }

    private bool Abandon()
    {
        // Runs after Start's wait ran out. It gives up only if the capture is not yet listening,
        // and it takes the same lock as MarkStarted, so exactly one of the two wins.
        lock (_handshake)
        {
            _abandoned = !_listening;
            return _abandoned;
        }
    }

    /// <summary>
    /// Waits up to the given time for a stop; zero only checks. In the record loop it also serves
    /// as the poll delay.
    /// </summary>
    internal bool StopRequested(int milliseconds) => _stop.Wait(milliseconds);

    /// <summary>Creates the file, to be finished once the sample rate is known.</summary>
    internal BinaryWriter CreateFile(int sampleRate)
    {
        // The rate is stored first, so Elapsed and FinishFile can use it.
        _sampleRate = sampleRate;
        // FileMode.Create replaces any file at the path, and FileShare.Read lets others read it
        // while recording goes on.
        var writer = new BinaryWriter(new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read));
        // Set as soon as the file exists, so cleanup deletes only a file this recorder made.
        _fileCreated = true;
        // A zero-frame header holds the place; FinishFile writes it again with the real count.
        PcmWave.WriteMonoHeader(writer, sampleRate, 0);
        return writer;
    }

    internal void FinishFile(BinaryWriter writer)
    {
        writer.Flush();
        // Rewinds so the header is written again over the placeholder, now carrying the final
        // frame count.
        writer.BaseStream.Position = 0;
        PcmWave.WriteMonoHeader(writer, _sampleRate, Interlocked.Read(ref _framesWritten));
        writer.Flush();
        writer.Dispose();
    }

    private void Run()
    {
        try
        {
            _capture(this);
        }
        catch (Exception exception)
        {
            // The exception is kept rather than rethrown, for Start or Stop to report.
            _failure = exception;
        }
        finally
        {
            // The file stays only if listening began and, on failure, at least one frame was
            // written.
            if (!_listening || (_failure is not null && Interlocked.Read(ref _framesWritten) == 0))
                RemoveUnstartedFile();
            // Set last, so Start's wait also ends on failure, and it sees _failure and a finished
            // cleanup.
            _started.Set();
        }
    }

    private void RemoveUnstartedFile()
    {
        if (!_fileCreated) return;
        // A file that cannot be deleted is left; the start failure is what gets reported.
        try { File.Delete(_path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    [SupportedOSPlatform("windows")]
    private void Capture()
    {
        Wasapi.IAudioClient? client = null;
        Wasapi.IAudioCaptureClient? capture = null;
        Wasapi.IAudioClient? player = null;
        Wasapi.IAudioRenderClient? silence = null;
        // These flags record how far setup got, so the finally stops only what was started.
        var started = false;
        var playerStarted = false;

        try
        {
            Wasapi.IMMDeviceEnumerator? enumerator = null;
            Wasapi.IMMDevice? device = null;
            Wasapi.MixFormat format;
            uint playerFrames;
            try
            {
                enumerator = Wasapi.CreateEnumerator();
                // The default output for the console role. With none, the start ends with the
                // no-output sentence.
                device = Wasapi.DefaultDevice(enumerator, (int)EDataFlow.eRender, (int)ERole.eConsole)
                         ?? throw new LoopbackUnavailableException(NoOutputSentence);
                // Two clients on one device: one captures by loopback, the other plays silence.
                client = Wasapi.ActivateClient(device);
                player = Wasapi.ActivateClient(device);

                Marshal.ThrowExceptionForHR(client.GetMixFormat(out var formatPointer));
                try
                {
                    format = Wasapi.MixFormat.TryRead(formatPointer) ?? throw new LoopbackUnavailableException(NoOutputSentence);

                    // A second, silent stream keeps the output running, so the loopback
                    // packets below arrive whether anything else plays or not.
                    Marshal.ThrowExceptionForHR(client.Initialize(
                        (uint)AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED,
                        Wasapi.Loopback,
                        Wasapi.OneSecondInHundredNanoseconds, 0, formatPointer, IntPtr.Zero));
                    // The player shares the format and the one-second buffer but has no loopback
                    // flag.
                    Marshal.ThrowExceptionForHR(player.Initialize(
                        (uint)AUDCLNT_SHAREMODE.AUDCLNT_SHAREMODE_SHARED,
                        0, Wasapi.OneSecondInHundredNanoseconds, 0, formatPointer, IntPtr.Zero));
                }
                finally
                {
                    // The format memory from GetMixFormat is freed here even when Initialize
                    // throws.
                    Marshal.FreeCoTaskMem(formatPointer);
                }

                capture = Wasapi.Service<Wasapi.IAudioCaptureClient>(client);
                silence = Wasapi.Service<Wasapi.IAudioRenderClient>(player);
                Marshal.ThrowExceptionForHR(player.GetBufferSize(out playerFrames));
                // The player's whole buffer is queued as silence before it starts.
                PlaySilence(silence, playerFrames);
                Marshal.ThrowExceptionForHR(player.Start());
                playerStarted = true;
                Marshal.ThrowExceptionForHR(client.Start());
                started = true;
            }
            catch (COMException exception)
            {
                // A failed HRESULT at any setup step becomes the no-output sentence.
                throw new LoopbackUnavailableException(NoOutputSentence, exception);
            }
            finally
            {
                // The device and enumerator are needed only to make the clients, so they are
                // released before recording.
                Wasapi.Release(device);
                Wasapi.Release(enumerator);
            }

            // A stop that came during setup returns before any file is made.
            if (StopRequested(0)) return;
            // All four are set here, because any setup step that failed has already thrown.
            Record(capture!, player!, silence!, playerFrames, format);
        }
        finally
        {
            // Stop only the clients that Start reached, or Stop fails and keeps the rest
            // from releasing.
            if (started) client!.Stop();
            if (playerStarted) player!.Stop();
            foreach (var com in new object?[] { capture, client, silence, player }) Wasapi.Release(com);
        }
    }

    [SupportedOSPlatform("windows")]
    private void Record(Wasapi.IAudioCaptureClient capture, Wasapi.IAudioClient player,
        Wasapi.IAudioRenderClient silence, uint playerFrames, Wasapi.MixFormat format)
    {
        // The file is made before MarkStarted. If the start was abandoned, FinishFile still closes
        // it and Run deletes it, since listening never began.
        var writer = CreateFile(format.SampleRate);
        try
        {
            if (!MarkStarted()) return;
            var position = new DevicePosition();
            var packet = Array.Empty<byte>();
            while (!StopRequested(PollMilliseconds))
            {
                // The device only moves as fast as something plays through it.
                Marshal.ThrowExceptionForHR(player.GetCurrentPadding(out var queued));
                // Tops the player back up to a full buffer: with 48000 frames and 47520 queued,
                // 480 silent frames are added.
                PlaySilence(silence, playerFrames - Math.Min(queued, playerFrames));

                // Drains every waiting packet before the next poll, not just one packet.
                Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out var frames));
                while (frames > 0)
                {
                    Marshal.ThrowExceptionForHR(capture.GetBuffer(
                        out var buffer, out var got, out var flags, out var devicePosition, out _));

                    // For example, 480 frames with a BlockAlign of 8 give 3840 bytes; checked
                    // makes an overflow throw instead of wrapping.
                    var bytes = checked((int)got * format.BlockAlign);
                    // The packet buffer only grows and is reused across packets.
                    if (packet.Length < bytes) packet = new byte[bytes];

                    // Silence is real air and stays - captions need it.
                    if ((flags & (uint)AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                        Array.Clear(packet, 0, bytes);
                    else
                        Marshal.Copy(buffer, packet, 0, bytes);
                    // Released right after copying, so the device can reuse its buffer before the
                    // samples are folded.
                    Marshal.ThrowExceptionForHR(capture.ReleaseBuffer(got));

                    // Gap silence goes in before the packet, so later audio stays at its true
                    // time.
                    var missedFrames = position.Advance(devicePosition, got, flags, format.SampleRate);
                    if (missedFrames > 0)
                    {
                        Interlocked.Add(ref _lostFrames, missedFrames);
                        WriteSilence(writer, missedFrames);
                    }

                    WriteMono(writer, format, packet, (int)got);

                    Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out frames));
                }
            }
        }
        finally
        {
            FinishFile(writer);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void PlaySilence(Wasapi.IAudioRenderClient silence, uint frames)
    {
        // With the player's buffer already full, GetBuffer is not called at all.
        if (frames == 0) return;

        // Every frame is marked silent, so nothing stale in the buffer is heard.
        Marshal.ThrowExceptionForHR(silence.GetBuffer(frames, out _));
        Marshal.ThrowExceptionForHR(silence.ReleaseBuffer(frames, (uint)AUDCLNT_BUFFERFLAGS.AUDCLNT_BUFFERFLAGS_SILENT));
    }

    /// <summary>Folds the output's channels into one.</summary>
    private void WriteMono(BinaryWriter writer, Wasapi.MixFormat format, byte[] packet, int frames)
    {
        var peak = Volatile.Read(ref _peak);
        for (var i = 0; i < frames; i++)
        {
            // Mono folds frame i into one 16-bit sample, which is written straight to the file.
            var sample = format.Mono(packet, i);
            // Widened to int first, since the magnitude of the lowest short does not fit in a
            // short.
            peak = Math.Max(peak, Math.Abs((int)sample));
            writer.Write(sample);
        }

        // The peak is published once per packet rather than per sample.
        Volatile.Write(ref _peak, peak);
        Interlocked.Add(ref _framesWritten, frames);
    }

    /// <summary>Lines what the device missed up with silence.</summary>
    private void WriteSilence(BinaryWriter writer, long frames)
    {
        for (long i = 0; i < frames; i++) writer.Write((short)0);
        Interlocked.Add(ref _framesWritten, frames);
    }

    /// <summary>The position the device reports for each packet, as frames since the last one.</summary>
    internal sealed class DevicePosition
    {
        /// <summary>
        /// Gaps longer than this are treated as a jump, not as missed audio: at 48000 Hz that is
        /// 2,880,000 frames.
        /// </summary>
        internal const int MaxGapSeconds = 60;
        /// <summary>
        /// The position expected for the next packet; it stays null until a packet brings a usable
        /// position.
        /// </summary>
        private ulong? _next;

        /// <summary>The silence the packet stands for; <c>0</c> when nothing was missed.</summary>
        internal long Advance(ulong devicePosition, uint frames, uint flags, int sampleRate)
        {
            if ((flags & BufferFlagsTimestampError) != 0)
            {
                // The expectation moves on by the packet's length. If nothing was known yet, it
                // stays null, as a lifted addition on null gives null.
                _next = _next + frames;
                return 0;
            }

            long missed = 0;
            // Example: expected 1000, device reports 1480 and the packet has 480 frames. That
            // gives 480 missed frames, and the next expectation becomes 1960. An earlier or equal
            // position gives 0.
            if (_next is { } expected && devicePosition > expected
                && devicePosition - expected <= (ulong)MaxGapSeconds * (uint)sampleRate)
            {
                missed = (long)(devicePosition - expected);
            }

            _next = devicePosition + frames;
            return missed;
        }
    }
}
