/*
 * Builds a comparison cell for each CompareCellViewModel item through a data template.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DradeDor.Ceremony.Passage;

namespace DradeDor.Ceremony.Views;

public partial class VersionCompareWizard : UserControl
{
    private static IDataTemplate CreateCompareCellTemplate()
    {
        // Both lambda arguments are ignored, so every item gets an identical, freshly built cell.
        return new FuncDataTemplate<CompareCellViewModel>((_, _) => BuildCompareCell());
    }
}
