/*
 * One side of the where-training-runs choice, as the view binds to it: the option, whether it is
 * ready, the words that explain it, and a command that helps make it ready. Setting IsReady,
 * Reason, Meaning or ActionLabel raises change notices for the values worked out from them, so
 * bound text and buttons follow whenever those fields change.
 */
namespace DradeDor.Sections.NewLikeness;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calletec.Core.Cloud;

public sealed partial class WhereTrainingRunsSide : ObservableObject
{
    public WhereTrainingRunsOption Option { get; }
    public RemoteExecutionChoice Choice => Option.Choice;

    /// <summary>
    /// Its own observable field, starting from the constructor's title, not from Option.Title.
    /// </summary>
    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Line))]
    private string _meaning = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotReady))]
    [NotifyPropertyChangedFor(nameof(ShowsReason))]
    [NotifyPropertyChangedFor(nameof(ShowsAction))]
    [NotifyPropertyChangedFor(nameof(Line))]
    private bool _isReady;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsReason))]
    [NotifyPropertyChangedFor(nameof(Line))]
    private string? _reason;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsAction))]
    private string? _actionLabel;

    internal WhereTrainingRunsSide(
        WhereTrainingRunsOption option,
        string title,
        IRelayCommand action)
    {
        Option = option;
        _title = title;
        ActionCommand = action;
    }

    /// <summary>
    /// When the side is not ready and a reason is set, the reason replaces the meaning; when
    /// IsReady is true, Meaning shows even if a Reason is still set.
    /// </summary>
    public string Line => ShowsReason ? Reason! : Meaning;
    public bool IsNotReady => !IsReady;
    public bool ShowsReason => !IsReady && Reason is not null;
    public bool ShowsAction => !IsReady && ActionLabel is not null;
    public IRelayCommand ActionCommand { get; }
    /// <summary>
    /// The title alone, or the title and reason joined by a full stop whenever the reason is shown.
    /// </summary>
    public override string ToString() => ShowsReason ? Title + ". " + Reason : Title;
}
