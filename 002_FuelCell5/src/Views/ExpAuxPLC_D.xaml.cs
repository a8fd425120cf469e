using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpAuxPLC_D.xaml
    /// </summary>
    public partial class ExpAuxPLC_D : Window
    {
        public ExpAuxPLC_D()
        {
            InitializeComponent();
        }
    }
}
