/*
 * Avalonia user control whose public constants fix its layout sizes; the constructor loads its
 * paired markup.
 */
using Avalonia.Controls;

namespace DradeDor.Ceremony.Views;

public partial class CrownView : UserControl
{
	public const double LeastHeight = 360;

	public const double ColumnWidth = 560;

	/// <summary>
	/// Together these give a 4:5 width-to-height ratio.
	/// </summary>
	public const double PictureWidth = 400;
	public const double PictureHeight = 500;

	public CrownView() => InitializeComponent();
}
