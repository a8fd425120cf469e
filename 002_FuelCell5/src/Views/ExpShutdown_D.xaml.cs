/*
 * Code-behind for a WPF window that only loads the content declared in its XAML.
 */
#nullable disable
using FuelCell5.UserControls;
using System.Windows;
using System.Windows.Controls;
using JalteMex;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpShutdown.xaml
    /// </summary>
    public partial class ExpShutdown_D : Window
    {
        public ExpShutdown_D()
        {
            // Creates the elements described by the window's XAML.
            this.InitializeComponent();
        }
    }
}
