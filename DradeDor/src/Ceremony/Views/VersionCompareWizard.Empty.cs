using UserControl = Avalonia.Controls.UserControl;
namespace DradeDor.Ceremony.Views;
public partial class  VersionCompareWizard: UserControl
{
}
