/*
 * Code-behind for a WPF window that does nothing beyond loading the controls declared in its XAML.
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
    /// Interaction logic for ExpPstatScanC_D.xaml
    /// </summary>
    public partial class ExpPstatScanC_D : Window
    {
        public ExpPstatScanC_D()
        {
            // Loads the XAML markup and connects any named elements to this class.
            this.InitializeComponent();
        }
    }
}
