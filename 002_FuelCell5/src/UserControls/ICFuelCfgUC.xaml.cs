/*
 * WPF user control code-behind; its constructor only loads the layout defined in XAML.
 */
#nullable disable
using System.Windows.Controls;

namespace FuelCell5.UserControls;

public partial class ICFuelCfgUC : UserControl
{
    public ICFuelCfgUC() => InitializeComponent();
}
