using FuelCell5.Views;
using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpMarker.xaml
    /// </summary>
    public partial class ExpMarker_D : Window
    {

        public ExpMarker_D()
        {
            // Loads ExpMarker.xaml, which is tied to this class by its x:Class attribute.
            InitializeComponent();
        }
    }
}
