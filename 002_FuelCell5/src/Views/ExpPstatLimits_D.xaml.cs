/*
 * Code-behind for a WPF dialog that loads its XAML content and, once that content has rendered,
 * puts keyboard focus in the TestTimeout_tb box inside USC.
 */
using System;
using System.Windows;
using FuelCell5;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpPstatLimits_D.xaml
    /// </summary>
    public partial class ExpPstatLimits_D : Window
    {
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Runs after the base handler, so the content is already rendered when focus is
            // requested.
            USC.TestTimeout_tb.Focus();
        }

        public ExpPstatLimits_D()
        {
            InitializeComponent();
        }

    }
}
