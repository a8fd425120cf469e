using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpCell_D.xaml
    /// </summary>
    public partial class ExpCell_D : Window
    {
        public ExpCell_D()
        {
            InitializeComponent();
        }
    }
}
