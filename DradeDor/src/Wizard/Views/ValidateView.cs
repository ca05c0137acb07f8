using Avalonia.Controls;

namespace DradeDor.Wizard.Views
{
    public partial class ValidateView : UserControl
    {
    }
}
