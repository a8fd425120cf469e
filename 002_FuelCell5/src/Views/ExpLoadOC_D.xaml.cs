using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpLoadOC_D.xaml
    /// </summary>
    public partial class ExpLoadOC_D : Window
    {
        public ExpLoadOC_D()
        {
            InitializeComponent();
        }
    }
}
