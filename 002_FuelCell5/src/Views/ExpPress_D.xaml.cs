/*
 * Code-behind for a WPF window; its constructor does nothing beyond loading the XAML-defined
 * content.
 */
using System.Windows;
using FuelCell5;

namespace FuelCell5.Views
{
    /// <summary>
    /// Pressure dialog.
    /// </summary>
    public partial class ExpPress_D : Window
    {

        public ExpPress_D()
        {
            InitializeComponent();
        }

    }
}
