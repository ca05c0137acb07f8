/*
 * The user's render-session settings: how long the session's store is kept, and how long the
 * card is kept ready after a frame. The warm window becomes the rendering endpoint's idle timeout.
 */
namespace Calletec.Infrastructure.RunPod;

public sealed record RenderSessionSettings(RenderStoreLife StoreLife, RenderCardWarmWindow WarmWindow)
{
    public static RenderSessionSettings Default { get; } =
        new(RenderStoreLife.UntilCalletecCloses, RenderCardWarmWindow.None);

    /// <summary>How long the card is kept ready after a frame.</summary>
    public TimeSpan WarmWindowSpan => WarmWindow switch
    {
        RenderCardWarmWindow.TwoMinutes => TimeSpan.FromMinutes(2),
        RenderCardWarmWindow.FiveMinutes => TimeSpan.FromMinutes(5),
        RenderCardWarmWindow.FifteenMinutes => TimeSpan.FromMinutes(15),
        _ => TimeSpan.Zero,
    };

    /// <summary>The rendering endpoint's idle timeout in seconds; null when no window is kept.</summary>
    public int? IdleTimeoutSeconds => WarmWindowSpan > TimeSpan.Zero ? (int)WarmWindowSpan.TotalSeconds : null;
}

public interface IRenderSessionSettingsStore
{
    /// <summary>The settings; the defaults when none are saved.</summary>
    RenderSessionSettings Settings { get; set; }

    /// <summary>Saves the settings; false when they could not be written.</summary>
    bool TrySetSettings(RenderSessionSettings value);
}
