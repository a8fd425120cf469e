/*
 * Exposes the XAML element DurationTB as an object-typed read-only property for code outside this
 * control.
 */
using System.Windows;
using System.Windows.Controls;

namespace FuelCell5.UserControlExp
{
    public partial class UCOpenCircuit : UserControl
    {
        public object UCDurationTB => DurationTB;

        public UCOpenCircuit()
        {
            InitializeComponent();
        }
    }
}
