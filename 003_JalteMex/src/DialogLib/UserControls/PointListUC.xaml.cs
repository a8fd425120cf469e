using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Controls;

namespace JalteMex.DialogLib.UserControls
{
    /// <summary>
    /// Lógica de interacción para PointListUC.xaml
    /// </summary>
    [ObservableObject]
    public partial class PointListUC : UserControl
    {
        /// <summary>
        /// The attribute adds change notification, since UserControl already fills the base class.
        /// </summary>
        public PointListUC()
        {
            InitializeComponent();
        }


    }
}
