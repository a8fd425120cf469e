/*
 * Code-behind for a WPF window whose constructor only loads its XAML-defined content.
 */
using FuelCell5.Views;
using System.Windows;

namespace FuelCell5.Views
{
    public partial class ExpPSCC_D : Window
    {

        public ExpPSCC_D()
        {
            InitializeComponent();
        }
    }
}
