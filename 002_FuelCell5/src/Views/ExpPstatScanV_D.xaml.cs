/*
 * Code-behind for a WPF window; the constructor only loads the XAML, which defines everything the
 * window shows.
 */
#nullable disable
using FuelCell5.UserControlExp;
using FuelCell5.UserControls;
using System.Windows;
using System.Windows.Controls;
using JalteMex;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpPstatScanV_D.xaml
    /// </summary>
    public partial class ExpPstatScanV_D : Window
    {
        public ExpPstatScanV_D()
        {
            // Creates the window's visual tree from its XAML markup.
            this.InitializeComponent();
        }
    }
}
