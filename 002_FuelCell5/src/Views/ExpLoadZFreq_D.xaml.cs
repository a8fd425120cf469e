using System.Windows;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for ExpLoadZFreq_D.xaml
    /// </summary>
    public partial class ExpLoadZFreq_D : Window
    {
        public ExpLoadZFreq_D()
        {
            // Creates DataFile and ZFreq; touch them only after this returns.
            InitializeComponent();
        }
    }
}
