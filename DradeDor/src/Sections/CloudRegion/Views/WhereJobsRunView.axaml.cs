/*
 * Code-behind for the region settings row; its layout and behaviour come from the XAML and its
 * bound view model.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.CloudRegion.Views;

/// <summary>
/// The region row: Europe only / Fastest available radios for render jobs,
/// a locked line when a training job is queued or running, and a "Learn more"
/// link to the privacy page.
/// </summary>
public partial class WhereJobsRunView : UserControl
{
    public WhereJobsRunView()
    {
        // Loads the XAML markup; without this call the row shows no controls.
        InitializeComponent();
    }
}
