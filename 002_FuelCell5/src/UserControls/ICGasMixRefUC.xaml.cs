/*
 * Code-behind for a WPF user control whose constructor just builds its XAML-defined content.
 */
#nullable disable
using System.Windows.Controls;

namespace FuelCell5.UserControls;

public partial class ICGasMixRefUC : UserControl
{
    public ICGasMixRefUC() => InitializeComponent();
}
