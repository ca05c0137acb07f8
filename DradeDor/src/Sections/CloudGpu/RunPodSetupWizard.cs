/*
 * Turns the key store's state into the four setup plans the screen shows, in wizard order. Build
 * reads whether the account and run keys are held and whether the store reports the setup
 * complete. It pairs each of four fixed plans with one of those tests, then marks the first plan
 * not yet done as current. Both the account plan and the credit plan count as done once the
 * account key is held. The keys plan needs both keys, and the check plan follows only the store's
 * completion flag. IsConfigured returns that same flag, so it agrees with the last plan's done
 * mark.
 */
using System.Collections.Generic;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.CloudGpu;
/// <summary>
///     The RunPod setup as four plans, which the screen chooses between rather than reading down.
/// </summary>
/// <remarks>
///     A plan is one step, one button and one thing to do; the current plan is the first one not
///     yet done, and once every plan is done none is current.
/// </remarks>
public static class RunPodSetupWizard
{
    /// <summary>
    ///     True once the store reports the setup complete
    ///     (<see cref="IProviderKeyStore.IsSetupComplete" />).
    /// </summary>
    public static bool IsConfigured(
        IProviderKeyStore store,
        ICloudStorageChoiceStore? cloudStorage = null,
        CloudStorageChoice? selectedChoice = null)
    {
        // This is the same store flag that Build uses to mark the check plan done.
        return store.IsSetupComplete;
    }

    /// <summary>Every plan in wizard order: where a paying run is set up by hand, and what is checked once the keys are in.</summary>
    public static IReadOnlyList<RunPodWizardStepViewModel> Build(
        IProviderKeyStore store,
        ICloudStorageChoiceStore? cloudStorage = null,
        CloudStorageChoice? selectedChoice = null)
    {
        // Only IsSet is used from each presence, so a plan counts as done because a key is stored,
        // not because the key has been tried.
        var account = store.Presence(ProviderKeyKind.Provisioning);
        var run = store.Presence(ProviderKeyKind.Restricted);
        // Only the account and run keys are tested here, so the S3 pair does not hold the keys
        // plan back.
        var keysIn = account.IsSet && run.IsSet;
        // This is taken from the store as it stands, not worked out from keysIn, so this code does
        // not tie the check plan's done mark to the first three plans.
        var complete = store.IsSetupComplete;

        (string Title, string Detail, bool IsComplete, string? LinkLabel, string? LinkUrl)[] steps = new[]
        {
            (
                "Create a RunPod account",
                "Sign up at runpod.io. Calletec connects to an account you own; it does not create one for you.",
                account.IsSet,
                "Open RunPod sign-up",
                "https://www.runpod.io/console/signup"
            ),
            (
                "Add credit to the account",
                "A rented run bills your RunPod balance while the card is working. Add credit in RunPod's billing settings before the first sitting.",
                account.IsSet,
                "Open RunPod billing",
                "https://www.runpod.io/console/user/billing"
            ),
            (
                "Paste the keys",
                "Open RunPod key settings once and create two keys. The account key has All permissions. "
                + "The run key has Restricted permissions: Read and Write on api.runpod.ai, None on every other RunPod API. "
                + "Read Only cannot submit work. Paste both under RunPod keys on this screen; only a fingerprint is shown once a key is stored. "
                + "The S3 key pair, under RunPod keys too, is needed before the first rented training run.",
                keysIn,
                "Open RunPod key settings",
                "https://www.runpod.io/console/user/settings"
            ),
            (
                "Check the setup in Cloud GPU",
                "Once all three keys are in, Cloud GPU checks the setup by itself the first time you open it after Calletec starts. "
                + "Calletec creates the two endpoints a rented run uses, calletec-training and calletec-rendering, "
                + "on your account at zero workers, which costs nothing, or reuses them when they are already there. "
                + "It then tries the run key on each and says what a rented run would find.",
                complete,
                null,
                null
            ),
        };

        // There is one view per plan, in the same order as the steps array.
        var views = new RunPodWizardStepViewModel[steps.Length];
        // Null means no plan is current, which is the case when all four are done.
        int? current = null;

        for (var i = 0; i < steps.Length; i++)
        {
            // The null guard keeps the first plan not yet done. For example, with the account key
            // held, no run key and the setup not complete, the flags are true, true, false, false,
            // so current becomes 2 and "Paste the keys" is current, shown as number 3.
            if (!steps[i].IsComplete && current is null)
            {
                current = i;
            }
        }

        // When current is null, the lifted comparison i == current is false for every plan, so no
        // view is marked current.
        for (var i = 0; i < steps.Length; i++)
        {
            // The tuple is unpacked by position, so its fields must stay in the order the
            // constructor takes them.
            var (title, detail, isComplete, linkLabel, linkUrl) = steps[i];
            // Number is one-based for the screen, while current stays a zero-based index.
            // isStorageChoiceStep is left at its default, so no plan built here draws a storage
            // choice.
            views[i] = new RunPodWizardStepViewModel(
                i + 1,
                title,
                detail,
                isComplete,
                i == current,
                linkLabel,
                linkUrl
            );
        }

        return views;
    }
}
