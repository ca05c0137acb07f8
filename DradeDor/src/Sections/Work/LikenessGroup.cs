/*
 * Presents one likeness as a foldable sidebar group by wrapping a LikenessEntry and deriving its
 * name, monogram, ids, state word and help text on read. Because nothing is stored, notifications
 * are raised by hand. Update swaps the entry, the generated change hooks call NotifyState, and the
 * owner must call ItemsChanged after editing Items. Choosing the group is passed down to each
 * LikenessMenuItem so that their automation ids follow.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Likeness;
using DradeDor.Navigation;

namespace DradeDor.Sections.Work;

public sealed partial class LikenessGroup : ObservableObject
{
    public const string UnnamedTitle = "Unnamed likeness";

    internal const string PhotographsSuffix = "photographs";
    /// <summary>
    /// Replaced only through Update, and every derived property reads it on demand.
    /// </summary>
    private LikenessEntry _entry;

    [ObservableProperty]
    public partial bool IsCollapsed { get; set; }

    [ObservableProperty]
    public partial bool IsChosen { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial EffortLedgerViewModel? Work { get; set; }

    /// <summary>
    /// Changes here raise no group notifications, so callers follow them with ItemsChanged to
    /// refresh CanFold and HelpText.
    /// </summary>
    public ObservableCollection<LikenessMenuItem> Items { get; } = [];

    public LikenessGroup(LikenessEntry entry, bool collapsed)
    {
        ArgumentNullException.ThrowIfNull(entry);

        _entry = entry;
        IsCollapsed = collapsed;
    }

    public string LikenessId => _entry.Id;

    public LikenessEntry Entry => _entry;

    /// <summary>
    /// A null, empty or blank name falls back to UnnamedTitle, so Name is never empty; "  Ada  "
    /// becomes "Ada".
    /// </summary>
    public string Name => HasName(_entry.Name) ? _entry.Name.Trim() : UnnamedTitle;

    public string HeaderId => LikenessGroupIds.Of(LikenessId, PhotographsSuffix);

    public string AutomationId => LikenessGroupIds.AutomationIdOf(IsChosen, LikenessId, PhotographsSuffix);

    public string Monogram => MonogramOf(Name);

    public bool CanFold => Items.Count > 0;

    /// <summary>
    /// Null while expanded, which also hides the state word through ShowsStateWord.
    /// </summary>
    public string? StateText => IsCollapsed ? StateWord(_entry.State) : null;

    public bool ShowsStateWord => StateText is not null;

    public bool ShowsStateEffort => IsCollapsed && _entry.State == LikenessProgress.Training && Work is not null;

    /// <summary>
    /// Empty when there is nothing to fold; a collapsed Trained likeness gives "Collapsed. Ready.
    /// Right opens it.".
    /// </summary>
    public string HelpText => CanFold
        ? IsCollapsed
            ? string.Create(CultureInfo.CurrentCulture, $"Collapsed. {StateWord(_entry.State)}. Right opens it.")
            : "Expanded. Left folds it."
        : string.Empty;

    public string PointerTip => Name;

    public bool HasPictures => _entry.Has.HasFlag(LikenessParts.Pictures);

    public bool CanRename => HasPictures && !_entry.IsLegacy;

    public bool IsTrained => _entry.StateOf(LikenessParts.Pictures) is LikenessPartState.Ready;

    public bool IsTraining => _entry.State == LikenessProgress.Training;

    /// <summary>
    /// Takes the first text element of each of the first two words, or the first two elements of a
    /// single word, then uppercases: "ada lovelace" gives "AL", "Cher" gives "CH", UnnamedTitle
    /// gives "UL", and blank or null gives "?".
    /// </summary>
    public static string MonogramOf(string? name)
    {
        var words = (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (words.Length == 0)
        {
            return "?";
        }

        var initials = words.Length > 1
            ? string.Concat(FirstElement(words[0]), FirstElement(words[1]))
            : FirstElements(words[0], 2);

        return initials.ToUpper(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Any state other than Training, Ready or Trained reads as "Not started".
    /// </summary>
    public static string StateWord(LikenessProgress state) => state switch
    {
        LikenessProgress.Training => "Training",
        LikenessProgress.Trained or LikenessProgress.Ready => "Ready",
        _ => "Not started",
    };

    /// <summary>
    /// Raises every entry-derived property, since none of them is cached.
    /// </summary>
    internal void Update(LikenessEntry entry)
    {
        _entry = entry;
        OnPropertyChanged(nameof(Entry));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Monogram));
        OnPropertyChanged(nameof(PointerTip));
        OnPropertyChanged(nameof(HasPictures));
        OnPropertyChanged(nameof(CanRename));
        OnPropertyChanged(nameof(IsTrained));
        OnPropertyChanged(nameof(IsTraining));
        NotifyState();
    }

    internal void ItemsChanged()
    {
        OnPropertyChanged(nameof(CanFold));
        OnPropertyChanged(nameof(HelpText));
    }

    private static bool HasName(string? name) => !string.IsNullOrWhiteSpace(name);

    private void NotifyState()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(ShowsStateWord));
        OnPropertyChanged(nameof(ShowsStateEffort));
        OnPropertyChanged(nameof(HelpText));
    }

    private static string FirstElement(string word) => FirstElements(word, 1);

    /// <summary>
    /// Walks text elements rather than chars, so a letter with a combining mark or a surrogate pair
    /// stays whole; a shorter word yields what it has.
    /// </summary>
    private static string FirstElements(string word, int count)
    {
        var elements = StringInfo.GetTextElementEnumerator(word);
        var result = new StringBuilder();
        for (var i = 0; i < count && elements.MoveNext(); i++)
        {
            result.Append(elements.GetTextElement());
        }

        return result.ToString();
    }

    partial void OnIsCollapsedChanged(bool value) => NotifyState();

    /// <summary>
    /// Each item's automation id depends on the group's chosen flag, so the items are told as well.
    /// </summary>
    partial void OnIsChosenChanged(bool value)
    {
        OnPropertyChanged(nameof(AutomationId));
        foreach (var item in Items)
        {
            item.ChosenChanged();
        }
    }

    partial void OnWorkChanged(EffortLedgerViewModel? value) => NotifyState();
}
