using System.Windows.Controls;

namespace JalteMex.DialogLib.UserControls
{
    /// <summary>
    /// Lógica de interacción para SpinnerDotCircle.xaml
    /// </summary>
    public partial class SpinnerDotCircle : UserControl
    {
        /// <summary>
        /// Loads the XAML, which declares the canvas and twelve named dots.
        /// </summary>
        public SpinnerDotCircle() => InitializeComponent();

    }
}
