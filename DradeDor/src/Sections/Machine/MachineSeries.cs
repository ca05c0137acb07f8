/*
 * Keeps one live reading with a bounded history for its picture. Update sets the figure and the
 * clamped share, then appends the share to a private list trimmed to the last HistoryLength
 * values. Each change publishes a fresh array as History, so bound views get a new reference and
 * never see the list change under them. ClearHistory empties both the list and the snapshot. Both
 * methods raise HasHistory and HasNonZeroHistory by hand, since those read the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.Machine;

/// <summary>
/// One measured reading: its share, its figure, and the recent shares
/// for its picture.
/// </summary>
public sealed class MachineSeries : ObservableObject
{
    /// <summary>The most readings <see cref="History"/> keeps.</summary>
    public const int HistoryLength = 60;

    /// <summary>
    /// The working history; only copies of it are handed out.
    /// </summary>
    private readonly List<double> _history = [];

    private double _share;
    private string _figureText = "—";
    /// <summary>
    /// What History returns; it is replaced whole and never changed in place.
    /// </summary>
    private IReadOnlyList<double> _historySnapshot = [];

    /// <summary>Names the reading and the suffix of its scale.</summary>
    public MachineSeries(string label, string scaleSuffix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(scaleSuffix);

        Label = label;
        ScaleSuffix = scaleSuffix;
    }

    /// <summary>What this reading is called beside its figure.</summary>
    public string Label { get; }

    /// <summary>The suffix written after the reading's scale.</summary>
    public string ScaleSuffix { get; }

    public double Share
    {
        get => _share;
        private set => SetProperty(ref _share, value);
    }

    public string FigureText
    {
        get => _figureText;
        private set => SetProperty(ref _figureText, value);
    }

    /// <summary>
    /// The recent shares in order, at most <see cref="HistoryLength"/> of
    /// them, for the reading's picture.
    /// </summary>
    public IReadOnlyList<double> History
    {
        get => _historySnapshot;
        private set => SetProperty(ref _historySnapshot, value);
    }

    /// <summary>Whether <see cref="History"/> holds any reading to draw a picture from.</summary>
    public bool HasHistory => _historySnapshot.Count > 0;

    /// <summary>
    /// Whether <see cref="History"/> holds a reading above zero.
    /// </summary>
    public bool HasNonZeroHistory
    {
        get
        {
            foreach (double point in _historySnapshot)
            {
                if (point > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Drops the recorded readings and the picture; the current share and
    /// figure stay. No-op on an empty series.
    /// </summary>
    public void ClearHistory()
    {
        // When there is nothing to clear, no change events are raised at all.
        if (_history.Count == 0)
        {
            return;
        }

        _history.Clear();
        History = [];
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(HasNonZeroHistory));
    }

    /// <summary>
    /// Presents one reading: the share, clamped to 0–100, and its figure.
    /// With no share the gauge drops to zero and nothing is recorded.
    /// </summary>
    public void Update(double? share, string figureText)
    {
        // The figure is required, and it is updated even when the share is missing.
        ArgumentException.ThrowIfNullOrWhiteSpace(figureText);
        FigureText = figureText;
        if (share is not { } value)
        {
            // A missing share shows zero but is not recorded, so gaps never enter the history.
            Share = 0;
            return;
        }

        // Out-of-range shares are clamped before they are stored: 120 becomes 100 and -5 becomes
        // 0.
        Share = Math.Clamp(value, 0, 100);
        _history.Add(Share);
        // Once past the limit, only the newest HistoryLength shares stay, so the 61st reading
        // drops the oldest.
        if (_history.Count > HistoryLength)
        {
            _history.RemoveRange(0, _history.Count - HistoryLength);
        }

        // A new array each time means SetProperty sees a different reference and raises the
        // change.
        History = _history.ToArray();
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(HasNonZeroHistory));
    }
}
