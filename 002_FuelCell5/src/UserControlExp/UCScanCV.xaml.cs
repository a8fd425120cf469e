/*
 * Exposes nine named elements from the control's XAML as object-typed properties for outside code;
 * each getter is expression-bodied, so it reads the underlying field on every access.
 */
using System.Windows;
using System.Windows.Controls;


namespace FuelCell5.UserControlExp
{
    public partial class UCScanCV : UserControl
    {
        public object UCTBPol1 => TBPol1;
        public object UCTBPol2 => TBPol2;
        public object UCTBPol3 => TBPol3;
        public object UCTBPol4 => TBPol4;

        public object UCTBPDLin => TBPDLin;
        public object UCTBPDLog => TBPDLog;
        public object UCTBTM => TBTM;
        public object UCTBDX => TBDX;
        public object UCTBDT => TBDT;

        public UCScanCV()
        {
            InitializeComponent();
        }
    }
}
