/*
 * Keeps the owner's preferences in settings/settings.json under the app data root. The file is
 * read once, lazily; each change rewrites the whole file through a temporary file and a move, so a
 * failed write leaves the old file whole. A missing or unreadable file reads as the defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DradeDor.Notifications;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Sections.Settings;

/// <summary>The <see cref="ISettingsStore"/> kept as JSON under the app data root.</summary>
public sealed partial class JsonSettingsStore : ISettingsStore
{
    internal const string FileName = "settings.json";

    /// <summary>The bandwidth share before the owner moved the slider.</summary>
    internal const int DefaultBandwidthPercent = 100;

    /// <summary>The navigation pane's width before the owner dragged it.</summary>
    internal const double DefaultNavPaneWidth = 260;

    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    private readonly Lock _gate = new();
    private PersistedSettings? _current;

    public JsonSettingsStore(IAppDataPaths paths)
        : this(FileFor((paths ?? throw new ArgumentNullException(nameof(paths))).Root))
    {
    }

    internal JsonSettingsStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>The settings file under the data root <paramref name="root"/>.</summary>
    public static string FileFor(string root) => Path.Combine(root, "settings", FileName);

    /// <summary>
    /// The crash-report consent recorded under <paramref name="root"/>, read before any service
    /// exists; false when nothing is recorded.
    /// </summary>
    public static bool ReadCrashReportsConsent(string root) => Read(FileFor(root)).CrashReportsConsent;

    public bool CrashReportsConsent
    {
        get => Current.CrashReportsConsent;
        set => Change(s => s with { CrashReportsConsent = value });
    }

    public int DownloadBandwidthPercent
    {
        get => Current.DownloadBandwidthPercent is int percent and >= 1 and <= 100 ? percent : DefaultBandwidthPercent;
        set => Change(s => s with { DownloadBandwidthPercent = Math.Clamp(value, 1, 100) });
    }

    public double NavPaneWidth
    {
        get => Current.NavPaneWidth is double width and > 0 ? width : DefaultNavPaneWidth;
        set => Change(s => s with { NavPaneWidth = value });
    }

    public int? GalleryTileSize
    {
        get => Current.GalleryTileSize;
        set => Change(s => s with { GalleryTileSize = value });
    }

    public IReadOnlyList<string> CollapsedLikenesses
    {
        get => Current.CollapsedLikenesses ?? [];
        set => Change(s => s with { CollapsedLikenesses = [.. value ?? []] });
    }

    public EmailNotificationSettings EmailNotifications
    {
        get => Current.EmailNotifications ?? EmailNotificationSettings.Off;
        set => Change(s => s with { EmailNotifications = value });
    }

    public bool IsFeatureOn(string feature)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        return Current.Features is { } features && features.TryGetValue(feature, out var on)
            ? on
            : ISettingsStore.FeatureOnByDefault(feature);
    }

    public void SetFeatureOn(string feature, bool on)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        Change(s => s with
        {
            Features = new Dictionary<string, bool>(s.Features ?? new Dictionary<string, bool>(), StringComparer.Ordinal)
            {
                [feature] = on,
            },
        });
    }

    private PersistedSettings Current
    {
        get
        {
            lock (_gate)
            {
                return _current ??= Read(_path);
            }
        }
    }

    /// <summary>Writes the changed settings first; the cache takes them only once they are on disk.</summary>
    private void Change(Func<PersistedSettings, PersistedSettings> change)
    {
        lock (_gate)
        {
            var next = change(_current ??= Read(_path));
            Write(_path, next);
            _current = next;
        }
    }

    private static PersistedSettings Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PersistedSettings>(File.ReadAllText(path), Options) ?? new PersistedSettings()
                : new PersistedSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new PersistedSettings();
        }
    }

    private static void Write(string path, PersistedSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>The file's shape.</summary>
    internal sealed record PersistedSettings
    {
        [JsonPropertyName("crashReportsConsent")]
        public bool CrashReportsConsent { get; init; }

        [JsonPropertyName("downloadBandwidthPercent")]
        public int? DownloadBandwidthPercent { get; init; }

        [JsonPropertyName("navPaneWidth")]
        public double? NavPaneWidth { get; init; }

        [JsonPropertyName("galleryTileSize")]
        public int? GalleryTileSize { get; init; }

        [JsonPropertyName("collapsedLikenesses")]
        public string[]? CollapsedLikenesses { get; init; }

        [JsonPropertyName("features")]
        public Dictionary<string, bool>? Features { get; init; }

        [JsonPropertyName("emailNotifications")]
        public EmailNotificationSettings? EmailNotifications { get; init; }
    }
}
