/*
 * Code-behind for a WPF window whose content and bindings are all defined in its XAML file.
 */
#nullable disable
using FuelCell5.Models;
using System.Windows;
using System.Windows.Controls;


namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpPstatSHSeg_D.xaml
    /// </summary>
    public partial class ExpPstatSHSeg_D : Window
    {
        public ExpPstatSHSeg_D()
        {
            // Must run first so the markup's elements exist before the window is used.
            this.InitializeComponent();
        }
    }
}
