/*
 * WPF user control code-behind; the constructor just loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace FuelCell5.UserControls
{
    public partial class PstatUC : UserControl
    {
        public PstatUC() => InitializeComponent();
    }
}
