using System.Windows;
using System.Windows.Controls;

namespace FuelCell5.Views
{
    /// <summary>
    /// Interaction logic for BaseDataFile_D.xaml
    /// </summary>
    public partial class BaseDataFile_D : Window
    {
        public BaseDataFile_D()
        {
            // Named controls such as TbFirstValue stay null until this call loads the XAML.
            InitializeComponent();
        }
    }
}
