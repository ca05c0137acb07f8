/*
 * The Calletec Cloud account's home region, read once when asked and kept: null until the reader
 * answers, or when there is no reader. The answer is posted to the UI thread and raised as a
 * change of Current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Navigation;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Where the account's Calletec Cloud jobs run.</summary>
public sealed class CloudHomeRegionSource : ObservableObject
{
    private readonly ICalletecCloudHomeRegionReader? _reader;
    private readonly IUiDispatcher? _dispatcher;
    private CloudHomeRegion? _current;

    public CloudHomeRegionSource(ICalletecCloudHomeRegionReader? reader, IUiDispatcher? dispatcher)
    {
        _reader = reader;
        _dispatcher = dispatcher;
    }

    /// <summary>The home region, or null while it is not known.</summary>
    public CloudHomeRegion? Current => _current;

    /// <summary>Asks the reader again; a reader that fails leaves the region as it was.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (_reader is null)
            return;
        CloudHomeRegion? read;
        try
        {
            read = await _reader.TryReadHomeRegionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return;
        }
        void Apply()
        {
            if (_current == read)
                return;
            _current = read;
            OnPropertyChanged(nameof(Current));
        }
        if (_dispatcher is null || _dispatcher.CheckAccess())
            Apply();
        else
            _dispatcher.Post(Apply);
    }
}
