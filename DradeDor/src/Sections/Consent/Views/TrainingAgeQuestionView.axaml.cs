/*
 * Creates the age-consent card by loading its markup, whose bindings read a
 * TrainingAgeQuestionViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace DradeDor.Sections.Consent.Views
{
    public partial class TrainingAgeQuestionView : UserControl
    {
        public TrainingAgeQuestionView()
        {
            // Without this load the card has no content or bindings.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
