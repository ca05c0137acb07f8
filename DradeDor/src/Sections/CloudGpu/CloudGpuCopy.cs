/*
 * Holds the fixed English wording for the cloud GPU setup screen and its settings row, plus small
 * builders that choose singular or plural wording from a count or a list, wrap a message from the
 * service in brackets, and turn store-life and warm-window choices into menu labels. Constants are
 * plain text that the screen reads as they stand. The builders format numbers with the invariant
 * culture, so a figure reads the same whatever the machine's locale. Several builders hand the
 * whole sentence to RunPod-side copy classes, so the screen reads all of its wording from this one
 * class.
 */
using System;
using System.Collections.Generic;
using Calletec.Infrastructure.RunPod;

namespace DradeDor.Sections.CloudGpu
{
    // What the Cloud GPU screen says to the owner about RunPod, kept in one place. RunPod's own names
    // stay, because they are RunPod's: endpoint, template, network volume, network storage.
    public static class CloudGpuCopy
    {
        public const string Intro = "Calletec drives a GPU you rent in a cloud account you own. Keys for an owner account stay on this computer; Hostinger connects through OAuth in Settings. Calletec never hosts or resells compute.";

        public const string PreparingOptInTitle = "Set up cloud GPU";
        public const string PreparingOptInDetail = "Work through the cloud GPU setup steps below so you can rent a GPU when you train. An owner account uses keys on this screen; Hostinger uses OAuth in Settings. Your graphics card stays available. You choose local or rented when you start work.";
        public const string PreparingConfigured = "Cloud GPU is set up. You choose local or rented when you start work.";

        /// <summary>
        /// The Step constants come in title and detail pairs, and each detail is read under the
        /// title of the same name. StepPasteKeys and StepCheckSetup each have two detail wordings,
        /// the plain one and a Core one, and the caller chooses which one to show.
        /// </summary>
        public const string WizardHeading = "Set up RunPod in order";
        public const string WizardLead = "Account, credit and keys here, then a check in Cloud GPU. The check creates the two endpoints a rented run uses at zero workers, which costs nothing, and tries the run key on each, so a key that cannot submit work is found there and not at the first run. The S3 key pair is needed before the first rented training run: it carries your photographs to the card and your likeness back. Cloud storage waits until you collect work from a rented sitting.";
        public const string StepCreateAccount = "Create a RunPod account";
        public const string StepCreateAccountDetail = "Sign up at runpod.io. Calletec connects to an account you own; it does not create one for you.";
        public const string StepAddCredit = "Add credit to the account";
        public const string StepAddCreditDetail = "A rented run bills your RunPod balance while the card is working. Add credit in RunPod's billing settings before the first sitting.";
        public const string StepCreateProvisioningKey = "Create an account key";
        public const string StepCreateProvisioningKeyDetail = "In RunPod's key settings, create a key with All permissions. Calletec keeps it on this computer so it can create the two endpoints and raise one when a run needs it.";
        public const string StepCreateRestrictedKey = "Create a run key";
        public const string StepCreateRestrictedKeyDetail = "Create a second key with Restricted permissions: Read and Write on api.runpod.ai, None on every other RunPod API. Read Only cannot submit work. A rented run submits work with this key only.";
        public const string StepCreateS3Key = "Create an S3 key pair";
        public const string StepCreateS3KeyDetail = "Create S3-compatible credentials in RunPod. Calletec uses them to carry your photographs to the rented card and your likeness back, through a small store it creates for each run, one that exists only for the length of the run and is deleted when your likeness has arrived.";
        public const string StepChooseStorage = "Choose cloud run storage";
        public const string StepChooseStorageDetail = "Pick whether to keep a disk on your RunPod account or download the base models at the start of every sitting. Nothing is created on your account until you choose.";
        public const string StepPasteKeys = "Paste the keys";
        public const string StepPasteKeysDetail = "Open RunPod key settings once, create the three keys there, then paste each below. Only a fingerprint is shown after each one is stored.";
        public const string StepPasteKeysDetailCore = "Open RunPod key settings once and create two keys. The account key has All permissions. The run key has Restricted permissions: Read and Write on api.runpod.ai, None on every other RunPod API. Read Only cannot submit work. Paste both under RunPod keys on this screen; only a fingerprint is shown once a key is stored. The S3 key pair, under RunPod keys too, is needed before the first rented training run.";
        public const string AccountKeyCannotManageEndpoints = "Your RunPod account key cannot manage endpoints. In RunPod, give it All permissions.";
        public const string AccountKeyNotRecognised = "Your RunPod account key was not recognised. Paste a current one under RunPod keys.";
        public const string StepCheckSetup = "Check the setup in Cloud GPU";
        public const string StepCheckSetupDetail = "Press Check the rented setup once all three keys are set. Calletec creates the two endpoints at zero workers, which costs nothing, tries the run key on each, and reports what a rented run would find.";
        public const string StepCheckSetupDetailCore = "Once all three keys are in, Cloud GPU checks the setup by itself the first time you open it after Calletec starts. Calletec creates the two endpoints a rented run uses, calletec-training and calletec-rendering, on your account at zero workers, which costs nothing, or reuses them when they are already there. It then tries the run key on each and says what a rented run would find.";
        public const string DeferredCollectLead = "Cloud run storage can wait until the first time you collect work from a rented sitting. The S3 key pair is needed before the first rented training run.";
        /// <summary>
        /// Each Open label is paired with the URL constant directly beneath it, the address that
        /// the button with that label opens.
        /// </summary>
        public const string OpenSignup = "Open RunPod sign-up";
        public const string SignupUrl = "https://www.runpod.io/console/signup";
        public const string OpenBilling = "Open RunPod billing";
        public const string BillingUrl = "https://www.runpod.io/console/user/billing";
        public const string OpenKeys = "Open RunPod key settings";
        public const string KeysUrl = "https://www.runpod.io/console/user/settings";

        public const string TrainingGpuHeading = "Cards for training";
        public const string TrainingGpuLead = "These are the Serverless cards RunPod offers for your likeness at its training resolution. Cards that would swap blocks are listed but cannot be chosen. The rate and the stock beside each card are RunPod's own figures from the last minute. Stock moves by the hour, so a card with none free stays open to choose.";
        /// <summary>
        /// The stock words run from most free to none, with StockUnknown for a card whose stock was
        /// not read. They are kept apart from NoRate, the dash shown where no rate is known.
        /// </summary>
        public const string StockHigh = "Plenty free";
        public const string StockMedium = "Some free";
        public const string StockLow = "Few free";
        public const string StockNone = "None free right now";
        public const string StockUnknown = "Stock not known";
        public const string NoRate = "—";

        /// <summary>
        /// Two different empty states: keys not connected, here, versus connected but with nothing
        /// eligible offered, below. Keeping them apart tells the owner whether the fix is on this
        /// screen or on the account.
        /// </summary>
        public const string TrainingGpuAccountNotConnected = "Connect RunPod keys above before Calletec can read which cards are offered.";

        public const string TrainingGpuEmptyCatalogue = "RunPod returned no eligible Serverless cards for this account right now.";

        // ---- The store for a rented run and its controls ---------------------------------------
        public const string StoreHeading = "Store for a rented run";
        /// <summary>
        /// The store size is written into this text, while StoreLeftover builds the same number
        /// separately, so a change to the size has to be made in both places.
        /// </summary>
        public const string StoreSentence = "Calletec uses a small RunPod store (10 GB, under a cent per run) in your own RunPod account, only for the length of the run. It is deleted when your likeness has arrived.";
        public const string StoreNotReadYet = "Reading your RunPod account.";
        public const string StoreNone = "No store of Calletec's is on your RunPod account right now. A run's store is one that exists only for the length of the run and is deleted when your likeness has arrived.";
        public const string DeleteStore = "Delete the store";
        public const string StoreJournalUnreadable = "The job journal could not be read, so Calletec is not listing anything as left behind.";
        public const string StoreLifeQuestion = "Keep the store after a render";
        public const string StoreLifeUntilCalletecCloses = "until I close Calletec";
        public const string StoreLifeUntilDeleted = "until I delete it";
        public const string WarmWindowQuestion = "Keep the card ready after a frame";
        public const string WarmWindowNone = "no";
        public const string WarmWindowSentence = "A ready card is billed while it waits. A cold one costs about a 5-minute queue and a 4-minute model fetch before its next frame.";

        public const string StandingStoreQuestion = "Keep the model on RunPod between runs";
        public const string StandingTurnOffHeading = "Delete the model copy from RunPod?";
        public const string StandingTurnOffConfirm = "Delete it from RunPod";
        public const string StandingTurnOffCancel = "Leave it on";
        public const string StandingStoreMaking = "Making the store for your model";
        public const string StandingStoreDeleting = "Deleting the store for your model";

        public const string SettingsHeading = "Cloud GPU";
        public const string SettingsRowTitle = "RunPod cloud GPU";
        public const string SettingsOpenSetup = "Open Cloud GPU";
        public const string SettingsConfigured = "Opens the Cloud GPU screen. RunPod setup is complete there; choose local or rented when you start training or rendering.";
        public const string SettingsNotConfigured = "Opens the Cloud GPU screen to rent a GPU in a cloud account you own. This is not a card in this machine.";

        /// <summary>
        /// Only a count above one gets the numbered plural, for example 3 gives "Delete the 3
        /// stores". A count of one, zero or below falls back to DeleteStore, so the button never
        /// reads "Delete the 0 stores".
        /// </summary>
        public static string DeleteStores(int count)
        {
            return count > 1 ? "Delete the " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " stores" : DeleteStore;
        }

        /// <summary>
        /// Reuses the button wording so the question and the button always agree; 2 gives "Delete
        /// the 2 stores?" and 1 gives "Delete the store?".
        /// </summary>
        public static string DeleteStoresAskHeading(int count)
        {
            return DeleteStores(count) + "?";
        }

        /// <summary>
        /// Same above-one threshold as DeleteStores, so the heading, the body and the answers below
        /// all switch to plural at the same count.
        /// </summary>
        public static string DeleteStoresAskBody(int count)
        {
            return count > 1
                ? "This deletes the " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " stores and everything on them from your RunPod account, and they cannot be brought back. A rented run makes a new store when it needs one."
                : "This deletes the store and everything on it from your RunPod account, and it cannot be brought back. A rented run makes a new store when it needs one.";
        }

        /// <summary>
        /// Paired with KeepStoresAnswer below as the two answers to the same question, and both use
        /// the above-one threshold.
        /// </summary>
        public static string DeleteStoresAnswer(int count)
        {
            return count > 1 ? "Delete them" : "Delete it";
        }

        public static string KeepStoresAnswer(int count)
        {
            return count > 1 ? "Keep them" : "Keep it";
        }

        // The store has the owner's files on it while a rented run is working in it.
        public static string StoreInUse(IReadOnlyList<string> described)
        {
            // A null list throws. An empty list is not rejected: it takes the plural branch with
            // nothing between the colon and the full stop.
            ArgumentNullException.ThrowIfNull(described);
            // A single entry is used as it stands; several are joined with "; ", so ["a", "b"]
            // becomes "a; b".
            var which = described.Count == 1 ? described[0] : string.Join("; ", described);
            return described.Count == 1
                ? "A rented run is using a store of Calletec's on your account: " + which + ". It is one that exists only for the length of the run and is deleted when your likeness has arrived, so it is not offered for deletion here."
                : "Rented runs are using stores of Calletec's on your account: " + which + ". Each is one that exists only for the length of the run and is deleted when your likeness has arrived, so none is offered for deletion here.";
        }

        public static string StoreLeftover(IReadOnlyList<string> described)
        {
            // Same null rule and join as StoreInUse. Every clause below switches on a count of
            // exactly one, so an empty list reads as plural.
            ArgumentNullException.ThrowIfNull(described);
            var which = described.Count == 1 ? described[0] : string.Join("; ", described);
            // The plural branch joins the list again rather than reusing `which`, which gives the
            // same text.
            var stores = described.Count == 1 ? "A store of Calletec's is on your account: " + which + "." : "Stores of Calletec's are on your account: " + string.Join("; ", described) + ".";
            // The closing clause agrees in number with the opening clause, "this one … delete it"
            // against "these … delete them".
            var be = described.Count == 1 ? "this one was left behind, so delete it" : "these were left behind, so delete them";
            // The size is formatted with the invariant culture and the monthly figure comes from
            // MonthlyCostFigure, so this sentence and any other use of that figure show the same
            // price.
            return stores + " A store of " + 10.ToString(System.Globalization.CultureInfo.InvariantCulture) + " GB is billed " + MonthlyCostFigure + " a month while it exists. A run's store is one that exists only for the length of the run and is deleted when your likeness has arrived; " + be + " here if no rented run is going.";
        }

        /// <summary>
        /// Dollar sign followed by two decimals in the invariant culture, so a cost of 0.7 reads
        /// "$0.70" and never uses a comma as the decimal mark.
        /// </summary>
        public static string MonthlyCostFigure => "$" + RentedRunStore.MonthlyCostUsd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        public static string StoreUnreadable(string? theirWords)
        {
            // Null or blank gives the plain sentence. Otherwise the message is trimmed and every
            // trailing full stop is removed before it goes in brackets, so " Unauthorized. "
            // becomes "(Unauthorized)." and not "(Unauthorized.)."; the null-forgiving mark rests
            // on that check.
            return string.IsNullOrWhiteSpace(theirWords)
                ? "Calletec could not read your RunPod account."
                : "Calletec could not read your RunPod account (" + theirWords!.Trim().TrimEnd('.') + ").";
        }

        public static string StoreDeleteFailed(string? theirWords)
        {
            // Same treatment as StoreUnreadable: no brackets for a blank message, and a message
            // trimmed and stripped of trailing full stops otherwise.
            return string.IsNullOrWhiteSpace(theirWords)
                ? "RunPod refused the deletion."
                : "RunPod refused the deletion (" + theirWords!.Trim().TrimEnd('.') + ").";
        }

        // How long the render store will be kept when the card goes, for the menu.
        public static string StoreLifeLabel(RenderStoreLife life)
        {
            // A null life throws. IsUntilDeleted is checked first, so it wins even where a quiet
            // period is also set. A quiet period with a value becomes "<duration words> after the
            // last frame", and no quiet period means until the app closes.
            ArgumentNullException.ThrowIfNull(life);
            if (life.IsUntilDeleted) return StoreLifeUntilDeleted;
            return life.QuietPeriod is { } wait
                ? Calletec.Infrastructure.RunPod.RenderSessionCopy.DurationWords(wait) + " after the last frame"
                : StoreLifeUntilCalletecCloses;
        }

        /// <summary>
        /// Both the cost line and the sentence below come straight from RenderSessionCopy, so the
        /// menu's label, cost and sentence are built from the same life value.
        /// </summary>
        public static string StoreLifeCost(RenderStoreLife life) => RenderSessionCopy.CostWords(life);

        // What the label is for.
        public static string StoreLifeSentence(RenderStoreLife life) => RenderSessionCopy.OwnerSentence(life);

        // How long the card waits ready, for the menu.
        public static string WarmWindowLabel(RenderCardWarmWindow window) => window switch
        {
            RenderCardWarmWindow.TwoMinutes => "2 minutes",
            RenderCardWarmWindow.FiveMinutes => "5 minutes",
            RenderCardWarmWindow.FifteenMinutes => "15 minutes",
            _ => WarmWindowNone,
        };

        // A held card is on the bill, so the menu says about how much. Null rather than an invented
        // rate while the card's rate has not been read.
        public static string? WarmWindowCost(RenderCardWarmWindow window, decimal? hourlyRateUsd)
        {
            // Null when the window is Off or no rate has been read. Otherwise the text has the
            // form "about X at $1.20 an hour": the rate shows two decimals in the invariant
            // culture, and X comes from RenderSessionSettings for the chosen window and rate.
            return window is not RenderCardWarmWindow.Off && hourlyRateUsd is { } rate
                ? "about " + RenderSessionSettings.WarmWindowCostFigure(window, rate) + " at $" + rate.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " an hour"
                : null;
        }

        public static string StoreForRenders(string described, string age, string clause)
        {
            // Each of the three parts must be non-null and non-blank or this throws. They are
            // joined as "…: described, age. It is clause.", so `clause` should not end with its
            // own full stop.
            ArgumentException.ThrowIfNullOrWhiteSpace(described);
            ArgumentException.ThrowIfNullOrWhiteSpace(age);
            ArgumentException.ThrowIfNullOrWhiteSpace(clause);
            return "The store for your renders is on your account: " + described + ", " + age + ". It is " + clause + ".";
        }

        public static string StoreForRendersInUse(string described, string age, string clause)
        {
            // Same checks and sentence shape as StoreForRenders; only the closing wording differs,
            // saying the store is not offered for deletion while a render is going.
            ArgumentException.ThrowIfNullOrWhiteSpace(described);
            ArgumentException.ThrowIfNullOrWhiteSpace(age);
            ArgumentException.ThrowIfNullOrWhiteSpace(clause);
            return "A render is using the store for your renders: " + described + ", " + age + ". It is " + clause + ", and it is not offered for deletion while the render is going.";
        }

        // ---- Keep the model on RunPod between runs ---------------------------

        // One sentence for the menu that chooses whether the model is kept on RunPod between runs.
        public static string StandingStoreSentence(int gigabytes) => StandingStoreCopy.OwnerSentence(gigabytes);

        // One line about what is on the account and how long it has been there.
        public static string StandingStoreLine(string described, string age, string holds, bool inUse)
            => inUse ? StandingStoreCopy.StoreLineInUse(described, age, holds) : StandingStoreCopy.StoreLine(described, age, holds);

        // `leavingDataCentre` is the centre the store is still holding the model in when the configured
        // centre has moved away from it, so the line can say what is moving and where. Null or blank is
        // the line that only names the centre the store will be held in.
        public static string StandingPlaceLine(string dataCentre, string? leavingDataCentre, int likenesses = 0)
            => string.IsNullOrWhiteSpace(leavingDataCentre)
                ? StandingStoreCopy.PlaceLine(dataCentre)
                : StandingStoreCopy.MovingLine(dataCentre, leavingDataCentre!, likenesses);

        /// <summary>
        /// Both this and StandingTurnOffQuestion pass straight through to StandingStoreCopy, like
        /// the other standing-store lines above.
        /// </summary>
        public static string StandingMoveLabel(string dataCentre) => StandingStoreCopy.MoveLabel(dataCentre);

        public static string StandingTurnOffQuestion(int likenesses) => StandingStoreCopy.TurnOffQuestion(likenesses);
    }
}
