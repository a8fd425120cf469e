/*
 * Code-behind for a WPF window whose constructor only loads its XAML-defined content.
 */
using System.Windows;

namespace FuelCell5.Views
{
    public partial class ExpPSScanV_D : Window
    {

        public ExpPSScanV_D()
        {
            InitializeComponent();
        }
    }
}
