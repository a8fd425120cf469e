/*
 * Code-behind for a configuration window that lets buttons jump to sections of a long view.
 * Button_Click compares the clicked button's text against a fixed set of labels and asks the
 * matching group element to scroll itself into view.
 */
#nullable disable
using System.Windows;
using System.Windows.Controls;


namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for InstrCfg_D.xaml
    /// </summary>
    public partial class InstrCfg_D : Window
    {
        public InstrCfg_D()
        {
            // Must run before any click arrives, because it sets the gb fields that Button_Click
            // scrolls to.
            this.InitializeComponent();
        }

        /// <summary>
        /// Works for any Button whose Content is one of the labels below; any other label does
        /// nothing.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The as cast yields null for a sender that is not a Button, so the null check skips
            // it.
            Button b = sender as Button;
            if (b != null)
            {
                // The labels must match the button Content exactly, including case and spacing.
                // Content that is not a string makes the cast throw, while null Content matches no
                // label.
                if ((string)b.Content == "Impedance/Potentiostat")
                {
                    // The Rect is relative to the group element, so the scroll host shows its
                    // top-left 400 by 400 area.
                    this.gbImpedance.BringIntoView(new Rect(0, 0, 400, 400));
                }
                else if ((string)b.Content == "System Configuration")
                {
                    this.gbSystemConfig.BringIntoView(new Rect(0, 0, 400, 400));
                }
                else if ((string)b.Content == "Temperature Follower")
                {
                    this.gbTempFollower.BringIntoView(new Rect(0, 0, 400, 400));
                }

                else if ((string)b.Content == "Data Expansion (Option 892)")
                {
                    this.gbDataExpansion.BringIntoView(new Rect(0, 0, 400, 400));
                }
                else if ((string)b.Content == "Alarms")
                {
                    this.gbAlarms.BringIntoView(new Rect(0, 0, 400, 400));
                }
                else if ((string)b.Content == "Fuel Configuration")
                {
                    this.gbFuelConfig.BringIntoView(new Rect(0, 0, 400, 400));
                }

                else if ((string)b.Content == "Auto Back Pressure")
                {
                    this.gbBackPressure.BringIntoView(new Rect(0, 0, 400, 400));
                }
                else if ((string)b.Content == "Gas Mixing/Reformate")
                {
                    this.gbGasMixing.BringIntoView(new Rect(0, 0, 400, 400));
                }
                else if ((string)b.Content == "Auto Multi Gas")
                {
                    this.gbAutoMultiGas.BringIntoView(new Rect(0, 0, 400, 400));
                }
            }
        }
    }
}
