/*
 * Code-behind for a WPF window whose constructor only loads its XAML-defined content.
 */
using System.Windows;

namespace FuelCell5.Views
{
    public partial class ExpPSCV_D : Window
    {

        public ExpPSCV_D()
        {
            InitializeComponent();
        }
    }
}
