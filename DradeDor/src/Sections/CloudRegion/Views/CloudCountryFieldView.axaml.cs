/*
 * Code-behind for the country field control; it only loads its markup.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.CloudRegion.Views;

public partial class CloudCountryFieldView : UserControl
{
    public CloudCountryFieldView()
    {
        // Builds the markup's controls; named controls are usable only after this.
        InitializeComponent();
    }
}
