/*
 * WPF user control code-behind whose constructor only loads the markup-defined content.
 */
using FuelCell5.ViewModels;
using System.Windows.Controls;

namespace FuelCell5.UserControls
{
    public partial class BackUC : UserControl
    {
        public BackUC() => InitializeComponent();
    }
}
