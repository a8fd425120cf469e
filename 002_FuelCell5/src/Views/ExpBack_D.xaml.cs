using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpBack_D.xaml
    /// </summary>
    public partial class ExpBack_D : Window
    {
        public ExpBack_D()
        {
            InitializeComponent();
        }
    }
}
