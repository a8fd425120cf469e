/*
 * Code-behind for a WPF user control whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace FuelCell5.UserControlExp
{
    public partial class UCArbCtrl : UserControl
    {
        public UCArbCtrl()
        {
            InitializeComponent();
        }
    }
}
