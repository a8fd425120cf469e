/*
 * Code-behind for a WPF window whose only work is loading the layout from its XAML.
 */
#nullable disable
using FuelCell5.UserControls;
using System.Windows;
using System.Windows.Controls;
using JalteMex;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpRepeat_D.xaml
    /// </summary>
    public partial class ExpRepeat_D : Window
    {
        public ExpRepeat_D()
        {
            // Builds the elements the XAML declares for this window.
            this.InitializeComponent();
        }
    }
}
