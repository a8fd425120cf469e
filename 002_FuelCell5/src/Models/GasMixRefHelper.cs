/*
 * Keeps the five gas tanks of the reformer setup and moves them to and from two config files, one
 * for the anode side and one for the cathode side. GetIni fills the tanks from both files and sets
 * IsEnabled. SetIni writes the tanks back, giving each one a valve number from its Anode or
 * Cathode type. Both methods index Tanks 0 to 4 directly, so the collection must hold at least
 * five tanks, as the constructor provides.
 */
using JalteMex;
using JalteMex.Param;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FuelCell5.Models
{
    public partial class GasMixRefHelper : ObservableValidator
    {
        public ObservableCollection<Tank> Tanks { get; set; } = [];

        [ObservableProperty]
        private  bool isEnabled;

        [ObservableProperty]
        [NotNull]
        private ParamC? reformAnodeUnits;

        /// <summary>
        /// ReformerType values for the anode and cathode files: 1 means that side has tanks in use
        /// and 0 means none. SetIni works both out again from the tank types before writing.
        /// </summary>
        int rnode, calrtype;

        public GasMixRefHelper()
        {
            this.IsEnabled = false;

            rnode = calrtype = 0;

            // Starts in PPM, and the two display labels pair by position with the two enum values.
            this.ReformAnodeUnits = new ParamC(eReformUnits.ppm, "", "", "Concentration Display Units", "",
                ["PPM", "Percent"], [eReformUnits.ppm, eReformUnits.percent]);
            
            // Tank numbers run 1 to 5, matching the TankGas1 to TankGas5 sections, and the
            // starting values equal the placeholders SetIni writes for an unused tank.
            for (int i=0;i<5; ++i)
                Tanks.Add(new Tank(i+1, "N/A", "N/A", eReformType.None, 1, 1, 1.0E6, 0));

        }




        public void GetIni(TORVAVOConfig aIni, TORVAVOConfig cIni)
        {

            // The current value is passed as the fallback argument here and in each Read below,
            // and the result is cast back to eReformUnits.
            ReformAnodeUnits.Value = aIni.Read<eReformUnits>((eReformUnits)ReformAnodeUnits.Value, "Program", "ReformerUnits");

            this.rnode = aIni.Read(rnode, "Program", "ReformerType");

            // Anode tank sections are read only when the anode file reports ReformerType 1, while
            // the cathode pass below has no such check.
            if (rnode == 1)
            {
                for (int j = 0; j < 5; j++)
                {
                    Tanks[j].ValveNo.Value = aIni.Read(Tanks[j].ValveNo.Value, $"TankGas{j + 1}", "ValveNo");
                    if (Tanks[j].ValveNo.Value != 0)
                    {
                        Tanks[j].ReformACType.Value = eReformType.Anode;
                        Tanks[j].TankName.Value = aIni.Read(Tanks[j].TankName.Value, $"TankGas{j + 1}", "TankName");
                        Tanks[j].GasName.Value = aIni.Read(Tanks[j].GasName.Value, $"TankGas{j + 1}", "ComponentName");
                        Tanks[j].ReformPPM.Value = aIni.Read(Tanks[j].ReformPPM.Value, $"TankGas{j + 1}", "ComponentConc");
                        Tanks[j].ReformMax.Value = aIni.Read(Tanks[j].ReformMax.Value, $"TankGas{j + 1}", "FlowScale");
                        Tanks[j].ReformFraction.Value = aIni.Read(Tanks[j].ReformFraction.Value, $"TankGas{j + 1}", "PureFraction");
                    }
                }
            }

            calrtype = cIni.Read(calrtype, "Program", "ReformerType");

            // Each tank's ValveNo is read again from the cathode file. A tank with a nonzero valve
            // number in both files therefore ends up Cathode, with its names and values taken from
            // the cathode file.
            for (int j = 0; j < 5; j++)
            {
                Tanks[j].ValveNo.Value = cIni.Read(Tanks[j].ValveNo.Value, $"TankGas{j + 1}", "ValveNo");
                if (Tanks[j].ValveNo.Value != 0)
                {
                    Tanks[j].ReformACType.Value = eReformType.Cathode;
                    Tanks[j].TankName.Value = cIni.Read(Tanks[j].TankName.Value, $"TankGas{j + 1}", "TankName");
                    Tanks[j].GasName.Value = cIni.Read(Tanks[j].GasName.Value, $"TankGas{j + 1}", "ComponentName");
                    Tanks[j].ReformPPM.Value = cIni.Read(Tanks[j].ReformPPM.Value, $"TankGas{j + 1}", "ComponentConc");
                    Tanks[j].ReformMax.Value = cIni.Read(Tanks[j].ReformMax.Value, $"TankGas{j + 1}", "FlowScale");
                    Tanks[j].ReformFraction.Value = cIni.Read(Tanks[j].ReformFraction.Value, $"TankGas{j + 1}", "PureFraction");
                }
            }

            // Enabled when either file reported ReformerType 1; for example, anode 0 and cathode 1
            // gives true.
            this.IsEnabled = (rnode == 1 || calrtype == 1);

        }



        public void SetIni(TORVAVOConfig aIni, TORVAVOConfig cIni)
        {
            this.rnode = 0;

            // When IsEnabled is false, valve numbers are left as they are and rnode stays 0, but
            // the tank sections below are still written from those numbers.
            if (this.IsEnabled)
                for (int j = 0; j < 5; j++)
                {
                    Tanks[j].ValveNo.Value = 0;
                    if ((eReformType)Tanks[j].ReformACType.Value == eReformType.Anode)
                    {
                        // The valve number is the tank's 1-based position, so index 2 gets valve
                        // 3.
                        Tanks[j].ValveNo.Value = j+1;
                        this.rnode = 1;
                    }
                }

            aIni.Write(this.rnode, "Program", "ReformerType");
            aIni.Write((eReformUnits)ReformAnodeUnits.Value, "Program", "ReformerUnits");

            for (int j = 0; j < 5; j++)
            if (Tanks[j].ValveNo.Value == 0)
            {
                // An unused tank gets the same placeholder values the constructor uses.
                aIni.Write("N/A", $"TankGas{j + 1}", "TankName");
                aIni.Write("N/A", $"TankGas{j + 1}", "ComponentName");
                aIni.Write(1E6, $"TankGas{j + 1}", "ComponentConc");
                aIni.Write(    1, $"TankGas{j + 1}", "FlowScale");
                aIni.Write(    1, $"TankGas{j + 1}", "PureFraction");
                aIni.Write(    0, $"TankGas{j + 1}", "ValveNo");
            }
            else
            {
                aIni.Write(Tanks[j].TankName.Value, $"TankGas{j + 1}", "TankName");
                aIni.Write(Tanks[j].GasName.Value, $"TankGas{j + 1}", "ComponentName");
                aIni.Write(Tanks[j].ReformPPM.Value, $"TankGas{j + 1}", "ComponentConc");
                aIni.Write(Tanks[j].ReformMax.Value, $"TankGas{j + 1}", "FlowScale");
                aIni.Write(Tanks[j].ReformFraction.Value, $"TankGas{j + 1}", "PureFraction");
                aIni.Write(Tanks[j].ValveNo.Value, $"TankGas{j + 1}", "ValveNo");
            }




            this.calrtype = 0;

            if (this.IsEnabled)
                for (int j = 0; j < 5; j++)
                {
                    // This pass overwrites the valve numbers set for the anode file, so the anode
                    // writes must finish first. For example, an Anode tank at index 2 gets valve 3
                    // in the anode file, is reset to 0 here and is written to the cathode file
                    // with placeholders. Afterwards the tanks keep the cathode-side valve numbers.
                    Tanks[j].ValveNo.Value = 0;
                    if ((eReformType)Tanks[j].ReformACType.Value == eReformType.Cathode)
                    {
                        Tanks[j].ValveNo.Value = j+1;
                        this.calrtype = 1;
                    }
                }


            cIni.Write(this.calrtype, "Program", "ReformerType");

            for (int j = 0; j < 5; j++)
            if (Tanks[j].ValveNo.Value == 0)
            {
                cIni.Write("N/A", $"TankGas{j + 1}", "TankName");
                cIni.Write("N/A", $"TankGas{j + 1}", "ComponentName");
                cIni.Write(1E6, $"TankGas{j + 1}", "ComponentConc");
                cIni.Write(1, $"TankGas{j + 1}", "FlowScale");
                cIni.Write(1, $"TankGas{j + 1}", "PureFraction");
                cIni.Write(0, $"TankGas{j + 1}", "ValveNo");
            }
            else
            {
                cIni.Write(Tanks[j].TankName.Value, $"TankGas{j + 1}", "TankName");
                cIni.Write(Tanks[j].GasName.Value, $"TankGas{j + 1}", "ComponentName");
                cIni.Write(Tanks[j].ReformPPM.Value, $"TankGas{j + 1}", "ComponentConc");
                cIni.Write(Tanks[j].ReformMax.Value, $"TankGas{j + 1}", "FlowScale");
                cIni.Write(Tanks[j].ReformFraction.Value, $"TankGas{j + 1}", "PureFraction");
                cIni.Write(Tanks[j].ValveNo.Value, $"TankGas{j + 1}", "ValveNo");
            }


        }




    }
}
