/*
 * Holds the settings of one gas tank as bindable parameters, which GasMixRefHelper reads from and
 * writes to the TankGas sections of the anode and cathode files.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;
using System;
using System.Diagnostics.CodeAnalysis;

namespace FuelCell5.Models
{
    public partial class Tank : ObservableObject
    {
        /// <summary>
        /// Label built from Indx, so Indx 3 gives Tank 3.
        /// </summary>
        public string Str => $"Tank {this.Indx}";
        [ObservableProperty]
        private int indx;

        [ObservableProperty]
        [NotNull]
        private ParamS? tankName;

        [ObservableProperty]
        [NotNull]
        private ParamS? gasName;

        [ObservableProperty]
        [NotNull]
        private ParamC? reformACType;

        [ObservableProperty]
        [NotNull]
        private ParamF? reformMax;

        [ObservableProperty]
        [NotNull]
        private ParamF? reformFraction;
        
        [ObservableProperty]
        [NotNull]
        private ParamF? reformPPM;

        [ObservableProperty]
        [NotNull]
        private ParamI? valveNo;

        public Tank(int i, string tname, string gname, eReformType rt, double refmax, double reffrac, double refppm, int vlv)
        {

            Indx = i;

            TankName = new ParamS(tname, "", "", "Tank Name", "tank name");
            GasName = new ParamS(gname, "", "", "Gas Name", "gas name");
            // The three labels pair by position with None, Anode and Cathode, and GasMixRefHelper
            // gives valve numbers only to Anode or Cathode tanks.
            ReformACType = new ParamC(rt,  "", "", "Reform Type", "reform type", ["Unused", "Anode", "Cathode"], [eReformType.None, eReformType.Anode, eReformType.Cathode]);
            ReformMax = new ParamF(refmax, "", "", "Controller (Liters/Minute)", "", 0, ">=", 1000, "<=");
            ReformFraction = new ParamF(reffrac, "", "", "Pure Fraction", "Fraction of gas that is fuel", 0, ">=", 4, "<=");
            // Concentration in parts per million, limited to 0 to 1E6, which is also the
            // placeholder value written for unused tanks.
            ReformPPM = new ParamF(refppm, "", "", "Gas Concentration (PPM)", "", 0, ">=", 1E6, "<=");
            // Valve number from 0 to 10, where 0 marks the tank as unused when settings are read
            // or written.
            ValveNo = new ParamI(vlv, "", "", "Valve No", "", 0, ">=", 10, "<=");

        }



    }
}
