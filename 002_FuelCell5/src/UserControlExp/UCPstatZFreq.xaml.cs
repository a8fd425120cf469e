/*
 * Exposes eight named elements from the control's XAML as object-typed read-only properties;
 * because the type is object, callers must cast before reading or setting values.
 */
using System.Windows;
using System.Windows.Controls;

namespace FuelCell5.UserControlExp
{
    public partial class UCPstatZFreq : UserControl
    {
        public object UCTBAMV => TBAMV;
        public object UCTBAMA => TBAMA;
        public object UCTBINTS => TBINTS;
        public object UCTBINTC => TBINTC; 
        public object UCTBFINF => TBFINF;
        public object UCTBINF => TBINF;
        public object UCTBLININT => TBLININT;
        public object UCTBLOGINT => TBLOGINT;

        public UCPstatZFreq()
        {
            InitializeComponent();
        }
    }
}
