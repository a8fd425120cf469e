/*
 * Holds the settings of one gas port as bindable parameters: whether the port is used, its gas
 * name, the pure fraction of reactant fuel and a flow correction factor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.Models
{
    public partial class Port : ObservableObject
    {
        [ObservableProperty]
        private int indx;

        [ObservableProperty]
        private ParamB usePort;

        [ObservableProperty]
        private ParamS gasName;

        [ObservableProperty]
        private ParamF fraction;
        
        [ObservableProperty]
        private ParamF correction;

        /// <summary>
        /// The character only labels the use flag. Fraction is limited to 0 to 4 and correction to
        /// 0 to 1000.
        /// </summary>
        public Port(char c, string gname, double frac, double corr)
        {
            UsePort = new ParamB(false, "", "", $"Use Port{c}", "Use this gas port");
            GasName = new ParamS(gname, "", "", "Gas Name", "gas name");

            Fraction = new ParamF(frac, "", "", "Pure Fraction", "Fraction of the gas that is the reactant fuel", 0, ">=", 4, "<=");
            Correction = new ParamF(corr, "", "", "Flow Correction", "Correct MFC flow for uncalibrated gas mixture", 0, ">=", 1000, "<=");
        }
    }
}
