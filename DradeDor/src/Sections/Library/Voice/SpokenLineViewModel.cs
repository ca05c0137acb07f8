/*
 * Backs a library screen where each recorded voice is a choosable button and each spoken line is a
 * row that plays, pauses, copies, reuses, shows and deletes its sound, with every command passed
 * on to the shared VoiceViewModel. A voice button raises a choice only when the view makes it
 * chosen, while SetChosen lets the screen mark buttons without being asked again. A line row keeps
 * its own playback position, reads its waveform once on first play and rewinds when playback
 * stops, asking the screen whether it is the one playing. NoVoiceFiles answers every file request
 * with nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Core.Speech;

namespace DradeDor.Sections.Library.Voice;

/// <summary>
/// Draws a part over the time strip.
/// </summary>
public sealed record StripMark(
    double Start, double Width, int Row, StripMarkKind Kind, int Number, PartViewModel Part);

/// <summary>
/// One recorded voice, drawn as a button.
/// </summary>
public sealed partial class VoiceChoiceViewModel : ObservableObject
{
    /// <summary>
    /// Every command on this button is handled by the screen, which also decides which button ends
    /// up chosen.
    /// </summary>
    private readonly VoiceViewModel _screen;

    /// <summary>The real voice changed another way, without asking this button again.</summary>
    private bool _settingQuietly;

    /// <param name="screen">The library voice screen.</param>
    /// <param name="speaker">The voice this button speaks in.</param>
    /// <param name="label">The word on the title.</param>
    public VoiceChoiceViewModel(
        VoiceViewModel screen, RecordingSpeaker speaker, string label)
    {
        _screen = screen;
        Speaker = speaker;
        Label = label;
    }

    /// <summary>The voice this button speaks in.</summary>
    public RecordingSpeaker Speaker { get; }

    /// <summary>The word on the title.</summary>
    public string Label { get; }

    /// <summary>How long this voice's recording is, in words.</summary>
    public string Length => VoiceCopy.Length(Speaker.Seconds);

    /// <summary>What assistive tech calls this voice's play button.</summary>
    public string PlayName => "Play " + Label;

    /// <summary>Play this voice.</summary>
    [RelayCommand]
    private void Play() => _screen.PlayVoice(this);

    /// <summary>Show whether this is the chosen voice, without asking for it.</summary>
    internal void SetChosen(bool chosen)
    {
        // When the state already matches, the method returns here, so the quiet flag is never
        // toggled.
        if (IsChosen == chosen)
        {
            return;
        }

        // The generated setter calls OnIsChosenChanged before returning, so raising the flag first
        // keeps that handler from calling ChooseVoice back into the screen. Clearing it right
        // after means later changes from the view do ask the screen again.
        _settingQuietly = true;
        IsChosen = chosen;
        _settingQuietly = false;
    }

    /// <summary>Making this the voice asks the screen, once. <see cref="SetChosen"/> shows it.</summary>
    partial void OnIsChosenChanged(bool value)
    {
        // Only a change to true that came from the view asks the screen. Unchecking in the view,
        // or any change made through SetChosen, asks nothing.
        if (value && !_settingQuietly)
        {
            _screen.ChooseVoice(this);
        }
    }

    /// <summary>Whether this voice is the chosen one.</summary>
    [ObservableProperty]
    private bool _isChosen;
}

/// <summary>
/// Voice files that pick nothing, save nothing and show nothing.
/// </summary>
internal sealed class NoVoiceFiles : IVoiceFiles
{
    /// <summary>The shared instance for when no file dialog is wired up.</summary>
    public static NoVoiceFiles Instance { get; } = new();
    /// <summary>
    /// A null result stands for no recording picked.
    /// </summary>
    public Task<string?> PickRecordingAsync() => Task.FromResult<string?>(null);

    /// <summary>
    /// A false result reports that no copy was saved.
    /// </summary>
    public Task<bool> SaveCopyAsync(string source, string suggestedName) =>
        Task.FromResult(false);

    /// <summary>
    /// Showing a path does nothing at all here.
    /// </summary>
    public void ShowInFolder(string path) { }
}

/// <summary>
/// One written line, with its own play button.
/// </summary>
public sealed partial class SpokenLineViewModel : ObservableObject
{
    /// <summary>The screen this line is listed on.</summary>
    private readonly VoiceViewModel _screen;

    /// <summary>How high each bar is, 0 to 1, read the first time it plays.</summary>
    private IReadOnlyList<double>? _wave;

    /// <param name="screen">The library voice screen.</param>
    /// <param name="line">The written line this shows.</param>
    public SpokenLineViewModel(VoiceViewModel screen, SpokenLine line)
    {
        _screen = screen;
        Line = line;
    }

    /// <summary>The written line this shows.</summary>
    public SpokenLine Line { get; }

    /// <summary>What was said.</summary>
    public string Text => Line.Text;

    /// <summary>How long it was and how long ago it was said, as one line of small writing.</summary>
    public string Meta =>
        VoiceCopy.Clock(TimeSpan.FromSeconds(Line.Seconds)) + " · " +
        VoiceCopy.RelativeDay(Line.SpokenAtUtc, _screen.Now);

    /// <summary>Whether this line is the one currently playing.</summary>
    public bool IsPlaying => _screen.IsPlaying(this);

    /// <summary>The wave to draw, heights from 0 to 1, read the first time it plays.</summary>
    public IReadOnlyList<double> Wave => _wave ?? Array.Empty<double>();

    /// <summary>Whether the wave has been read.</summary>
    internal bool WaveRead => _wave != null;

    /// <summary>How far through it has played, over its total length.</summary>
    public string PositionText =>
        VoiceCopy.Clock(Position) + " / " + VoiceCopy.Clock(TimeSpan.FromSeconds(Line.Seconds));

    /// <summary>How far through it has played, between 0 and 1.</summary>
    public double PlayedFraction =>
        Line.Seconds > 0 ? Math.Clamp(Position.TotalSeconds / Line.Seconds, 0, 1) : 0;

    /// <summary>What assistive tech calls this line's play button.</summary>
    public string PlayName => IsPlaying ? "Pause this line" : "Play this line";

    /// <summary>Play it, or pause it.</summary>
    [RelayCommand]
    private void Play() => _screen.TogglePlay(this);

    /// <summary>Save a copy of the sound.</summary>
    [RelayCommand]
    private Task SaveACopyAsync() => _screen.SaveCopyAsync(this);

    /// <summary>Use the words of this line again.</summary>
    [RelayCommand]
    private void UseTextAgain() => _screen.UseTextAgain(this);

    /// <summary>Show the sound's file.</summary>
    [RelayCommand]
    private void ShowFile() => _screen.ShowFile(this);

    /// <summary>Updates after playback of this line starts or stops. Rewinds it when it stops.</summary>
    internal void PlayingChanged()
    {
        // IsPlaying is read from the screen, so the screen's playback state must already be
        // updated before this is called.
        if (!IsPlaying)
        {
            // Rewinding resets PlayedFraction and PositionText through the generated Position
            // notifications. For example, at 15 s of a 60 s line the fraction is 0.25, and after
            // this it is 0. A line of zero seconds always shows 0, which avoids dividing by zero.
            // The wave already read is kept.
            Position = TimeSpan.Zero;
        }
        else if (_wave == null)
        {
            // This runs only on the first play. It reads 60 bar heights from the sound at
            // Line.Path and keeps the second item of the returned tuple, so later plays reuse the
            // cached bars.
            _wave = WavShape.Read(Line.Path, 60).Item2;
            // Wave is a computed property, so the view learns of the new bars only through this
            // raise.
            OnPropertyChanged(nameof(Wave));
        }

        // IsPlaying and PlayName are computed from the screen, not stored here, so both must be
        // raised by hand on every start or stop.
        OnPropertyChanged(nameof(IsPlaying));
        OnPropertyChanged(nameof(PlayName));
    }

    /// <summary>Remove it.</summary>
    [RelayCommand]
    private void Delete() => _screen.Delete(this);

    /// <summary>Where playback has got to in this line.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PositionText), nameof(PlayedFraction))]
    private TimeSpan _position;
}
