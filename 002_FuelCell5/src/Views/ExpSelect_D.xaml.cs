/*
 * Code-behind for a WPF window; every control and binding it shows is declared in XAML.
 */
#nullable disable
using FuelCell5.UserControls;
using System.Windows;
using System.Windows.Controls;
using JalteMex;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpSelect_D.xaml
    /// </summary>
    public partial class ExpSelect_D : Window
    {
        public ExpSelect_D()
        {
            // Loads the markup and creates the window's elements.
            this.InitializeComponent();
        }
    }
}
