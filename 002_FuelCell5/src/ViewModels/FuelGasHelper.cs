/*
 * Backs the anode or cathode gas-stream panel of the fuel cell setup with editable flow
 * parameters. It builds their defaults and choice lists from the instrument options for one side,
 * and keeps the three load-based coefficients consistent with each other using a purity fraction.
 * That fraction is read from the parent view model's AMG and mix helpers. Values are held in
 * display units and converted through unitsTolpm when saved or loaded. RunStart copies this side's
 * settings into the acquisition run state, then sends both sides' current flows through
 * SetGasFlow.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

namespace FuelCell5.ViewModels
{
    //Helper class to support for anode and cathode gas streams
    public partial class FuelGasHelper : ObservableValidator
    {
        /// <summary>
        /// Parent view model; GetPurityFraction reads its AnodeAMG/AnodeMix or
        /// CathodeAMG/CathodeMix helpers, so the parent must have them set before any recalculation
        /// or run start.
        /// </summary>
        private readonly ExpFuel_DVM DvmParent;
        /// <summary>
        /// Selects which side's option arrays, units and run-state stream every method uses; fixed
        /// for the lifetime of the helper.
        /// </summary>
        private readonly eSideAC GasSide;
        private readonly string GasName;
        private readonly string GasNameShort;
        private readonly string GasUnits;
        /// <summary>
        /// Decides the side label and whether the Load Based (Pure Fuel) and Stoichiometric modes
        /// are offered; None limits the choice to two modes.
        /// </summary>
        private readonly eStoichType stoichType;
        [ObservableProperty]
        private string anodeSpecialLabel;
        [ObservableProperty]
        private string cathodeSpecialLabel;

        [ObservableProperty]
        private bool enabled;
        [ObservableProperty]
        private bool enableStoich;
        [ObservableProperty]
        private ParamC controlType;
        [ObservableProperty]
        private bool isMainGasVisible;
        [ObservableProperty]
        private ParamC mainGasType;
        [ObservableProperty]
        private bool isLBFGrpVisible;
        [ObservableProperty]
        private ParamF min;
        [ObservableProperty]
        private ParamF loadMin;
        [ObservableProperty]
        private ParamF loadMult;
        [ObservableProperty]
        private ParamF loadPure;
        [ObservableProperty]
        private ParamF loadStoic;
        [ObservableProperty]
        private ParamF ramp;
        /// <summary>
        /// Set by RedoCalculation when the purity fraction sits at its 0.0001 floor, and cleared
        /// when Fixed Flow is selected.
        /// </summary>
        public bool errGasStoich;
        [ObservableProperty]
        private bool tbLoadMultEnabled;
        [ObservableProperty]
        private bool tbLoadPureEnabled;
        [ObservableProperty]
        private bool tbLoadStoicEnabled;
        [ObservableProperty]
        private bool isRampVisible;

        /// <summary>
        /// Stoichiometric ratio from the options; divided by the purity fraction to give the
        /// multiplier between the total-flow and stoich-ratio coefficients.
        /// </summary>
        readonly double stoich;
        /// <summary>
        /// Integer value of the side's flow-units enum, used as the divisor between stored and
        /// displayed flow values.
        /// </summary>
        readonly int factor;
        /// <summary>
        /// Stored value = displayed value * unitsTolpm; e.g. with factor 1000 this is 0.001, so a
        /// displayed Min of 100 is stored as 0.1.
        /// </summary>
        public double unitsTolpm;

        /// <summary>
        /// Builds a fresh helper for one side from the current instrument options; the anode and
        /// cathode branches follow the same steps with their own option fields.
        /// </summary>
        public FuelGasHelper(eSideAC mode, ExpFuel_DVM parent)
        {
            DvmParent = parent;
            InstrInfoOptions options = InstrInfo.GetOptions;

            GasSide = mode;
            if (GasSide == eSideAC.A)
            {
                GasName = "Anode";
                GasNameShort = options.AnodeFlowUnitsStringShort;
                GasUnits = options.AnodeFlowUnitsString;
                //
                stoichType = options.AnodeStoichType;
                AnodeSpecialLabel =  stoichType == eStoichType.PureFuel ? "Anode (H2)" : "Anode";
                // Pump fuel overrides the H2 label, so this check must stay after the stoich-type
                // assignment.
                if (options.EnableAnodeFuel == eFuelType.Pump) AnodeSpecialLabel = "Anode (Pump)";
                //
                Enabled = options.EnableAnodeFuel != eFuelType.None;
                stoich = options.AnodeStoich;
                factor = (int)options.AnodeFlowUnits;
                //
                List<int> lstValid = new List<int>();
                // Collects the indices of main-gas entries whose valve is not None; the index
                // doubles as the eAMGType value offered in the combo.
                for (int i = 0; i < options.AnodeMainGasArray.Length; i++)
                    if ((eAMGType)options.AnodeMainGasArray[i].Valve != eAMGType.None) lstValid.Add(i);
                // With no valid entry, index 1 is offered so the combo is never empty and
                // enmList[0] below exists.
                if (lstValid.Count == 0) lstValid.Add(1);
                string[] strLst = new string[lstValid.Count];
                Enum[] enmList = new Enum[lstValid.Count];
                for (int i = 0; i < lstValid.Count; i++)
                {
                    strLst[i] = options.AnodeMainGasArray[lstValid[i]].Name;
                    // Because the enum value equals the array index, GetPurityFraction can index
                    // AnodeMainGasArray directly with MainGasType.Value.
                    enmList[i] = (eAMGType)lstValid[i];
                }
                MainGasType = new ParamC(enmList[0], GasName + " Main Type", "MainGas Type", "", "", strLst, enmList);
                IsMainGasVisible = options.EnableAnodeMainGas;
            }
            else
            {
                GasName = "Cathode";
                GasNameShort = options.CathodeFlowUnitsStringShort;
                GasUnits = options.CathodeFlowUnitsString;
                //
                stoichType = options.CathodeStoichType;
                // Cathode label depends only on stoich type; unlike the anode side, the pump
                // setting does not change it.
                CathodeSpecialLabel = stoichType switch
                {
                    eStoichType.PureFuel => "Cathode (O2)",
                    eStoichType.Air => "Cathode (Air)",
                    eStoichType.O2AirSwitch => "Cathode (O2/Air)",
                    _ => "Cathode",
                };
                //
                Enabled = options.EnableCathodeFuel != eFuelType.None;
                stoich = options.CathodeStoich;
                factor = (int)options.CathodeFlowUnits;
                //
                List<int> lstValid = new List<int>();
                // Same valid-entry scan as the anode branch, against the cathode main-gas array.
                for (int i = 0; i < options.CathodeMainGasArray.Length; i++)
                    if ((eAMGType)options.CathodeMainGasArray[i].Valve != eAMGType.None) lstValid.Add(i);
                if (lstValid.Count == 0) lstValid.Add(1);
                string[] strLst = new string[lstValid.Count];
                Enum[] enmList = new Enum[lstValid.Count];
                for (int i = 0; i < lstValid.Count; i++)
                {
                    strLst[i] = options.CathodeMainGasArray[lstValid[i]].Name;
                    enmList[i] = (eAMGType)lstValid[i];
                }
                MainGasType = new ParamC(enmList[0], GasName + " Main Type", "MainGas Type", "", "", strLst, enmList);
                IsMainGasVisible = options.EnableCathodeMainGas;
            }

            IsRampVisible = options.EnableGasFlowRamp;
            // Derived after both branches so it uses the side's factor.
            unitsTolpm = 1d / factor;
            EnableStoich = stoichType != eStoichType.None;
            //
            string[] slct;
            Enum[] enm;
            // Four control modes with a stoich type, otherwise only Fixed Flow and Load Based
            // (Total Flow); the string and enum arrays must stay index-aligned.
            if (EnableStoich)
            {
                slct = new string[4] {
                    "Fixed Flow",
                    "Load Based (Total Flow)",
                    "Load Based (Pure Fuel)",
                    "Stoichiometric",
                };
                enm = new Enum[4] {
                    eGasControlMode.FixedFlow,
                    eGasControlMode.LoadTotalFlow,
                    eGasControlMode.LoadPureFlow,
                    eGasControlMode.Stoich
                };
            }
            else
            {
                slct = new string[2] {
                    "Fixed Flow",
                    "Load Based (Total Flow)" };
                enm = new Enum[2] {
                    eGasControlMode.FixedFlow,
                    eGasControlMode.LoadTotalFlow
                };
            }
            //
            IsLBFGrpVisible = false;
            //
            TbLoadMultEnabled = true;
            TbLoadPureEnabled = false;
            TbLoadStoicEnabled = false;
            errGasStoich = false;
            //
            ControlType = new ParamC(eGasControlMode.FixedFlow, GasName + " Type", "Control Type", "", "", slct, enm);
            // Defaults are written in stored units and divided by unitsTolpm into display units,
            // e.g. 0.1 with unitsTolpm 0.001 shows as 100.
            Min = new ParamF(0.1 / unitsTolpm, GasName + " Min", "Minimum", "Flow " + GasUnits, "Minimum flow, always applied to cell", new ParamLimits<double>(0, ">=", 1000000, "<="));
            //
            LoadMin = new ParamF(0.05 / unitsTolpm, GasName + " LoadMin", "Load Minimum", GasNameShort + " /Cell", "Calculate flow from the cell current", new ParamLimits<double>(0, ">=", 1000000, "<="));
            LoadMult = new ParamF(0.011 / unitsTolpm, GasName + " LoadMult", "Load Multiplier", "+" + GasNameShort + " /Amp /Cell (total flow)", "Calculate flow from the cell current", new ParamLimits<double>(0, ">=", 1000000, "<="));
            LoadPure = new ParamF(0, GasName + " LoadPure", "Load Pure", "+" + GasNameShort + " /Amp /Cell (pure fuel)", "Calculate flow from the cell current", new ParamLimits<double>(0, ">=", 1000000, "<="));
            // LoadStoic is a ratio, so its upper limit is 1000 rather than the flow limit used by
            // the other parameters.
            LoadStoic = new ParamF(0, GasName + " LoadStoic", "Load Stoic", "+Stoich Ratio", "Calculate flow from the cell current", new ParamLimits<double>(0, ">=", 1000, "<="));
            Ramp = new ParamF(0, GasName + " Ramp", "Ramp", "Ramp", "Use 0 for no ramping", new ParamLimits<double>(0, ">=", 1000000, "<="));
        }

        /// <summary>
        /// Clones an existing helper for a new parent: parameters get new Param objects built from
        /// prev's, plain fields are carried over, and the mode-dependent labels and enabled flags
        /// are reapplied.
        /// </summary>
        public FuelGasHelper(FuelGasHelper prev, ExpFuel_DVM parent)
        {
            //Initialize copies of Params
            ControlType = new ParamC(prev.ControlType);
            Min = new ParamF(prev.Min);
            LoadMin = new ParamF(prev.LoadMin);
            LoadMult = new ParamF(prev.LoadMult);
            LoadPure = new ParamF(prev.LoadPure);
            LoadStoic = new ParamF(prev.LoadStoic);
            Ramp = new ParamF(prev.Ramp);
            MainGasType = new ParamC(prev.MainGasType);

            //Initialize copies of values
            GasSide = prev.GasSide;
            GasName = prev.GasName;
            GasNameShort = prev.GasNameShort;
            GasUnits = prev.GasUnits;
            stoichType = prev.stoichType;
            Enabled = prev.Enabled;
            EnableStoich = prev.EnableStoich;
            IsMainGasVisible = prev.IsMainGasVisible;
            IsLBFGrpVisible = prev.IsLBFGrpVisible;
            errGasStoich = prev.errGasStoich;
            stoich = prev.stoich;
            factor = prev.factor;
            DvmParent = parent;
            unitsTolpm = prev.unitsTolpm;
            AnodeSpecialLabel = prev.AnodeSpecialLabel;
            CathodeSpecialLabel = prev.CathodeSpecialLabel;
            TbLoadMultEnabled = prev.TbLoadMultEnabled;
            TbLoadPureEnabled = prev.TbLoadPureEnabled;
            TbLoadStoicEnabled = prev.TbLoadStoicEnabled;
            IsRampVisible = prev.IsRampVisible;

            //Apply prev settings
            FlowCtrlMethodSelChng(ControlType);
        }


        /// <summary>
        /// Runs when the control-type combo changes; sender must be the ParamC whose selected
        /// item's Id is an eGasControlMode.
        /// </summary>
        [RelayCommand]
        public void FlowCtrlMethodSelChng(object sender)
        {
            eGasControlMode mode = (eGasControlMode)((ParamC)sender).SItem.Id;
            IsLBFGrpVisible = mode != eGasControlMode.FixedFlow;
            // Minimum is the only flow in Fixed Flow mode, so its label drops the word Minimum
            // there.
            Min.NameLong = IsLBFGrpVisible ? "Minimum Flow " + GasUnits : "Flow " + GasUnits;
            // Each load-based mode enables exactly one coefficient box, the one the user edits;
            // the other two are computed by RedoCalculation.
            if (mode == eGasControlMode.LoadTotalFlow)
            {
                TbLoadMultEnabled = true;
                TbLoadPureEnabled = false;
                TbLoadStoicEnabled = false;
            }
            else if (mode == eGasControlMode.LoadPureFlow)
            {
                TbLoadMultEnabled = false;
                TbLoadPureEnabled = true;
                TbLoadStoicEnabled = false;
            }
            else if (mode == eGasControlMode.Stoich)
            {
                TbLoadMultEnabled = false;
                TbLoadPureEnabled = false;
                TbLoadStoicEnabled = true;
            }
            else
            {
                // Fixed Flow leaves the coefficient box flags unchanged and only clears the purity
                // error.
                errGasStoich = false;
            }
        }

        /// <summary>
        /// When the main gas changes the purity fraction changes, so the coefficient the active
        /// mode edits is kept and the other two are recomputed from it.
        /// </summary>
        [RelayCommand]
        public void MainGasComboChng()
        {
            eGasControlMode mode = (eGasControlMode)ControlType.SItem.Id;
            //Only for load-based methods
            ParamF? param;
            switch (mode)
            {
                case eGasControlMode.LoadTotalFlow:
                    param = LoadMult;
                    break;
                case eGasControlMode.LoadPureFlow:
                    param = LoadPure;
                    break;
                case eGasControlMode.Stoich:
                    param = LoadStoic;
                    break;
                case eGasControlMode.FixedFlow:
                    param = null;
                    break;
                default:
                    // Any mode outside the four known ones throws rather than silently skipping
                    // the recalculation.
                    throw new Exception($"Unknown Control Mode: {mode}");
            }
            //
            if (param != null) RedoCalculation(param);
        }

        /// <summary>
        /// Keeps LoadMult, LoadPure and LoadStoic consistent, treating sender (compared by
        /// reference) as the edited one: LoadPure = LoadMult * purity and LoadStoic = LoadMult /
        /// (stoich / purity). E.g. stoich 1.5, purity 0.5 gives a multiplier of 3, so LoadMult 0.03
        /// gives LoadPure 0.015 and LoadStoic 0.01.
        /// </summary>
        [RelayCommand]
        void RedoCalculation(object sender)
        {
            ParamF param = (ParamF)sender;

            double pureFrac = GetPurityFraction();
            // Flooring purity avoids division by zero; the error flag is then true only when
            // purity was floored or lay just above the floor.
            if (pureFrac < 0.0001) pureFrac = 0.0001;
            errGasStoich = (pureFrac < 0.00011);

            double stoichMult = stoich / pureFrac;
            // Same floor for the stoich multiplier, so a zero stoich ratio cannot make the
            // divisions below divide by zero.
            if (stoichMult < 0.0001) stoichMult = 0.0001;

            if (param == LoadMult)
            {
                // All results are rounded to four significant figures.
                LoadPure.Value = MathUtils.SetSigFigs(LoadMult.Value * pureFrac, 4);
                LoadStoic.Value = MathUtils.SetSigFigs(LoadMult.Value / stoichMult, 4);
                // Change notifications are raised for the two recomputed parameters so bound
                // fields refresh.
                OnPropertyChanged(nameof(LoadPure));
                OnPropertyChanged(nameof(LoadStoic));
            }
            else if (param == LoadPure)
            {
                LoadMult.Value = MathUtils.SetSigFigs(LoadPure.Value / pureFrac, 4);
                // LoadStoic is derived from the just-updated LoadMult, so these two lines must
                // stay in this order.
                LoadStoic.Value = MathUtils.SetSigFigs(LoadMult.Value / stoichMult, 4);
                OnPropertyChanged(nameof(LoadMult));
                OnPropertyChanged(nameof(LoadStoic));
            }
            else if (param == LoadStoic)
            {
                LoadMult.Value = MathUtils.SetSigFigs(LoadStoic.Value * stoichMult, 4);
                // Likewise LoadPure uses the new LoadMult, keeping this order.
                LoadPure.Value = MathUtils.SetSigFigs(LoadMult.Value * pureFrac, 4);
                OnPropertyChanged(nameof(LoadMult));
                OnPropertyChanged(nameof(LoadPure));
            }
        }

        /// <summary>
        /// Returns the effective pure fraction of the stream. It starts from the side's base
        /// fraction, which the selected main-gas entry replaces. The AMG channel's pure fraction
        /// applies instead when AMG is enabled and either the main gas is AMG1 or main-gas
        /// selection is off. Enabled mix impurities then replace part of that gas, each weighted by
        /// its own reform fraction.
        /// </summary>
        private double GetPurityFraction()
        {
            InstrInfoOptions options = InstrInfo.GetOptions;
            //Get main AMG channel
            FuelAMGHelper fuelAMG;
            FuelMixHelper fuelMix;
            double pureFrac = 1;
            double sumFrac = 0;
            double purityMnGs = 1;
            double pureReformFrac = 1;
            double[] impurityPPM = new double[6];
            if (GasSide == eSideAC.A)
            {
                fuelAMG = DvmParent.AnodeAMG;
                fuelMix = DvmParent.AnodeMix;
                pureFrac = options.AnodeFraction;
                if (options.EnableAnodeMainGas)
                {
                    pureFrac = options.AnodeMainGasArray[(int)(eAMGType)MainGasType.Value].Fraction;
                    // AMG overrides the main-gas fraction only when the selected main gas is AMG1.
                    if (options.EnableAnodeAMG && (eAMGType)MainGasType.Value == eAMGType.AMG1) pureFrac = options.AnodeAMGArray[(int)(eAMGType)fuelAMG.Channel.Value].PureFraction;
                }
                else if (options.EnableAnodeAMG) pureFrac = options.AnodeAMGArray[(int)(eAMGType)fuelAMG.Channel.Value].PureFraction;
                // Mix entries are entered in ppm or percent; this scale turns them into fractions
                // (1e-6 or 1e-2).
                pureReformFrac = options.AnodeReformUnits == eReformUnits.ppm ? 1e-6 : 1e-2;
            }
            else
            {
                fuelAMG = DvmParent.CathodeAMG;
                fuelMix = DvmParent.CathodeMix;
                pureFrac = options.CathodeFraction;
                if (options.EnableCathodeMainGas)
                {
                    pureFrac = options.CathodeMainGasArray[(int)(eAMGType)MainGasType.Value].Fraction;
                    if (options.EnableCathodeAMG && (eAMGType)MainGasType.Value == eAMGType.AMG1) pureFrac = options.CathodeAMGArray[(int)(eAMGType)fuelAMG.Channel.Value].PureFraction;
                }
                else if (options.EnableCathodeAMG) pureFrac = options.CathodeAMGArray[(int)(eAMGType)fuelAMG.Channel.Value].PureFraction;
                pureReformFrac = options.CathodeReformUnits == eReformUnits.ppm ? 1e-6 : 1e-2;
            }
            for (int i = 0; i < impurityPPM.Length; i++) impurityPPM[i] = 0;
            // Only slots 1 to 5 are filled; slot 0 stays zero, so reform entry 0 never
            // contributes.
            if (fuelMix.Enable1) impurityPPM[1] = fuelMix.PPM1.Value * pureReformFrac;
            if (fuelMix.Enable2) impurityPPM[2] = fuelMix.PPM2.Value * pureReformFrac;
            if (fuelMix.Enable3) impurityPPM[3] = fuelMix.PPM3.Value * pureReformFrac;
            if (fuelMix.Enable4) impurityPPM[4] = fuelMix.PPM4.Value * pureReformFrac;
            if (fuelMix.Enable5) impurityPPM[5] = fuelMix.PPM5.Value * pureReformFrac;
            // Result = sum(reform fraction * impurity) + (1 - total impurity) * base purity. E.g.
            // base 0.4, one impurity of 25 percent with reform fraction 1: 0.25 + 0.75 * 0.4 =
            // 0.55.
            for (int i = 0; i < 6; i++)
            {
                purityMnGs -= impurityPPM[i];
                sumFrac += (GasSide == eSideAC.A ? options.AnodeReformArray[i].Fraction : options.CathodeReformArray[i].Fraction) * impurityPPM[i];
            }
            sumFrac += purityMnGs * pureFrac;
            return sumFrac;
        }

        /// <summary>
        /// Writes values in stored units by multiplying by unitsTolpm; LoadPure and LoadStoic are
        /// not written.
        /// </summary>
        public void SaveToConfig(TORVAVOConfig cfg, string sec)
        {
            cfg.Write((eGasControlMode)ControlType.Value, sec, ControlType.NameSave);
            cfg.Write((eAMGType)MainGasType.Value, sec, MainGasType.NameSave);
            cfg.Write(Min.Value * unitsTolpm, sec, Min.NameSave);
            cfg.Write(LoadMin.Value * unitsTolpm, sec, LoadMin.NameSave);
            cfg.Write(LoadMult.Value * unitsTolpm, sec, LoadMult.NameSave);
            cfg.Write(Ramp.Value * unitsTolpm, sec, Ramp.NameSave);
        }

        public void LoadFromConfig(TORVAVOConfig cfg, string sec)
        {
            // Each current value, converted to stored units, is the default when the key is
            // missing; reads are divided back into display units.
            ControlType.Value = (Enum)cfg.Read((eGasControlMode)ControlType.Value, sec, ControlType.NameSave);
            MainGasType.Value = (Enum)cfg.Read((eAMGType)MainGasType.Value, sec, MainGasType.NameSave);
            Min.Value = cfg.Read(Min.Value * unitsTolpm, sec, Min.NameSave) / unitsTolpm;
            LoadMin.Value = cfg.Read(LoadMin.Value * unitsTolpm, sec, LoadMin.NameSave) / unitsTolpm;
            LoadMult.Value = cfg.Read(LoadMult.Value * unitsTolpm, sec, LoadMult.NameSave) / unitsTolpm;
            Ramp.Value = cfg.Read(Ramp.Value * unitsTolpm, sec, Ramp.NameSave) / unitsTolpm;
            // Reapplies the mode's labels and box flags for the loaded control type; LoadPure and
            // LoadStoic are not recomputed here.
            FlowCtrlMethodSelChng(ControlType);
        }

        /// <summary>
        /// Builds a fragment that starts with "; " so it can be appended to a run comment, e.g. ";
        /// Anode: 0.5 &lt;units&gt;" in Fixed Flow mode, with the load terms and any positive ramp
        /// added.
        /// </summary>
        public string GetDescription()
        {
            string comment = "; " + GasName + ": ";
            if ((eGasControlMode)ControlType.Value == eGasControlMode.FixedFlow)
                comment += $"{Min.Value} {GasNameShort}";
            else
                comment += $"{Min.Value} {GasNameShort}; {LoadMin.Value}+ {LoadMult.Value} {GasNameShort} *I";
            if (Ramp.Value > 0) comment += $"; Ramp {Ramp.Value}";
            return comment;
        }

        /// <summary>
        /// Fills this side's stream in the run state. Load terms are zeroed in Fixed Flow mode so
        /// only Min applies, and a disabled side keeps its existing flow settings. Both sides'
        /// ramps and flows are then sent, so the other side's stream values must already be set.
        /// </summary>
        public void RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            InstrInfoOptions options = InstrInfo.GetOptions;
            AcquireRunFuel gasStream;
            eFuelType fuelType;
            if (GasSide == eSideAC.A)
            {
                gasStream = aRunState.Anode;
                fuelType = options.EnableAnodeFuel;
            }
            else
            {
                gasStream = aRunState.Cathode;
                fuelType = options.EnableCathodeFuel;
            }
            if (fuelType != eFuelType.None)
            {
                gasStream.Ramp = Ramp.Value;
                gasStream.Min = Min.Value;
                if ((eGasControlMode)ControlType.Value == eGasControlMode.FixedFlow)
                {
                    gasStream.LoadMin = 0;
                    gasStream.LoadMult = 0;
                }
                else
                {
                    gasStream.LoadMin = LoadMin.Value;
                    gasStream.LoadMult = LoadMult.Value;
                }
            }
            // Purity and stoich multiplier are set even when the side is disabled; a non-positive
            // purity gives a multiplier of 1 instead of dividing.
            gasStream.PureFraction = GetPurityFraction();
            if (gasStream.PureFraction > 0) gasStream.StoichMult = stoich / gasStream.PureFraction; else gasStream.StoichMult = 1.0;
            if (options.EnableGasFlowRamp) aRunState.torvavo890.SetGasFlowRamp(aRunState.Anode.Ramp, aRunState.Cathode.Ramp);
            // Each value is divided by the side's units factor and by its Correction, e.g. Min 100
            // with factor 1000 and Correction 1 sends 0.1.
            aRunState.torvavo890.SetGasFlow(aRunState.Anode.Min / (int)options.AnodeFlowUnits / aRunState.Anode.Correction, aRunState.Anode.LoadMin / (int)options.AnodeFlowUnits / aRunState.Anode.Correction, aRunState.Anode.LoadMult / (int)options.AnodeFlowUnits / aRunState.Anode.Correction, 
                aRunState.Cathode.Min / (int)options.CathodeFlowUnits / aRunState.Cathode.Correction, aRunState.Cathode.LoadMin / (int)options.CathodeFlowUnits / aRunState.Cathode.Correction, aRunState.Cathode.LoadMult / (int)options.CathodeFlowUnits / aRunState.Cathode.Correction);
        }
    }
}
