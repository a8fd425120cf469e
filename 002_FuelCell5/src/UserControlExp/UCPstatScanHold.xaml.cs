/*
 * Code-behind for a WPF user control that only loads its XAML and exposes no properties.
 */
using System.Windows;
using System.Windows.Controls;


namespace FuelCell5.UserControlExp
{
    public partial class UCPstatScanHold : UserControl
    {
        public UCPstatScanHold()
        {
            InitializeComponent();
        }
    }
}
