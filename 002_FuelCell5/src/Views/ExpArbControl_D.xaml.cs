using System.Windows;
using System.Windows.Controls;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpArbControl_D.xaml
    /// </summary>
    public partial class ExpArbControl_D : Window
    {
        public ExpArbControl_D()
        {
            // Creates DataFile and ArbCtrl from the XAML; both are null before this call.
            InitializeComponent();
        }
    }
}
