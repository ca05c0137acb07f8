/*
 * One feature's place on the Settings page: its switch, the line its files' state reads, the
 * quality line from the model choice, and the pause, resume and download-now actions. Everything
 * is drawn from FeatureDownloads.ViewOf; Refresh re-reads it. A feature the set does not carry is
 * "Coming soon" and its switch stays off. A download that waits for an answer is asked through
 * the notice box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using Calletec.Infrastructure.ModelChoice;

namespace DradeDor.Sections.Settings;

/// <summary>One feature's switch and state line on the Settings page.</summary>
public sealed class FeatureRowViewModel : ObservableObject
{
    private readonly FeatureDownloads _features;
    private readonly Func<IModelChoiceService?> _modelChoice;
    private readonly INoticeBox? _notice;
    private FeatureView? _view;
    private DownloadGateVerdict? _asked;

    public FeatureRowViewModel(string key, string title, string description,
        FeatureDownloads features, Func<IModelChoiceService?> modelChoice, INoticeBox? notice)
    {
        ArgumentNullException.ThrowIfNull(features);
        ArgumentNullException.ThrowIfNull(modelChoice);
        Key = key;
        Title = title;
        Description = description;
        _features = features;
        _modelChoice = modelChoice;
        _notice = notice;
        PauseCommand = new RelayCommand(() => _features.Pause(Key), () => State == FeatureState.Downloading);
        ResumeCommand = new RelayCommand(() => _features.Resume(Key), () => State is FeatureState.Paused or FeatureState.DidNotFinish);
        DownloadNowCommand = new RelayCommand(() => _features.DownloadNow(Key), () => State is FeatureState.AskBeforeDownload or FeatureState.NotAllHere);
        Refresh();
    }

    public string Key { get; }

    public string Title { get; }

    public string Description { get; }

    /// <summary>Whether this build carries the feature's files at all; otherwise it is coming soon.</summary>
    public bool IsLive => _features.Has(Key);

    public bool IsComingSoon => !IsLive;

    public string? ComingSoonLine => IsLive ? null : FeatureCopy.ComingSoon;

    /// <summary>The switch; moving it turns the feature's files on or off.</summary>
    public bool IsOn
    {
        get => _view?.On ?? false;
        set
        {
            if (!IsLive || value == IsOn)
                return;
            _features.SetOn(Key, value);
            Refresh();
        }
    }

    public FeatureState State => _view?.State ?? FeatureState.Off;

    /// <summary>The line beside the switch, in the state's own words, or null when there is nothing to say.</summary>
    public string? StateLine => _view is not { } view ? null : view.State switch
    {
        FeatureState.Downloading => FeatureCopy.DownloadingLine(view.Percent, view.TotalBytes),
        FeatureState.Paused => FeatureCopy.PausedLine(view.Percent),
        FeatureState.AskBeforeDownload => view.Gate?.Cost == ConnectionCost.Metered
            ? FeatureCopy.WaitingMetered
            : FeatureCopy.WaitingUnknown,
        FeatureState.DidNotFinish => FeatureCopy.DidNotFinish,
        FeatureState.NotAllHere => FeatureCopy.NotAllHere,
        FeatureState.NeedsSpace => view.Gate is { } gate
            ? FeatureCopy.NeedsSpaceTitle(Title, gate.NeededBytes) + " "
                + FeatureCopy.NeedsSpaceLine(gate.Drive ?? "", gate.NeededBytes, gate.FreeBytes ?? 0)
            : null,
        _ => null,
    };

    public string? NotSavedLine => _view?.NotSaved == true ? FeatureCopy.NotSaved : null;

    /// <summary>The model quality line, from the feature's published choice.</summary>
    public string QualityLine
    {
        get
        {
            if (!IsLive)
                return FeatureCopy.AsShipped;
            try
            {
                return FeatureCopy.QualityFor(_modelChoice()?.GetChoice(Key));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or KeyNotFoundException or ArgumentException)
            {
                return FeatureCopy.AsShipped;
            }
        }
    }

    public IRelayCommand PauseCommand { get; }

    public IRelayCommand ResumeCommand { get; }

    public IRelayCommand DownloadNowCommand { get; }

    /// <summary>Re-reads the feature's view and raises every bound line.</summary>
    public void Refresh()
    {
        _view = IsLive ? _features.ViewOf(Key) : null;
        OnPropertyChanged(string.Empty);
        PauseCommand.NotifyCanExecuteChanged();
        ResumeCommand.NotifyCanExecuteChanged();
        DownloadNowCommand.NotifyCanExecuteChanged();
        AskIfWaiting();
    }

    /// <summary>A download that waits for an answer asks once through the notice box.</summary>
    private void AskIfWaiting()
    {
        if (_notice is null || _view is not { State: FeatureState.AskBeforeDownload, Gate: { } gate })
        {
            _asked = null;
            return;
        }
        if (ReferenceEquals(_asked, gate))
            return;
        _asked = gate;
        _notice.Show(Notice.Decision(
            FeatureCopy.DownloadAskHeading(Title),
            FeatureCopy.DownloadAskBody(gate.Cost, _view.StillToDownload),
            FeatureCopy.DownloadAskAnswer,
            () => _features.DownloadNow(Key),
            FeatureCopy.DownloadAskWayOut));
    }
}
