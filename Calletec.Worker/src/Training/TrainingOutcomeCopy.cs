/*
 * Holds the sentences shown when training fails or stops. Each ending has a local form and a
 * rented-card form. RentedEnding closes every rented form with the deletion of the store and the
 * charge. Local forms close with what was kept and that nothing left the machine. Session endings
 * add that completed hours are saved.
 */
using Calletec.Infrastructure.Hardware;

namespace Calletec.Worker.Training;

/// <summary>
/// The sentences a training run that failed or stopped shows, one for each ending and for each
/// place the run took place.
/// </summary>
public static class TrainingOutcomeCopy
{
    public const string DatasetHoldsThePhotographs = "Training did not start because its work folder is where this likeness's photographs are kept, and preparing them would have deleted them. Nothing was deleted. Choose another work folder.";

    public const string DatasetHoldsOtherFiles = "Training did not start because its work folder holds photographs or captions Calletec did not put there. Nothing was deleted. Move them out of the work folder's dataset folder, or choose another work folder.";

    public const string RenderToolsIncomplete = "Training did not start, because the render tools on this computer are incomplete. Calletec needs them for your first pictures. Repair them in Settings, then train again. Nothing has been changed.";

    private const string Diverged = "Training stopped because its learning went wrong and could not recover.";

    private const string RentedDiverged = "Training stopped on the rented card because its learning went wrong and could not recover.";

    private const string Broken = "Training finished, but the version it saved is broken, so it was not kept.";

    private const string RentedBroken = "Training finished on the rented card, but the version it saved is broken, so it was not brought back.";

    private const string NoVersion = "Training ended without saving a version, so there is nothing to keep.";

    private const string RentedNoVersion = "Training ended on the rented card without saving a version.";

    private const string UnreadOutput = "Training stopped because Calletec could not read what the trainer reported.";

    private const string RentedUnreadOutput = "Training stopped on the rented card because Calletec could not read what the trainer reported.";

    /// <summary>
    /// Shared by the broken, no-version and unread endings; the diverged ending words its local
    /// close itself.
    /// </summary>
    private const string NothingLeft = "Nothing left this machine.";

    private const string HoursKept = "Every hour already completed is saved, and nothing left this machine.";

    /// <summary>
    /// Any value other than RentedCard gets the local sentence, so a new TrainingPlace reads as
    /// local until it has its own branch.
    /// </summary>
    public static string DivergedMessage(TrainingPlace place) => place == TrainingPlace.RentedCard
        ? RentedEnding(RentedDiverged)
        : Diverged + " Any version saved before that is kept, and nothing left this machine. You can start it again.";

    public static string BrokenVersionMessage(TrainingPlace place) => place == TrainingPlace.RentedCard
        ? RentedEnding(RentedBroken)
        : Broken + " " + NothingLeft + " You can start it again.";

    public static string NoVersionMessage(TrainingPlace place) => place == TrainingPlace.RentedCard
        ? RentedEnding(RentedNoVersion)
        : NoVersion + " " + NothingLeft + " You can start it again.";

    public static string UnreadOutputMessage(TrainingPlace place) => place == TrainingPlace.RentedCard
        ? RentedEnding(RentedUnreadOutput)
        : UnreadOutput + " " + NothingLeft + " You can start it again.";

    public static string SessionEndedMessage(SessionEndReason reason)
    {
        // Any reason other than SignOut or CloseForUpdate, including values added later, reads as a
        // shutdown or restart.
        var opening = reason switch
        {
            SessionEndReason.SignOut => "Training stopped because you signed out of Windows.",
            SessionEndReason.CloseForUpdate => "Training stopped because Windows asked Calletec to close for an update.",
            _ => "Training stopped because Windows shut down or restarted.",
        };
        // Unlike the other endings, a session ending uses HoursKept instead of NothingLeft.
        return opening + " " + HoursKept + " You can start it again.";
    }

    /// <summary>Every sentence this class says, for the test that holds them all to one voice.</summary>
    public static IEnumerable<string> Every()
    {
        // Yields the four place-dependent messages for each TrainingPlace value, so a new place is
        // covered without changes here.
        foreach (var place in Enum.GetValues<TrainingPlace>())
        {
            yield return DivergedMessage(place);
            yield return BrokenVersionMessage(place);
            yield return NoVersionMessage(place);
            yield return UnreadOutputMessage(place);
        }

        // Every SessionEndReason gives one sentence, including those that fall to the default
        // branch.
        foreach (var reason in Enum.GetValues<SessionEndReason>())
        {
            yield return SessionEndedMessage(reason);
        }

        // The three public constants come last, as they have no rented form.
        yield return DatasetHoldsThePhotographs;
        yield return DatasetHoldsOtherFiles;
        yield return RenderToolsIncomplete;
    }

    /// <summary>
    /// Every rented message ends with these same store, charge and restart sentences.
    /// </summary>
    private static string RentedEnding(string opening) =>
        opening + " The store, and your photographs on it, existed only for the length of the run and are deleted with it. Only the minutes the card ran were charged. You can start it again.";
}
