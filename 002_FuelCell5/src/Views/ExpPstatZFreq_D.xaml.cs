/*
 * Code-behind for a WPF window with no code of its own; its XAML supplies all content.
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
    /// Interaction logic for ExpPstatZFreq_D.xaml
    /// </summary>
    public partial class ExpPstatZFreq_D : Window
    {
        public ExpPstatZFreq_D()
        {
            // Loads the XAML markup and creates the elements it declares.
            this.InitializeComponent();
        }
    }
}
