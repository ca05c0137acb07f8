/*
 * Holds the three ways the work can run, the words shown for each, and the translation to and from
 * the stored ComputeIntent. The wizard and Settings walk All for the order and take each heading
 * from Title and each description from Copy. They ask CloudOnlyIsOffered and BothIsOffered which
 * choices to show, then store the pick with ToComputeIntent and read it back with
 * FromComputeIntent. The two conversions undo each other for the three kinds, and Unanswered has
 * no kind.
 */
using System;
using System.Collections.Generic;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>
/// The three ways Calletec can work, in the words the person reads, in the order they
/// read them. Written down once in code so the wizard's second step, the Settings way of
/// changing it, and every test speak about the same three things.
///
/// The choice is stored as a <see cref="ComputeIntent"/>; this type only translates
/// between the two.
/// </summary>
public static class MachineSetupChoices
{
    /// <summary>
    /// The three choices in the order the person reads them. Settings and the wizard both
    /// walk this list once; neither keeps its own copy of the order.
    /// </summary>
    public static IReadOnlyList<MachineSetupChoiceKind> All { get; } =
    [
        MachineSetupChoiceKind.LocalTraining,
        MachineSetupChoiceKind.CloudOnly,
        MachineSetupChoiceKind.Both,
    ];

    /// <summary>
    /// The words a choice is shown with, everywhere the person meets it.
    ///
    /// Held as constants rather than written twice, in the wizard's second step and in
    /// Settings, because the two places have to show the same words.
    /// </summary>
    public static class Copy
    {
        /// <summary>
        /// Title returns exactly these three strings, so a change here shows up in the wizard and
        /// in Settings together.
        /// </summary>
        public const string LocalTrainingTitle = "This computer";
        public const string CloudOnlyTitle = "Calletec Cloud";
        public const string BothTitle = "Both";

        /// <summary>
        /// The small words under "This computer".
        /// </summary>
        public const string LocalTrainingDetail = "Calletec trains on the graphics card in this computer. The base models download here once and stay for every sitting after that.";

        /// <summary>
        /// The small words under "Calletec Cloud".
        /// </summary>
        public const string CloudOnlyDetail = "Calletec skips the large base models on this computer. The small tools that read your photographs still come here.";

        /// <summary>
        /// The small words under "Both", which maps to ComputeIntent.Both, and so promises both the
        /// local download and the cloud.
        /// </summary>
        public const string BothDetail = "The base models download onto this computer, and Calletec Cloud stays available when you want it.";

        /// <summary>
        /// The heading Settings gives this choice.
        /// </summary>
        public const string SettingsSectionTitle = "Where the work runs";
    }

    /// <summary>
    /// The heading a choice is worn under. A heading, not the long description beside it;
    /// <see cref="Copy"/> carries the description.
    /// </summary>
    public static string Title(MachineSetupChoiceKind kind) => kind switch
    {
        MachineSetupChoiceKind.LocalTraining => Copy.LocalTrainingTitle,
        MachineSetupChoiceKind.CloudOnly => Copy.CloudOnlyTitle,
        MachineSetupChoiceKind.Both => Copy.BothTitle,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// The choice an <see cref="ComputeIntent"/> means, so an old answer still reads as
    /// one of the three today even before a buyer chooses again. Null for
    /// <see cref="ComputeIntent.Unanswered"/>; Settings decides what an unanswered
    /// machine shows. No stored value changes.
    /// </summary>
    public static MachineSetupChoiceKind? FromComputeIntent(ComputeIntent intent) => intent switch
    {
        ComputeIntent.ThisMachine => MachineSetupChoiceKind.LocalTraining,
        ComputeIntent.RentedGpu => MachineSetupChoiceKind.CloudOnly,
        ComputeIntent.Both => MachineSetupChoiceKind.Both,
        _ => null,
    };

    /// <summary>
    /// Cloud-only stays offered whenever some part of the program can train somewhere
    /// else: a tier Calletec Cloud serves at all, or a rented GPU route one of this
    /// machine's runtimes can train on. Testable without the UI — the wizard's second
    /// step and Settings both call this same function.
    /// </summary>
    public static bool CloudOnlyIsOffered(bool calletecCloudServesATier, bool aRentedRouteTrains)
    {
        // Either source is enough: with no cloud tier but a rented route that trains, the call is
        // (false, true) and cloud-only is still offered.
        return calletecCloudServesATier || aRentedRouteTrains;
    }

    /// <summary>
    /// Only a Calletec Cloud tier makes "Both" appear. A rented route alone does not, so for
    /// (false, true) cloud-only is offered while this returns false.
    /// </summary>
    public static bool BothIsOffered(bool calletecCloudServesATier)
    {
        return calletecCloudServesATier;
    }

    /// <summary>
    /// The stored record the choice writes to.
    /// </summary>
    public static ComputeIntent ToComputeIntent(MachineSetupChoiceKind kind) => kind switch
    {
        MachineSetupChoiceKind.LocalTraining => ComputeIntent.ThisMachine,
        MachineSetupChoiceKind.CloudOnly => ComputeIntent.RentedGpu,
        MachineSetupChoiceKind.Both => ComputeIntent.Both,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
