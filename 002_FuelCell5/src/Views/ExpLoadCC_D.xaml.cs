using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpLoadCC_D.xaml
    /// </summary>
    public partial class ExpLoadCC_D : Window
    {
        public ExpLoadCC_D()
        {
            InitializeComponent();
        }
    }
}
