/*
 * Code-behind for a WPF window that adds no logic of its own; all layout and behavior come from
 * its XAML markup.
 */
#nullable disable
using FuelCell5.UserControlExp;
using FuelCell5.UserControls;
using System.Windows;
using System.Windows.Controls;
using JalteMex;
using FuelCell5.Models;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpPstatOC_D.xaml
    /// </summary>
    public partial class ExpPstatOC_D : Window
    {
        public ExpPstatOC_D()
        {
            // InitializeComponent loads the window's XAML and creates its named elements.
            this.InitializeComponent();
        }
    }
}
