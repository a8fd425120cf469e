using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpFRA_D.xaml
    /// </summary>
    public partial class ExpFRA_D : Window
    {
        public ExpFRA_D()
        {
            InitializeComponent();
        }
    }
}
