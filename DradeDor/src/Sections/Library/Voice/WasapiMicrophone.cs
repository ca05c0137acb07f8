/*
 * Offers the default microphone as an IMicrophone. Open starts a MicrophoneCapture, and DeviceName
 * reads the default capture device's name through a SoundDeviceQuery. The first handler added to
 * DevicesChanged starts a DeviceWatch thread registered for endpoint notifications, and removing
 * the last handler disposes it. Notifications are passed to the thread pool, then clear the cached
 * name and raise DevicesChanged.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace DradeDor.Sections.Library.Voice;

/// <summary>
/// Records from the computer's microphone through WASAPI.
/// </summary>
public sealed class WasapiMicrophone : IMicrophone
{
    public const string NoMicrophoneSentence = "Calletec finds no microphone.";

    public const string NotWindowsSentence =
        "Recording from a microphone needs Windows.";

    public const string NoAnswerSentence =
        "Windows' sound did not answer, so Calletec could not open the microphone. Try again in a moment.";

    public const string NotAllowedSentence =
        "Windows does not let Calletec use the microphone. In Windows' privacy settings, let " +
        "desktop apps use the microphone, then try again.";

    public const string NotWrittenSentence =
        "Calletec could not write the recording on this computer.";

    public const string StoppedSentence =
        "The microphone stopped while recording. Check that it is plugged in, then record again.";

    private readonly SoundDeviceQuery<string>? _name;
    private EventHandler? _devicesChanged;
    private DeviceWatch? _watch;
    private readonly Lock _watchGate = new();

    /// <summary>
    /// On other systems there is no name query, so DeviceName is always null.
    /// </summary>
    public WasapiMicrophone()
        : this(OperatingSystem.IsWindows() ? AskWindowsForName : null, SoundDeviceQuery.AskTimeout)
    {
    }

    internal WasapiMicrophone(Func<string?>? askName, TimeSpan askTimeout)
    {
        // When the query itself sees the name change, DevicesChanged is raised too.
        _name = askName is null ? null : new SoundDeviceQuery<string>(
            askName, timeout: askTimeout, onChanged: _ => RaiseDevicesChanged());
    }

    public string? DeviceName
    {
        get
        {
            var name = _name;
            if (name is null) return null;

            // Passes whether a watch is currently registered for endpoint notifications.
            var listening = OperatingSystem.IsWindows() && Volatile.Read(ref _watch) is { IsListening: true };
            return name.Read(listening: listening);
        }
    }

    public event EventHandler? DevicesChanged
    {
        add
        {
            lock (_watchGate)
            {
                _devicesChanged += value;
                // Only the first handler starts a watch, and only on Windows; the gate keeps
                // racing adds from starting two.
                if (_watch is null && _devicesChanged is not null && OperatingSystem.IsWindows())
                    Volatile.Write(ref _watch, DeviceWatch.Start(OnDevicesChanged, OnWatchListening));
            }
        }
        remove
        {
            lock (_watchGate)
            {
                _devicesChanged -= value;
                // Removing the last handler disposes the watch, so no thread waits on
                // notifications that no one will hear.
                if (_devicesChanged is null && _watch is not null && OperatingSystem.IsWindows())
                {
                    _watch.Dispose();
                    Volatile.Write(ref _watch, null);
                }
            }
        }
    }

    public ISoundCapture Open(string? wavPath)
    {
        // A null path asks for a level-only capture; a path given must not be blank.
        if (wavPath is not null) ArgumentException.ThrowIfNullOrWhiteSpace(wavPath);
        if (!OperatingSystem.IsWindows()) throw new SoundUnavailableException(NotWindowsSentence);

        return MicrophoneCapture.Start(wavPath, capture =>
        {
            if (OperatingSystem.IsWindows()) capture.CaptureFromDevice();
        }, LoopbackRecorder.StartTimeout);
    }

    private static string? AskWindowsForName() =>
        OperatingSystem.IsWindows() ? Wasapi.DefaultDeviceName((int)EDataFlow.eCapture) : null;

    /// <summary>
    /// Once registered, the cached name is forgotten so the next read asks Windows again.
    /// </summary>
    private void OnWatchListening() => _name?.Forget();

    private void OnDevicesChanged()
    {
        _name?.Forget();
        RaiseDevicesChanged();
    }

    private void RaiseDevicesChanged()
    {
        EventHandler? changed;
        // The handler list is copied under the lock and invoked outside it, so a slow handler does
        // not block other threads that add or remove handlers.
        lock (_watchGate) changed = _devicesChanged;
        changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reports that microphones came, went or changed, or the default one moved, while something listens.</summary>
    /// <remarks>
    /// The watch only runs while DevicesChanged has a handler. The device name is asked afresh
    /// once the watch is listening and after each report.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    private sealed class DeviceWatch(Action changed, Action listening) : Wasapi.IMMNotificationClient, IDisposable
    {
        private const int S_OK = 0;

        /// <summary>
        /// True only between a successful registration and the end of Run.
        /// </summary>
        private volatile bool _registered;
        private readonly TaskCompletionSource _stop =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Turns false as soon as Dispose completes the task, before the thread has unregistered.
        /// </summary>
        public bool IsListening => _registered && !_stop.Task.IsCompleted;

        public static DeviceWatch Start(Action changed, Action listening)
        {
            var watch = new DeviceWatch(changed, listening);
            new Thread(watch.Run) { IsBackground = true, Name = "Calletec Sound Devices" }.Start();
            return watch;
        }

        /// <summary>
        /// Only completes the task; the watch thread wakes and unregisters itself.
        /// </summary>
        public void Dispose() => _stop.TrySetResult();

        public int OnDeviceStateChanged(string deviceId, int newState) => Changed();
        public int OnDeviceAdded(string deviceId) => Changed();
        public int OnDeviceRemoved(string deviceId) => Changed();
        public int OnPropertyValueChanged(string deviceId, Wasapi.PropertyKey key) => S_OK;

        public int OnDefaultDeviceChanged(int dataFlow, int role, string deviceId)
        {
            // Only a change of the default capture device for the console role is reported.
            if (dataFlow != (int)EDataFlow.eCapture || role != (int)ERole.eConsole) return S_OK;
            return Changed();
        }

        private void Run()
        {
            Wasapi.IMMDeviceEnumerator? enumerator = null;
            var registered = false;
            try
            {
                // A watch disposed before its thread ran never registers.
                if (_stop.Task.IsCompleted) return;
                enumerator = Wasapi.CreateEnumerator();
                registered = enumerator.RegisterEndpointNotificationCallback(this) == S_OK;
                if (!registered) return;
                listening();
                _registered = true;
                // Blocks the watch thread until Dispose completes the task.
                _stop.Task.Wait();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
            finally
            {
                _registered = false;
                if (registered)
                {
                    try { enumerator!.UnregisterEndpointNotificationCallback(this); }
                    catch (COMException) { }
                }

                Wasapi.Release(enumerator);
            }
        }

        private int Changed()
        {
            // WASAPI is waiting on this callback, so it must not re-enter WASAPI.
            ThreadPool.QueueUserWorkItem(_ => changed(), null);
            return S_OK;
        }
    }
}
