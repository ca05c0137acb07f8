/*
 * Code-behind for the empty-state view; the constructor only loads its markup, where bindings
 * supply the heading, set kinds and drag highlight.
 */
using Avalonia.Controls;

namespace DradeDor.Sections.NewLikeness.Views {
    /// <summary>
    /// Empty state for the new likeness section; invites the user to bring
    /// pictures in by the offered ways, by dragging or by pasting.
    /// </summary>
    public partial class NewLikenessEmptyStateView : UserControl {
        /// <summary>Initializes a new instance of the <see cref="NewLikenessEmptyStateView" /> class.</summary>
        public NewLikenessEmptyStateView() {
            // Builds the controls and styles declared in the markup; without this call the view
            // shows nothing.
            this.InitializeComponent();
        }
    }
}
