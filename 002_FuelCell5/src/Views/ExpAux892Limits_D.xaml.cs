using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpAux892Limits_D.xaml
    /// </summary>
    public partial class ExpAux892Limits_D : Window
    {
        public ExpAux892Limits_D()
        {
            InitializeComponent();
        }
    }
}
