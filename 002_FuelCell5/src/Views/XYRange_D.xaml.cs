using System.Windows;

namespace FuelCell5.Views {
    /// <summary> X-Y axis range change window. </summary>
    public partial class XYRange_D:Window {
        /// <summary> Constructor </summary>
        public XYRange_D() => InitializeComponent();
    }
}
