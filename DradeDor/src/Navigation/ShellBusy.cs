/*
 * The footer's busy line: true while any tracked work is going in this window.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Navigation;

/// <summary>Whether the window is busy, for the thin working bar along its top.</summary>
public sealed class ShellBusy : ObservableObject, IDisposable
{
    private readonly IWorkInProgress _work;

    public ShellBusy(IWorkInProgress work)
    {
        ArgumentNullException.ThrowIfNull(work);
        _work = work;
        _work.PropertyChanged += OnWorkChanged;
    }

    /// <summary>True while anything but a report is going.</summary>
    public bool IsBusy => _work.Working.Any(item => !item.IsReport);

    private void OnWorkChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or nameof(IWorkInProgress.Working))
        {
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    public void Dispose() => _work.PropertyChanged -= OnWorkChanged;
}
