/*
 * Code-behind that only loads the library screen's markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DradeDor.Sections.Library.Views
{
    public partial class LibraryView : UserControl
    {
        public LibraryView()
        {
            // Named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
