/*
 * Models one entry under a LikenessGroup. Its kind fixes the title, icon and id suffix, while ids,
 * tips and the spoken name are composed from the owning group. The group calls ChosenChanged when
 * its chosen flag flips, and a non-null Reason replaces the pointer tip.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.Work;

public sealed partial class LikenessMenuItem : ObservableObject
{
    public LikenessMenuItem(LikenessGroup group, LikenessItemKind kind)
    {
        ArgumentNullException.ThrowIfNull(group);

        Group = group;
        Kind = kind;
    }

    public LikenessGroup Group { get; }

    public LikenessItemKind Kind { get; }

    public string Id => LikenessGroupIds.Of(Group.LikenessId, Suffix);

    public string AutomationId => LikenessGroupIds.AutomationIdOf(Group.IsChosen, Group.LikenessId, Suffix);

    /// <summary>
    /// Any kind not listed, including adding pictures, falls to "Add pictures"; IconId likewise
    /// maps both add kinds to "add".
    /// </summary>
    public string Title => Kind switch
    {
        LikenessItemKind.Training => "Training",
        LikenessItemKind.Scenes => "Scenes",
        LikenessItemKind.Voice => "Voice",
        LikenessItemKind.AddVoice => "Add a voice",
        _ => "Add pictures",
    };

    public string IconId => Kind switch
    {
        LikenessItemKind.Training => "training",
        LikenessItemKind.Scenes => "scenes",
        LikenessItemKind.Voice => "mic",
        _ => "add",
    };

    /// <summary>
    /// A non-null Reason wins over the name and title pair, so clearing it to null restores "Name,
    /// Title".
    /// </summary>
    public string PointerTip => Reason ?? string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{Group.Name}, {Title}");

    public string SpokenName => string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{Group.Name}, {Title}");

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial bool IsInert { get; set; }

    [ObservableProperty]
    public partial string? Reason { get; set; }

    [ObservableProperty]
    public partial bool ShowsWorkBadge { get; set; }

    /// <summary>
    /// Joined to the likeness id to form Id, for example "abc.add-voice".
    /// </summary>
    private string Suffix => Kind switch
    {
        LikenessItemKind.Training => "training",
        LikenessItemKind.Scenes => "scenes",
        LikenessItemKind.Voice => "voice",
        LikenessItemKind.AddVoice => "add-voice",
        _ => "add-pictures",
    };

    internal void ChosenChanged()
    {
        OnPropertyChanged(nameof(AutomationId));
        OnPropertyChanged(nameof(PointerTip));
        OnPropertyChanged(nameof(SpokenName));
    }

    partial void OnReasonChanged(string? value) => OnPropertyChanged(nameof(PointerTip));
}
