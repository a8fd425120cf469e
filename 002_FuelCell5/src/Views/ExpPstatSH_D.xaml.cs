/*
 * Code-behind for a WPF window that only builds its XAML content; the class holds no state or
 * handlers.
 */
#nullable disable
using FuelCell5.Models;
using FuelCell5.UserControlExp;
using FuelCell5.UserControls;
using System.Windows;
using System.Windows.Controls;
using JalteMex;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpPstatSH_D.xaml
    /// </summary>
    public partial class ExpPstatSH_D : Window
    {
        public ExpPstatSH_D()
        {
            // Builds the element tree described in the window's XAML.
            this.InitializeComponent();
        }
    }
}
