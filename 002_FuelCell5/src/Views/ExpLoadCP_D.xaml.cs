using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpLoadCP_D.xaml
    /// </summary>
    public partial class ExpLoadCP_D : Window
    {
        public ExpLoadCP_D()
        {
            InitializeComponent();
        }
    }
}
