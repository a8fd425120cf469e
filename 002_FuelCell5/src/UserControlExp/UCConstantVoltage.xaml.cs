/*
 * Code-behind for a WPF user control that exposes two named elements from its XAML as read-only
 * properties typed object, so callers must cast them.
 */
using System.Windows;
using System.Windows.Controls;

namespace FuelCell5.UserControlExp
{
    public partial class UCConstantVoltage : UserControl
    {
        public object UCPolTB => PolTB;
        public object UCDurationTB => DurationTB;

        public UCConstantVoltage()
        {
            InitializeComponent();
        }
    }
}
