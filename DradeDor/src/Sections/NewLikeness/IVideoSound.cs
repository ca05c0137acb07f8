/*
 * Whether a video carries a sound track, so a recording or video that brought photographs can
 * also offer its voice.
 */
namespace DradeDor.Sections.NewLikeness;

/// <summary>Reads whether a video has sound.</summary>
public interface IVideoSound
{
    public bool HasSound(string path);
}
