/*
 * What the rail asks of the screens when a likeness group is renamed or deleted: the screen that
 * owns the likeness puts the question, and a refusal is told to the owner.
 */
namespace DradeDor.Sections.Work;

/// <summary>Rename and delete as the rail's groups hand them to the screens.</summary>
public interface ILikenessGroupActions
{
    /// <summary>Begins renaming the chosen likeness on Scenes; false when that cannot be asked now.</summary>
    bool RenameOnScenes();

    /// <summary>Asks for the likeness's name on the photographs screen; false when that cannot be asked now.</summary>
    bool RenameOnPhotographs();

    /// <summary>Asks on Scenes to delete the chosen likeness; false when that cannot be asked now.</summary>
    bool DeleteOnScenes();

    /// <summary>Asks on the photographs screen to delete this likeness; false when that cannot be asked now.</summary>
    bool DeleteOnPhotographs(string likenessId, string name);

    /// <summary>Tells the owner why the action was refused.</summary>
    void Refuse(string heading, string body);
}
