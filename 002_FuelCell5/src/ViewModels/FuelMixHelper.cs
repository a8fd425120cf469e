/*
 * Holds the five mixing-gas channels for one side (anode or cathode): an amount and an on flag for
 * each channel, plus enable flags taken from the instrument options. The constructor reads that
 * side's units, channel names and valve settings from InstrInfo.GetOptions and builds the
 * parameter objects, and the copy constructor clones them. Amounts are kept in the user's units
 * (ppm or %), and UserToPPM turns them into ppm when they are written to config, read back from
 * it, and sent to the instrument in RunStart. GetDescription builds a short summary of the
 * channels that are enabled and have a positive amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FuelCell5.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;
using static System.Math;
using System.Windows.Documents;
using System.Windows.Media.Media3D;

namespace FuelCell5.ViewModels
{
    public partial class FuelMixHelper : ObservableValidator
    {
        /// <summary>
        /// Chooses which options arrays the constructor reads and which instrument calls RunStart
        /// makes (SetReformA* or SetReformC*).
        /// </summary>
        eSideAC activeSideMode;
        string sideAC = "";
        string mixUnits = "";
        string mixUnitsLong = "";
        /// <summary>
        /// The ppm default is replaced in the constructor by the units configured for the side.
        /// </summary>
        eReformUnits Units = eReformUnits.ppm;

        /// <summary>
        /// Upper limit for each amount in user units: 1e6 for ppm, 100 for %.
        /// </summary>
        double ppmLimit = 0.0;
        /// <summary>
        /// Multiplier from user units to ppm: 1 for ppm, 10000 for %, so 2.5 % becomes 25000 ppm.
        /// </summary>
        public double UserToPPM = 0.0;

        /// <summary>
        /// When false, GetDescription returns an empty string.
        /// </summary>
        [ObservableProperty]
        bool enabled = false;
        /// <summary>
        /// Enable1 to Enable5 are true when the options entry for that channel has Valve &gt; 0.
        /// They gate GetDescription only; RunStart sends all five amounts whatever their value.
        /// </summary>
        [ObservableProperty]
        bool enable1 = false;
        [ObservableProperty]
        bool enable2 = false;
        [ObservableProperty]
        bool enable3 = false;
        [ObservableProperty]
        bool enable4 = false;
        [ObservableProperty]
        bool enable5 = false;


        /// <summary>
        /// Despite the name, these amounts are held in user units, which are % when the side is set
        /// to percent.
        /// </summary>
        [ObservableProperty]
        ParamF pPM1;
        [ObservableProperty]
        ParamF pPM2;
        [ObservableProperty]
        ParamF pPM3;
        [ObservableProperty]
        ParamF pPM4;
        [ObservableProperty]
        ParamF pPM5;
        [ObservableProperty]
        ParamB isOn1;
        [ObservableProperty]
        ParamB isOn2;
        [ObservableProperty]
        ParamB isOn3;
        [ObservableProperty]
        ParamB isOn4;
        [ObservableProperty]
        ParamB isOn5;
        [ObservableProperty]
        string mixGasGrpHdrTxt;

        public FuelMixHelper(eSideAC mode)
        {
            activeSideMode = mode;
            Models.InstrInfoOptions options = Models.InstrInfo.GetOptions;
            // Slots 1 to 5 give the channel labels. Slot 0 is filled but never read, and slots
            // past the options array length stay null.
            var options_array = new string[6];
            if (activeSideMode == eSideAC.A)
            {
                sideAC = "Anode";
                Units = options.AnodeReformUnits;
                for (int i=0; i<options.AnodeReformArray.Length; i++)
                    options_array[i] = options.AnodeReformArray[i].Name;
                Enabled = options.EnableAnodeReform;
                // Channels 1 to 5 map to options indices 1 to 5; index 0 is not a channel.
                Enable1 = (options.AnodeReformArray[1].Valve > 0);
                Enable2 = (options.AnodeReformArray[2].Valve > 0);
                Enable3 = (options.AnodeReformArray[3].Valve > 0);
                Enable4 = (options.AnodeReformArray[4].Valve > 0);
                Enable5 = (options.AnodeReformArray[5].Valve > 0);
            }
            else
            {
                sideAC = "Cathode";
                Units = options.CathodeReformUnits;
                for (int i = 0; i < options.CathodeReformArray.Length; i++)
                    options_array[i] = options.CathodeReformArray[i].Name;
                Enabled = options.EnableCathodeReform;
                Enable1 = (options.CathodeReformArray[1].Valve > 0);
                Enable2 = (options.CathodeReformArray[2].Valve > 0);
                Enable3 = (options.CathodeReformArray[3].Valve > 0);
                Enable4 = (options.CathodeReformArray[4].Valve > 0);
                Enable5 = (options.CathodeReformArray[5].Valve > 0);
            }

            if (Units == eReformUnits.ppm)
            {
                mixUnits = "ppm";
                mixUnitsLong = "PPM of gas to be added to the main fuel gas";
                ppmLimit = 1e6;
                UserToPPM = 1;
            }
            else
            {
                mixUnits = "%";
                mixUnitsLong = "Percent of gas to be added to the main fuel gas";
                ppmLimit = 100.0;
                UserToPPM = 10000;
            }
            MixGasGrpHdrTxt = "Mixing Gas (" + mixUnits + ")";
            // Each amount starts at 0 and is limited to [0, ppmLimit]. The save name is prefixed
            // with the side, so anode and cathode keys stay distinct even when both sides share a
            // config section.
            PPM1 = new ParamF(0.0, sideAC+" MixPPM1", "Mix PPM 1", "", mixUnitsLong,
                    new ParamLimits<double>(0.0, ">=", ppmLimit, "<="));
            PPM2 = new ParamF(0.0, sideAC+" MixPPM2", "Mix PPM 2", "", mixUnitsLong,
                    new ParamLimits<double>(0.0, ">=", ppmLimit, "<="));
            PPM3 = new ParamF(0.0, sideAC+" MixPPM3", "Mix PPM 3", "", mixUnitsLong,
                    new ParamLimits<double>(0.0, ">=", ppmLimit, "<="));
            PPM4 = new ParamF(0.0, sideAC+" MixPPM4", "Mix PPM 4", "", mixUnitsLong,
                    new ParamLimits<double>(0.0, ">=", ppmLimit, "<="));
            PPM5 = new ParamF(0.0, sideAC+" MixPPM5", "Mix PPM 5", "", mixUnitsLong,
                    new ParamLimits<double>(0.0, ">=", ppmLimit, "<="));
            // The label joins the option's name with the channel number, as in "<name> (ch1)".
            IsOn1 = new ParamB(false, sideAC+" Used1", "Mix Used 1", options_array[1]+" (ch1)", "");
            IsOn2 = new ParamB(false, sideAC+" Used2", "Mix Used 2", options_array[2]+" (ch2)", "");
            IsOn3 = new ParamB(false, sideAC+" Used3", "Mix Used 3", options_array[3]+" (ch3)", "");
            IsOn4 = new ParamB(false, sideAC+" Used4", "Mix Used 4", options_array[4]+" (ch4)", "");
            IsOn5 = new ParamB(false, sideAC+" Used5", "Mix Used 5", options_array[5]+" (ch5)", "");
        }
        /// <summary>
        /// Builds new parameter objects from prev's and copies the unit and side state as is,
        /// without reading the options again. The copy therefore keeps prev's side and units.
        /// </summary>
        public FuelMixHelper(FuelMixHelper prev)
        {
            PPM1 = new ParamF(prev.PPM1);
            PPM2 = new ParamF(prev.PPM2);
            PPM3 = new ParamF(prev.PPM3);
            PPM4 = new ParamF(prev.PPM4);
            PPM5 = new ParamF(prev.PPM5);
            IsOn1 = new ParamB(prev.IsOn1);
            IsOn2 = new ParamB(prev.IsOn2);
            IsOn3 = new ParamB(prev.IsOn3);
            IsOn4 = new ParamB(prev.IsOn4);
            IsOn5 = new ParamB(prev.IsOn5);
            Enabled = prev.Enabled;
            Enable1 = prev.Enable1;
            Enable2 = prev.Enable2;
            Enable3 = prev.Enable3;
            Enable4 = prev.Enable4;
            Enable5 = prev.Enable5;
            // The rest are evaluated from the user's choice of A or C
            activeSideMode = prev.activeSideMode;
            sideAC = prev.sideAC;
            mixUnits = prev.mixUnits;
            mixUnitsLong = prev.mixUnitsLong;
            MixGasGrpHdrTxt = prev.MixGasGrpHdrTxt;
            ppmLimit = prev.ppmLimit;
            Units = prev.Units;
            UserToPPM = prev.UserToPPM;
        }

        /// <summary>
        /// Amounts are written in ppm, so 2.5 % is stored as 25000.
        /// </summary>
        public void SaveToConfig(TORVAVOConfig cfg, string sec)
        {
            cfg.Write(PPM1.Value * UserToPPM, sec, PPM1.NameSave);
            cfg.Write(PPM2.Value * UserToPPM, sec, PPM2.NameSave);
            cfg.Write(PPM3.Value * UserToPPM, sec, PPM3.NameSave);
            cfg.Write(PPM4.Value * UserToPPM, sec, PPM4.NameSave);
            cfg.Write(PPM5.Value * UserToPPM, sec, PPM5.NameSave);
            // Any channel with a positive amount is switched on before the flags are written, and
            // this also changes the flag in memory. Flags are never cleared here.
            if (PPM1.Value > 0) IsOn1.Value = true;
            if (PPM2.Value > 0) IsOn2.Value = true;
            if (PPM3.Value > 0) IsOn3.Value = true;
            if (PPM4.Value > 0) IsOn4.Value = true;
            if (PPM5.Value > 0) IsOn5.Value = true;
            cfg.Write(IsOn1.Value, sec, IsOn1.NameSave);
            cfg.Write(IsOn2.Value, sec, IsOn2.NameSave);
            cfg.Write(IsOn3.Value, sec, IsOn3.NameSave);
            cfg.Write(IsOn4.Value, sec, IsOn4.NameSave);
            cfg.Write(IsOn5.Value, sec, IsOn5.NameSave);
        }

        /// <summary>
        /// Stored ppm values are divided back into user units, so 25000 is read as 2.5 when the
        /// side uses %. A missing key reads as an amount of 0 with its flag on.
        /// </summary>
        public void LoadFromConfig(TORVAVOConfig cfg, string sec)
        {
            PPM1.Value = cfg.Read(0.0, sec, PPM1.NameSave)/UserToPPM;
            PPM2.Value = cfg.Read(0.0, sec, PPM2.NameSave)/UserToPPM;
            PPM3.Value = cfg.Read(0.0, sec, PPM3.NameSave)/UserToPPM;
            PPM4.Value = cfg.Read(0.0, sec, PPM4.NameSave)/UserToPPM;
            PPM5.Value = cfg.Read(0.0, sec, PPM5.NameSave)/UserToPPM;
            IsOn1.Value = cfg.Read(true, sec, IsOn1.NameSave);
            IsOn2.Value = cfg.Read(true, sec, IsOn2.NameSave);
            IsOn3.Value = cfg.Read(true, sec, IsOn3.NameSave);
            IsOn4.Value = cfg.Read(true, sec, IsOn4.NameSave);
            IsOn5.Value = cfg.Read(true, sec, IsOn5.NameSave);
            // These lines must come after the flags are read: a channel stored as off is loaded
            // with an amount of 0, whatever amount was saved.
            if (!IsOn1.Value) PPM1.Value = 0;
            if (!IsOn2.Value) PPM2.Value = 0;
            if (!IsOn3.Value) PPM3.Value = 0;
            if (!IsOn4.Value) PPM4.Value = 0;
            if (!IsOn5.Value) PPM5.Value = 0;
        }

        public string GetDescription()
        {
            // A side with mixing disabled contributes no text at all.
            if (Enabled == false) return "";
            var s = "";
            // A channel appears only when it is enabled by its valve and its amount is above 0.
            // The amount is shown in user units without conversion.
            if (Enable1 && PPM1.Value > 0) s = s + (IsOn1.NameLong)+": "+PPM1.Value.ToString()+" ";
            if (Enable2 && PPM2.Value > 0) s = s + (IsOn2.NameLong)+": "+PPM2.Value.ToString()+" ";
            if (Enable3 && PPM3.Value > 0) s = s + (IsOn3.NameLong)+": "+PPM3.Value.ToString()+" ";
            if (Enable4 && PPM4.Value > 0) s = s + (IsOn4.NameLong)+": "+PPM4.Value.ToString()+" ";
            if (Enable5 && PPM5.Value > 0) s = s + (IsOn5.NameLong)+": "+PPM5.Value.ToString()+" ";
            // The text begins with "; Mix " and the unit so it can be appended to another
            // description. It is empty when no channel qualifies.
            if (s.Length > 0) return "; Mix " + mixUnits + ": " + s;
            return "";
        }
        /// <summary>
        /// Sends the five amounts, converted to ppm, as reform flows for this side, with 0 as the
        /// sixth value, then sets the reform mode. The Enabled and Enable flags and IsOn are not
        /// checked here, so only zero amounts (for example, those zeroed on load) send no flow.
        /// </summary>
        public void RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            bool mix_on = false;
            // The mode is 1 if any amount is positive and 0 otherwise. For example, amounts of 0,
            // 0, 3, 0, 0 turn it on.
            if (PPM1.Value > 0 || PPM2.Value > 0 || PPM3.Value > 0 || PPM4.Value > 0 || PPM5.Value > 0) mix_on = true;
            int on_off = 0;
            if (mix_on) on_off = 1;
            if (activeSideMode == eSideAC.A)
            {
                aRunState.torvavo890.SetReformAFlow(
                    UserToPPM * PPM1.Value, UserToPPM * PPM2.Value, UserToPPM * PPM3.Value,
                    UserToPPM * PPM4.Value, UserToPPM * PPM5.Value, 0);
                aRunState.torvavo890.SetReformAMode(on_off);
            }
            else
            {
                aRunState.torvavo890.SetReformCFlow(
                    UserToPPM * PPM1.Value, UserToPPM * PPM2.Value, UserToPPM * PPM3.Value,
                    UserToPPM * PPM4.Value, UserToPPM * PPM5.Value, 0);
                aRunState.torvavo890.SetReformCMode(on_off);
            }
        }
    }
}
