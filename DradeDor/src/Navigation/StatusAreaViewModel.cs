/*
 * The shell's status area: short toasts that tell the owner what just happened. Post adds one at
 * the end; the oldest go once more than MaxToasts are showing, and the owner can dismiss any.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Navigation;

/// <summary>How a toast reads: plain news, a good outcome, a warning, an error, or a heading line.</summary>
public enum ToastSeverity
{
    Info,
    Success,
    Warn,
    Error,
    Title,
}

/// <summary>One toast in the status area.</summary>
public sealed partial class ToastViewModel : ObservableObject
{
    private readonly Action<ToastViewModel> _dismiss;

    internal ToastViewModel(string message, ToastSeverity severity, Action<ToastViewModel> dismiss)
    {
        Message = message;
        Severity = severity;
        _dismiss = dismiss;
    }

    /// <summary>The sentence shown.</summary>
    public string Message { get; }

    public ToastSeverity Severity { get; }

    public bool IsWarn => Severity == ToastSeverity.Warn;

    public bool IsError => Severity == ToastSeverity.Error;

    /// <summary>Takes this toast down.</summary>
    [RelayCommand]
    private void Dismiss() => _dismiss(this);
}

/// <summary>The status area every screen posts its short news to.</summary>
public sealed partial class StatusAreaViewModel : ObservableObject
{
    /// <summary>The most toasts shown at once; posting another takes the oldest down.</summary>
    public const int MaxToasts = 3;

    /// <summary>The toasts showing, oldest first.</summary>
    public ObservableCollection<ToastViewModel> Toasts { get; } = [];

    /// <summary>The newest toast, or null when none shows.</summary>
    public ToastViewModel? Latest => Toasts.Count == 0 ? null : Toasts[^1];

    /// <summary>Shows <paramref name="message"/> as a toast of the given severity.</summary>
    public ToastViewModel Post(string message, ToastSeverity severity = ToastSeverity.Info)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        var toast = new ToastViewModel(message, severity, Dismiss);
        Toasts.Add(toast);
        while (Toasts.Count > MaxToasts)
        {
            Toasts.RemoveAt(0);
        }
        OnPropertyChanged(nameof(Latest));
        return toast;
    }

    /// <summary>Takes <paramref name="toast"/> down; one already gone is ignored.</summary>
    public void Dismiss(ToastViewModel toast)
    {
        if (toast is not null && Toasts.Remove(toast))
        {
            OnPropertyChanged(nameof(Latest));
        }
    }

    /// <summary>Takes every toast down.</summary>
    public void Clear()
    {
        Toasts.Clear();
        OnPropertyChanged(nameof(Latest));
    }
}
