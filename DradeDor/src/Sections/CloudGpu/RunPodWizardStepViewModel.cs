/*
 * Carries one setup plan's display values: its number, wording, done and current marks, and an
 * optional page link. The constructor copies each argument into a get-only property, so a view
 * never changes after it is built. Build makes one view per plan and marks at most one of them
 * current.
 */
namespace DradeDor.Sections.CloudGpu;
/// <summary>
///     One plan of the RunPod setup, with its own link if it opens a page.
/// </summary>
public sealed class RunPodWizardStepViewModel
{
    /// <summary>Builds one plan's view; link fields are set together, and a storage-choice plan draws its own page controls.</summary>
    public RunPodWizardStepViewModel(
        int number,
        string title,
        string detail,
        bool isComplete,
        bool isCurrent,
        string? linkLabel = null,
        string? linkUrl = null,
        bool isStorageChoiceStep = false
    )
    {
        // The number is stored as given; Build passes the plan's one-based position.
        Number = number;
        Title = title;
        Detail = detail;
        // IsComplete and IsCurrent are set independently here. Build never marks the same plan
        // both done and current, because the current plan is the first one not done.
        IsComplete = isComplete;
        IsCurrent = isCurrent;
        // The label and the link are stored as given. In Build, the check plan passes null for
        // both and every other plan passes both.
        LinkLabel = linkLabel;
        LinkUrl = linkUrl;
        // This defaults to false when it is left out, which is how Build calls the constructor for
        // every plan.
        IsStorageChoiceStep = isStorageChoiceStep;
    }

    /// <summary>The plan's position in the wizard, counted from one on screen.</summary>
    public int Number { get; }

    /// <summary>The task, stated as something to do rather than where in the order it falls.</summary>
    public string Title { get; }

    /// <summary>What the viewer has to do, with no assumed knowledge of Calletec's own screens.</summary>
    public string Detail { get; }

    /// <summary>True once Calletec can confirm this plan is done.</summary>
    public bool IsComplete { get; }

    /// <summary>True for the first plan not yet done; the wizard points at one thing at a time.</summary>
    public bool IsCurrent { get; }

    /// <summary>The button's label, present only when the plan has a page to open.</summary>
    public string? LinkLabel { get; }

    /// <summary>The https link <see cref="LinkLabel" /> opens in the browser, present only when the plan has a page.</summary>
    public string? LinkUrl { get; }

    /// <summary>True for a step that draws a storage choice instead of opening a page.</summary>
    public bool IsStorageChoiceStep { get; }
}
