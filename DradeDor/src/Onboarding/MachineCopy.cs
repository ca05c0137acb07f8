/*
 * Holds the fixed English wording for the machine check as constants, plus two helpers that put a
 * size into a sentence. The text falls into families: the overall verdict, where the work runs,
 * size marks, blocking requirements, gauge names and readings, reasons the card went unread,
 * narrow-column words, and the labels for choosing where work runs and what to install. Because
 * they are const, the values are copied into any code that uses them when that code is compiled.
 */
using System;
using System.Globalization;

namespace DradeDor.Onboarding;

/// <summary>
/// The words of the machine's answer: the sentences shown about whether this computer can train,
/// where the work runs, and what gets installed. Every screen reads these, so the same verdict is
/// always worded the same way.
/// </summary>
public static class MachineCopy
{
    // The one definition of the verdict copy. Every screen reads these.
    public const string Looking = "Looking over this computer.";
    public const string Ready = "Ready to train a likeness.";

    // All one family — "the computer can do it, and this is HOW".
    public const string Slower = "Can train a likeness, more slowly.";
    public const string WithinLimits = "Can train a likeness, within limits.";
    /// <summary>
    /// Cannot is the plain refusal; CannotTrainChooseCloud gives the same verdict and adds the step
    /// to take next, and NoCardThatCanTrain gives the reason.
    /// </summary>
    public const string Cannot = "Cannot train a likeness on this computer.";
    public const string CannotTrainChooseCloud = "This computer cannot train a likeness. Choose Calletec Cloud to continue.";
    public const string NoCardThatCanTrain = "It has no graphics card that can train.";

    // Where the work runs when it is not this computer.
    public const string TrainsOnARentedGpu = "The work runs on a GPU you rent.";
    /// <summary>
    /// Together with the line below, these say what stays off this computer when the work runs
    /// elsewhere: the base models go to the rented machine, and under the cloud option only the
    /// small photo-reading tools are still downloaded.
    /// </summary>
    public const string BaseModelsGoToTheRentedGpu = "The base models go to the GPU you rent, not here.";
    public const string CloudOnlyBrings = "Calletec skips the large base models on this computer. The small tools that read your photographs still come here.";
    public const string TrainsInCalletecCloud = "The work runs on Calletec Cloud.";
    /// <summary>
    /// These report the cloud option as unable to train or not available, and say that with it the
    /// model takes none of this computer's memory.
    /// </summary>
    public const string CloudOnlyCannotTrainYet = "Calletec Cloud cannot train a likeness right now.";
    public const string CloudOnlyHoldsNoModel = "With Calletec Cloud, the model is not held in this computer's memory.";
    public const string CalletecCloudNotAvailable = "Calletec Cloud is not available";

    // The marks a size figure carries.
    public const string NeededMark = "needed";
    public const string ComfortableMark = "comfortable";
    public const string ToInstallMark = "to install";

    /// <summary>
    /// The verdict when the card could not be read at all, as opposed to Cannot, which is a firm
    /// no.
    /// </summary>
    public const string CardNotRead = "Cannot say whether this computer can train.";

    /// <summary>
    /// The short blocker line; InstallCppRuntime is the instruction and CppRuntimeWhere says where
    /// to get it, both naming the x64 build.
    /// </summary>
    public const string NeedsCppRuntime = "Needs the Microsoft Visual C++ Redistributable.";
    public const string InstallCppRuntime = "Install the Microsoft Visual C++ Redistributable (x64) before training here.";
    public const string CppRuntimeWhere = "It is on Microsoft's download page for the Visual C++ Redistributable. Choose the one for x64.";
    /// <summary>
    /// Full-sentence storage blockers; the short forms for a narrow column are the words further
    /// down.
    /// </summary>
    public const string NeedsRoom = "Needs a drive with more room.";
    public const string NeedsAFolder = "Needs a folder that can keep your work.";

    // The names the cards print for a gauge.
    public const string GraphicsCard = "Graphics card";
    public const string Memory = "Memory";
    public const string YourWork = "Your work";

    // What a gauge's reading says.
    public const string ReadyWord = "Ready";
    public const string SlowerWord = "Slower";
    public const string OldDriverWord = "Old driver";
    public const string NoneWord = "None found";
    public const string NotReadWord = "Not read";
    public const string UnknownFigure = "Unknown";

    // The reasons the card could not be read.
    public const string CardQueryFailed = "The driver could not read the card";
    public const string CardQueryDidNotAnswer = "The driver did not answer";
    public const string CardReaderMissing = "The program that reads the card is missing, though Windows has given this Linux system a graphics card.";

    // Short words for a narrow column, distinct from NeedsRoom's full sentence.
    public const string TooOldWord = "Too old";
    public const string LowWord = "Low";
    public const string TightWord = "Tight";
    public const string TooSmallWord = "Too small";
    public const string RefusedWord = "Refused";

    /// <summary>"Change" — the change-location action.</summary>
    public const string Change = "Change";

    /// <summary>"Choose a folder…" — the choice-card action that opens a folder picker.</summary>
    public const string ChooseAFolder = "Choose a folder…";

    // Where the work runs: this computer or a rented GPU.
    public const string TrainingRunsOn = "Where the work runs";
    public const string ThisComputer = "This computer";
    public const string ARentedGpu = "A rented GPU";
    public const string SetUpRunPod = "Set up RunPod";
    public const string ChooseBeforeInstall = "Choose one before Install.";

    // What gets installed now.
    public const string WhatToInstallNow = "What to install now";
    public const string WhatToInstallLine = "You can pause it, and it picks up where it left off.";
    public const string InstallsTo = "Installs to";
    public const string Rented = "Rented";

    // Formatted with the invariant culture, so the text is the same on every machine.
    public static string Needed(string size)
    {
        // For example, Needed("12 GB") returns "12 GB needed"; the only hole is the string passed
        // in, so the caller formats the figure itself.
        IFormatProvider inv = CultureInfo.InvariantCulture; return string.Create(inv, $"{size} needed");
    }

    public static string NeededToBegin(string size)
    {
        // The same pattern with a different tail: NeededToBegin("3 GB") returns "3 GB to begin".
        IFormatProvider inv = CultureInfo.InvariantCulture; return string.Create(inv, $"{size} to begin");
    }
}
