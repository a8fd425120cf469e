/*
 * Code-behind for a WPF user control that exposes fifteen named elements from its XAML as
 * object-typed read-only properties, each returning the field whose name lacks the UC prefix.
 */
using System.Windows;
using System.Windows.Controls;

namespace FuelCell5.UserControlExp
{
    public partial class UCPstatScanCV : UserControl
    {
        public object UCTBPol1 => TBPol1;
        public object UCTBPol2 => TBPol2;
        public object UCTBPol3 => TBPol3;
        public object UCTBPol4 => TBPol4;

        public object UCTBCyc => TBCyc;
        public object UCTBScanR => TBScanR;
        public object UCTBSS => TBSS;
        public object UCTBST => TBST;
        public object UCTBRS => TBRS;
        public object UCTBRS2 => TBRS2;

        public object UCTBA1 => TBA1;
        public object UCTBA2 => TBA2;
        public object UCTBRM => TBRM;
        public object UCTBRP => TBRP;

        public object UCTBA4 => TBA4;

        public UCPstatScanCV()
        {
            // InitializeComponent loads the XAML and assigns the named fields, so it must run
            // before the properties return those elements.
            InitializeComponent();
        }
    }
}
