using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpInsert_D.xaml
    /// </summary>
    public partial class ExpInsert_D : Window
    {
        public ExpInsert_D()
        {
            InitializeComponent();
        }
    }
}
