using System.Windows;
using System.Windows.Controls;


namespace FuelCell5.UserControlExp
{
    public partial class UCPstatScanHold : UserControl
    {
        /// <summary>
        /// The host reads these as object and must cast them to TextBox.
        /// </summary>
        public object UCTBCyc => TBCyc;
        public object UCTBRS => TBRS;
        public object UCTBA1 => TBA1;

        public UCPstatScanHold()
        {
            InitializeComponent();
        }
    }
}
