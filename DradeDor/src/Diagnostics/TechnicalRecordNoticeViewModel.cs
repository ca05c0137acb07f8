/*
 * The notice under a stopped or refused run that a technical record was written: the record's
 * path, when it was noted, and two ways to it (open its folder, copy its path). Setting Path shows
 * the notice; Clear hides it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Licensing;
using DradeDor.Navigation;

namespace DradeDor.Diagnostics;

public sealed class TechnicalRecordNoticeViewModel : ObservableObject, IDisposable
{
    private readonly TimeProvider _clock;
    private readonly ILinkLauncher? _links;
    private readonly ITextClipboard? _clipboard;
    private readonly IUiDispatcher? _dispatcher;
    private readonly RelayCommand _openFolder;
    private readonly AsyncRelayCommand _copyPath;
    private string? _path;
    private DateTimeOffset? _notedAt;
    private bool _copied;
    private bool _disposed;

    public TechnicalRecordNoticeViewModel(
        TimeProvider clock,
        ILinkLauncher? links = null,
        ITextClipboard? clipboard = null,
        IUiDispatcher? dispatcher = null)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _links = links;
        _clipboard = clipboard;
        _dispatcher = dispatcher;
        _openFolder = new RelayCommand(OpenFolder, () => HasRecord && _links is not null);
        _copyPath = new AsyncRelayCommand(CopyPathAsync, () => HasRecord && _clipboard is not null);
    }

    /// <summary>The record's file, or null when none was written.</summary>
    public string? Path
    {
        get => _path;
        set
        {
            if (!SetProperty(ref _path, string.IsNullOrWhiteSpace(value) ? null : value))
                return;
            _notedAt = _path is null ? null : _clock.GetLocalNow();
            Copied = false;
            OnPropertyChanged(nameof(HasRecord));
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(NotedAt));
            _openFolder.NotifyCanExecuteChanged();
            _copyPath.NotifyCanExecuteChanged();
        }
    }

    public bool HasRecord => _path is not null;

    public string? FileName => _path is null ? null : System.IO.Path.GetFileName(_path);

    public DateTimeOffset? NotedAt => _notedAt;

    /// <summary>True once the path was put on the clipboard, until the record changes.</summary>
    public bool Copied
    {
        get => _copied;
        private set => SetProperty(ref _copied, value);
    }

    public IRelayCommand OpenFolderCommand => _openFolder;

    public IAsyncRelayCommand CopyPathCommand => _copyPath;

    public void Clear() => Path = null;

    public void Dispose() => _disposed = true;

    private void OpenFolder()
    {
        if (_path is null || _links is null || System.IO.Path.GetDirectoryName(_path) is not { Length: > 0 } folder)
            return;
        _links.Open(new Uri(folder));
    }

    private async Task CopyPathAsync()
    {
        if (_path is not { } path || _clipboard is null)
            return;
        var copied = await _clipboard.SetTextAsync(path).ConfigureAwait(false);
        void Show()
        {
            if (!_disposed && string.Equals(_path, path, StringComparison.Ordinal))
                Copied = copied;
        }
        if (_dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            dispatcher.Post(Show);
        else
            Show();
    }
}
