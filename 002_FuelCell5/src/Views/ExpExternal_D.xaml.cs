using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpExternal_D.xaml
    /// </summary>
    public partial class ExpExternal_D : Window
    {
        public ExpExternal_D()
        {
            InitializeComponent();
        }
    }
}
