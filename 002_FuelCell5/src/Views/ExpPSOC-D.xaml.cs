using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpPSOC_D.xaml
    /// </summary>
    public partial class ExpPSOC_D : Window
    {

        public ExpPSOC_D()
        {
            // Builds DataFile, OC, DAQ and Term from ExpPSOC_D.xaml.
            InitializeComponent();
        }
    }
}
