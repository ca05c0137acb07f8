/*
 * The entries a likeness group can list on the rail, in the order they are laid out.
 */
namespace DradeDor.Sections.Work;

/// <summary>What one entry under a likeness group opens.</summary>
public enum LikenessItemKind
{
    /// <summary>The Training screen, for the likeness whose run it holds.</summary>
    Training,
    /// <summary>The Scenes screen.</summary>
    Scenes,
    /// <summary>The likeness's voice.</summary>
    Voice,
    /// <summary>Adding a voice to the likeness.</summary>
    AddVoice,
    /// <summary>Adding pictures to the likeness.</summary>
    AddPictures,
}
