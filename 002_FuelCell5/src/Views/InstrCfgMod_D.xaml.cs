/*
 * Code-behind for a WPF window that only loads its XAML content.
 */
#nullable disable
using System.Windows;

namespace FuelCell5.Views
{
    public partial class InstrCfgMod_D : Window
    {
        public InstrCfgMod_D()
        {
            // Builds the window from its markup.
            this.InitializeComponent();
        }
    }
}
