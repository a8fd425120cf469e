using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpLoadCV_D.xaml
    /// </summary>
    public partial class ExpLoadCV_D : Window
    {
        public ExpLoadCV_D()
        {
            InitializeComponent();
        }
    }
}
