using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for About_D.xaml
    /// </summary>
    public partial class About_D : Window
    {
        public About_D()
        {
            // CenterOwner in the XAML only centres this window when Owner is set before showing.
            InitializeComponent();
        }
    }
}
