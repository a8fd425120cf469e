/*
 * Holds the pump settings for one side of the cell, anode or cathode, and keeps the editing view
 * and the stored and run-time values in step. The first constructor builds the control-type and
 * main-gas choices and default parameters from the instrument options. The second copies another
 * helper. Selecting a control mode toggles which load fields are editable. Editing one of
 * LoadMult, LoadPure or LoadStoic recomputes the other two through a gas coefficient that
 * GetGasCoef derives from the parent's mix and AMG settings. Flow values are shown multiplied by
 * WorkPumpUnits and divided back on save, on run start, and when passed to the instrument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;
using FuelCell5.Models;

namespace FuelCell5.ViewModels
{
    public partial class FuelPumpHelper : ObservableValidator
    {
        /// <summary>
        /// Selected gas control mode; its choice list has four entries only when EnableStoich is
        /// true, otherwise just Fixed Flow and Load Based (Total Flow).
        /// </summary>
        [ObservableProperty]
        private ParamC controlType;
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
        [ObservableProperty]
        private ParamC mainGasType;
        /// <summary>
        /// True for every mode except FixedFlow; set by PumpCtrlMethodSelChng.
        /// </summary>
        [ObservableProperty]
        private bool isLBFGrpVisible;
        [ObservableProperty]
        private bool isMainGasVisible;
        /// <summary>
        /// In a load mode exactly one of the three Tb flags is true, matching the parameter that
        /// mode edits.
        /// </summary>
        [ObservableProperty]
        private bool tbLoadMultEnabled;
        [ObservableProperty]
        private bool tbLoadPureEnabled;
        [ObservableProperty]
        private bool tbLoadStoicEnabled;
        [ObservableProperty]
        private bool enabled;
        [ObservableProperty]
        private bool enableStoich;

        /// <summary>
        /// Source of the AnodeAMG/CathodeAMG and AnodeMix/CathodeMix helpers that GetGasCoef reads,
        /// so it must be set before any recalculation.
        /// </summary>
        private ExpFuel_DVM Parent;
        private eSideAC Side;
        private string SectionName;
        private string UnitStrShort;
        private string UnitStr;
        private eStoichType StoichType;
        /// <summary>
        /// Plain field rather than an observable property, so changing it raises no change
        /// notification; RedoCalculation sets it when the gas coefficient reaches its lower clamp.
        /// </summary>
        public bool errGasStoich;
        /// <summary>
        /// Per-side stoichiometric ratio from the options; RedoCalculation divides it by the gas
        /// coefficient to get the LoadStoic conversion factor.
        /// </summary>
        private double Stoich;
        private int WorkPumpUnits;
        /// <summary>
        /// Reciprocal of WorkPumpUnits, used for both sides; multiplying by it turns a displayed
        /// flow into the stored form, and dividing turns it back.
        /// </summary>
        private double FlowDenomOnlyCathode;

        /// <summary>
        /// Both branches follow the same steps against the anode or cathode option set;
        /// EnableStoich and the control-type list depend only on StoichType, which both branches
        /// set to the same value.
        /// </summary>
        public FuelPumpHelper(eSideAC mode, ExpFuel_DVM parent)
        {
            Parent = parent;
            InstrInfoOptions FuelOptions = InstrInfo.GetOptions;
            Side = mode;
            // Populate side-specific properties
            if (Side == eSideAC.A)
            {
                SectionName = "Anode";
                UnitStrShort = FuelOptions.AnodePumpUnitsStringShort;
                UnitStr = FuelOptions.AnodePumpUnitsString;
                StoichType = eStoichType.None;
                Enabled = FuelOptions.EnableAnodePump;
                Stoich = FuelOptions.AnodeStoich;
                WorkPumpUnits = (int)(FuelOptions.AnodePumpUnits);
                // main gas
                // find enabled entries...
                List<int> indList = new List<int>();
                // Only main-gas entries with a nonzero Valve become selectable; their array
                // indices are kept so the combo value maps back to the options array.
                for (int i = 0; i < FuelOptions.AnodeMainGasArray.Length; i++)
                    if (FuelOptions.AnodeMainGasArray[i].Valve != 0)
                        indList.Add(i);
                // If no entry has a valve, index 1 is offered anyway, so the list is never empty
                // and itemValues[0] always exists as the default.
                if (indList.Count == 0) indList.Add(1);
                string[] itemNames = new string[indList.Count];
                Enum[] itemValues = new Enum[indList.Count];
                for (int i = 0; i < indList.Count; i++)
                {
                    itemNames[i] = FuelOptions.AnodeMainGasArray[indList[i]].Name;
                    // The combo value is the array index cast to eAMGType; GetGasCoef casts it
                    // back to an int to index the main-gas array.
                    itemValues[i] = (eAMGType)indList[i];
                }
                MainGasType = new ParamC(itemValues[0], SectionName + " Main Type", "MainGas Type", "", "",
                                         itemNames, itemValues);
                IsMainGasVisible = FuelOptions.EnableAnodeMainGas;
            }
            else
            {
                SectionName = "Cathode";
                UnitStrShort = FuelOptions.CathodePumpUnitsStringShort;
                UnitStr = FuelOptions.CathodePumpUnitsString;
                StoichType = eStoichType.None;
                Enabled = FuelOptions.EnableCathodePump;
                Stoich = FuelOptions.CathodeStoich;
                WorkPumpUnits = (int)(FuelOptions.CathodePumpUnits);
                // main gas
                // find enabled entries...
                List<int> indList = new List<int>();
                for (int i = 0; i < FuelOptions.CathodeMainGasArray.Length; i++)
                    if (FuelOptions.CathodeMainGasArray[i].Valve != 0)
                        indList.Add(i);
                if (indList.Count == 0) indList.Add(1);
                string[] itemNames = new string[indList.Count];
                Enum[] itemValues = new Enum[indList.Count];
                for (int i = 0; i < indList.Count; i++)
                {
                    itemNames[i] = FuelOptions.CathodeMainGasArray[indList[i]].Name;
                    itemValues[i] = (eAMGType)indList[i];
                }
                MainGasType = new ParamC(itemValues[0], SectionName + " Main Type", "MainGas Type", "", "",
                                         itemNames, itemValues);
                IsMainGasVisible = FuelOptions.EnableCathodeMainGas;
            }

            // Example: WorkPumpUnits 1000 gives 0.001, so the defaults below become Min 25,
            // LoadMin 50 and LoadMult 110 in displayed units.
            FlowDenomOnlyCathode = 1.0 / WorkPumpUnits; // avoid repeated divisions

            EnableStoich = (int)StoichType != 0;
            string[] itemTypeNamesToPass;
            Enum[] itemTypeValuesToPass;
            if (EnableStoich)
            {
                itemTypeNamesToPass = new string[] { "Fixed Flow", "Load Based (Total Flow)", "Load Based (Pure Fuel)", "Stoichiometric" };
                itemTypeValuesToPass = new Enum[] { eGasControlMode.FixedFlow, eGasControlMode.LoadTotalFlow, eGasControlMode.LoadPureFlow, eGasControlMode.Stoich };
            }
            else
            {
                itemTypeNamesToPass = new string[] { "Fixed Flow", "Load Based (Total Flow)" };
                itemTypeValuesToPass = new Enum[] { eGasControlMode.FixedFlow, eGasControlMode.LoadTotalFlow };
            }

            IsLBFGrpVisible = false;
            TbLoadMultEnabled = true;
            TbLoadPureEnabled = false;
            TbLoadStoicEnabled = false;
            errGasStoich = false;
            ControlType = new ParamC(eGasControlMode.FixedFlow, SectionName + " Pump Type", "Control Type", "", "",
                                     itemTypeNamesToPass, itemTypeValuesToPass);
            // Defaults are written in stored form and divided by FlowDenomOnlyCathode, which
            // multiplies them by WorkPumpUnits for display.
            Min = new ParamF(0.025 / FlowDenomOnlyCathode, SectionName + " Pump Min", "Minimum", "Flow " + UnitStr,
                             "Minimum flow, always applied to cell", new ParamLimits<double>(0, ">=", 1000000, "<="));
            LoadMin = new ParamF(0.05 / FlowDenomOnlyCathode, SectionName + " Pump LoadMin", "Load Minimum", UnitStrShort + " /Cell",
                                 "Calculate flow from the cell current", new ParamLimits<double>(0, ">=", 1000000, "<="));
            LoadMult = new ParamF(0.11 / FlowDenomOnlyCathode, SectionName + " Pump LoadMult", "Load Multiplier", "+" + UnitStrShort + " /Amp /Cell (total flow)",
                                  "Calculate flow from the cell current", new ParamLimits<double>(0, ">=", 1000000, "<="));
            LoadPure = new ParamF(0, SectionName + " Pump LoadPure", "Load Pure", "+" + UnitStrShort + " /Amp /Cell (pure fuel)",
                                  "Calculate flow from the cell current", new ParamLimits<double>(0, ">=", 1000000, "<="));
            LoadStoic = new ParamF(0, SectionName + " Pump LoadStoic", "Load Stoic", "+Stoich Ratio",
                                   "Calculate flow from the cell current", new ParamLimits<double>(0, ">=", 1000, "<="));
            Ramp = new ParamF(0, SectionName + " Pump Ramp", "Ramp", "Ramp", "Ramp", new ParamLimits<double>(0, ">=", 1000000, "<="));
        }

        /// <summary>
        /// Each ParamC and ParamF is rebuilt through its copy constructor rather than shared with
        /// prev; Parent comes from the argument, so the copy reads the new parent's mix and AMG
        /// helpers.
        /// </summary>
        public FuelPumpHelper(FuelPumpHelper prev, ExpFuel_DVM parent)
        {
            ControlType = new ParamC(prev.ControlType);
            Min = new ParamF(prev.Min);
            LoadMin = new ParamF(prev.LoadMin);
            LoadMult = new ParamF(prev.LoadMult);
            LoadPure = new ParamF(prev.LoadPure);
            LoadStoic = new ParamF(prev.LoadStoic);
            Ramp = new ParamF(prev.Ramp);
            MainGasType = new ParamC(prev.MainGasType);
            Side = prev.Side;
            SectionName = prev.SectionName;
            UnitStrShort = prev.UnitStrShort;
            UnitStr = prev.UnitStr;
            StoichType = prev.StoichType;
            Enabled = prev.Enabled;
            EnableStoich = prev.EnableStoich;
            IsMainGasVisible = prev.IsMainGasVisible;
            IsLBFGrpVisible = prev.IsLBFGrpVisible;
            errGasStoich = prev.errGasStoich;
            Stoich = prev.Stoich;
            WorkPumpUnits = prev.WorkPumpUnits;
            Parent = parent;
            FlowDenomOnlyCathode = prev.FlowDenomOnlyCathode;
            TbLoadMultEnabled = prev.TbLoadMultEnabled;
            TbLoadPureEnabled = prev.TbLoadPureEnabled;
            TbLoadStoicEnabled = prev.TbLoadStoicEnabled;
            // Runs last because it writes Min.NameLong using UnitStr, and both must already be
            // assigned; it re-derives the visibility and editable flags from the copied
            // ControlType.
            PumpCtrlMethodSelChng(ControlType);
        }

        /// <summary>
        /// Also exposed as PumpCtrlMethodSelChngCommand; the sender must be a ParamC whose selected
        /// item Id is an eGasControlMode, and the cast throws otherwise.
        /// </summary>
        [RelayCommand]
        public void PumpCtrlMethodSelChng(object sender)
        {
            ParamC senderAs = (ParamC)sender;
            eGasControlMode mode = (eGasControlMode)(senderAs.SItem.Id);
            IsLBFGrpVisible = mode != eGasControlMode.FixedFlow;
            // The Min label reads "Minimum Flow" when a load term is added on top and plain "Flow"
            // in Fixed Flow.
            Min.NameLong = IsLBFGrpVisible ? "Minimum Flow " + UnitStr : "Flow " + UnitStr;
            // For FixedFlow, or any other mode, the three Tb flags keep their previous values and
            // only errGasStoich is cleared.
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
                errGasStoich = false;
        }

        /// <summary>
        /// Handles changes of the target gas selection for pump, so need to do flow calculation
        /// </summary>
        [RelayCommand]
        public void MainGasComboChng()
        {
            // Picks the parameter currently being edited in the active mode and recomputes the
            // other two from it, because a new main gas changes the gas coefficient; FixedFlow has
            // no load parameter, so nothing is recomputed.
            eGasControlMode mode = (eGasControlMode)ControlType.SItem.Id;
            ParamF pumpParam;
            switch (mode)
            {
                case eGasControlMode.LoadTotalFlow:
                    pumpParam = LoadMult;
                    break;
                case eGasControlMode.LoadPureFlow:
                    pumpParam = LoadPure;
                    break;
                case eGasControlMode.Stoich:
                    pumpParam = LoadStoic;
                    break;
                case eGasControlMode.FixedFlow:
                    pumpParam = null;
                    break;
                default:
                    throw new Exception($"Unknown Control Mode: {mode}");
            }
            if (pumpParam != null)
                RedoCalculation(pumpParam);
        }

        [RelayCommand]
        private void RedoCalculation(object sender)
        {
            // The sender is compared by reference with the three load parameters; any other ParamF
            // only updates errGasStoich.
            ParamF changedParam = (ParamF)sender;
            double gasCoeff = GetGasCoef();
            // The coefficient is clamped to at least 0.0001 so the divisions below stay finite,
            // and errGasStoich flags a coefficient at or just above that floor.
            if (gasCoeff < 0.0001)
                gasCoeff = 0.0001;
            errGasStoich = gasCoeff < 0.00011;
            // Relations kept: LoadPure = LoadMult × gasCoeff and LoadStoic = LoadMult × gasCoeff /
            // Stoich. Example: gasCoeff 0.5, Stoich 1.5 gives stoicCoef 3, so LoadMult 0.11 yields
            // LoadPure 0.055 and LoadStoic 0.03667 after rounding to four significant figures.
            double stoicCoef = Stoich / gasCoeff;
            if (stoicCoef < 0.0001)
                stoicCoef = 0.0001;
            if (changedParam == LoadMult)
            {
                LoadPure.Value = MathUtils.SetSigFigs(LoadMult.Value * gasCoeff, 4);
                LoadStoic.Value = MathUtils.SetSigFigs(LoadMult.Value / stoicCoef, 4);
                // Setting Value mutates the existing ParamF object without assigning the property,
                // so the generated setter raises nothing; these calls notify the view explicitly.
                OnPropertyChanged(nameof(LoadPure));
                OnPropertyChanged(nameof(LoadStoic));
            }
            else if (changedParam == LoadPure)
            {
                // LoadMult is updated first, and LoadStoic is then derived from the rounded
                // LoadMult; the LoadStoic branch below uses the same order.
                LoadMult.Value = MathUtils.SetSigFigs(LoadPure.Value / gasCoeff, 4);
                LoadStoic.Value = MathUtils.SetSigFigs(LoadMult.Value / stoicCoef, 4);
                OnPropertyChanged(nameof(LoadMult));
                OnPropertyChanged(nameof(LoadStoic));
            }
            else if (changedParam == LoadStoic)
            {
                LoadMult.Value = MathUtils.SetSigFigs(LoadStoic.Value * stoicCoef, 4);
                LoadPure.Value = MathUtils.SetSigFigs(LoadMult.Value * gasCoeff, 4);
                OnPropertyChanged(nameof(LoadMult));
                OnPropertyChanged(nameof(LoadPure));
            }
        }

        /// <summary>
        /// Returns the fraction of the wanted gas in the delivered stream: each enabled mix
        /// component contributes its share times its reform fraction, and the rest of the stream
        /// contributes at mainFrac.
        /// </summary>
        private double GetGasCoef()
        {
            InstrInfoOptions FuelOptions = InstrInfo.GetOptions;
            FuelAMGHelper amgHelper;
            FuelMixHelper mixHelper;
            double rcoef = 0;
            double mainFrac = 1;
            double fuelTotAmt = 1;
            double[] refPpms = new double[6];
            double ppmCoef;
            if (Side == eSideAC.A) //Anode
            {
                amgHelper = Parent.AnodeAMG;
                mixHelper = Parent.AnodeMix;
                mainFrac = FuelOptions.AnodeFraction;
                if (FuelOptions.EnableAnodeMainGas)
                {
                    // mainFrac priority: the side's default fraction, then the selected main gas
                    // entry's fraction, then the AMG channel's pure fraction when AMG is enabled
                    // and either AMG1 is selected or main-gas selection is off.
                    mainFrac = FuelOptions.AnodeMainGasArray[(int)(eAMGType)MainGasType.Value].Fraction;
                    if (FuelOptions.EnableAnodeAMG && ((eAMGType)MainGasType.Value == eAMGType.AMG1))
                        mainFrac = FuelOptions.AnodeAMGArray[(int)(eAMGType)amgHelper.Channel.Value].PureFraction;
                }
                else if (FuelOptions.EnableAnodeAMG)
                    mainFrac = FuelOptions.AnodeAMGArray[(int)(eAMGType)amgHelper.Channel.Value].PureFraction;
                // Mix amounts are entered in ppm or percent and become plain fractions here: ppm ×
                // 1e-6, otherwise × 0.01.
                ppmCoef = FuelOptions.AnodeReformUnits == eReformUnits.ppm ? 0.000001 : 0.01;
            }
            else //Cathode
            {
                amgHelper = Parent.CathodeAMG;
                mixHelper = Parent.CathodeMix;
                mainFrac = FuelOptions.CathodeFraction;
                if (FuelOptions.EnableCathodeMainGas)
                {
                    mainFrac = FuelOptions.CathodeMainGasArray[(int)(eAMGType)MainGasType.Value].Fraction;
                    if (FuelOptions.EnableCathodeAMG && ((eAMGType)MainGasType.Value == eAMGType.AMG1))
                        mainFrac = FuelOptions.CathodeAMGArray[(int)(eAMGType)amgHelper.Channel.Value].PureFraction;
                }
                else if (FuelOptions.EnableCathodeAMG)
                    mainFrac = FuelOptions.CathodeAMGArray[(int)(eAMGType)amgHelper.Channel.Value].PureFraction;
                ppmCoef = FuelOptions.CathodeReformUnits == eReformUnits.ppm ? 0.000001 : 0.01;
            }
            for (int i = 0; i < refPpms.Length; i++)
                refPpms[i] = 0;
            // Slots 1 to 5 hold mix components PPM1 to PPM5; slot 0 is never filled and so adds
            // nothing to the sums below.
            if (mixHelper.Enable1)
                refPpms[1] = mixHelper.PPM1.Value * ppmCoef;
            if (mixHelper.Enable2)
                refPpms[2] = mixHelper.PPM2.Value * ppmCoef;
            if (mixHelper.Enable3)
                refPpms[3] = mixHelper.PPM3.Value * ppmCoef;
            if (mixHelper.Enable4)
                refPpms[4] = mixHelper.PPM4.Value * ppmCoef;
            if (mixHelper.Enable5)
                refPpms[5] = mixHelper.PPM5.Value * ppmCoef;
            for (int i = 0; i < 6; i++)
            {
                fuelTotAmt -= refPpms[i];
                rcoef += FuelOptions.AnodeReformArray[i].Fraction * refPpms[i];
            }
            // Example: mainFrac 1, one component at 2 percent with reform fraction 0.5, gives 0.5
            // × 0.02 + 0.98 × 1 = 0.99.
            rcoef += fuelTotAmt * mainFrac; //leftovers come from main gas or mix
            return rcoef;
        }

        /// <summary>
        /// Writes through the backing fields, which are the same objects as the properties; flows
        /// are written in stored form, and LoadPure and LoadStoic are not written.
        /// </summary>
        public void SaveToConfig(TORVAVOConfig cfg, string sec)
        {
            cfg.Write((eGasControlMode)controlType.Value, sec, controlType.NameSave);
            cfg.Write((eAMGType)mainGasType.Value, sec, mainGasType.NameSave);
            cfg.Write(min.Value * FlowDenomOnlyCathode, sec, min.NameSave);
            cfg.Write(loadMin.Value * FlowDenomOnlyCathode, sec, loadMin.NameSave);
            cfg.Write(loadMult.Value * FlowDenomOnlyCathode, sec, loadMult.NameSave);
            cfg.Write(ramp.Value * FlowDenomOnlyCathode, sec, ramp.NameSave);
        }

        /// <summary>
        /// Each stored flow is divided by FlowDenomOnlyCathode to return it to display units; the
        /// read for each key is passed the current value converted to stored form.
        /// </summary>
        public void LoadFromConfig(TORVAVOConfig cfg, string sec)
        {
            ControlType.Value = (Enum)cfg.Read((eGasControlMode)ControlType.Value, sec, ControlType.NameSave);
            MainGasType.Value = (Enum)cfg.Read((eAMGType)MainGasType.Value, sec, MainGasType.NameSave);
            Min.Value = cfg.Read(Min.Value * FlowDenomOnlyCathode, sec, Min.NameSave) / FlowDenomOnlyCathode;
            LoadMin.Value = cfg.Read(LoadMin.Value * FlowDenomOnlyCathode, sec, LoadMin.NameSave) / FlowDenomOnlyCathode;
            LoadMult.Value = cfg.Read(LoadMult.Value * FlowDenomOnlyCathode, sec, LoadMult.NameSave) / FlowDenomOnlyCathode;
            Ramp.Value = cfg.Read(Ramp.Value * FlowDenomOnlyCathode, sec, Ramp.NameSave) / FlowDenomOnlyCathode;
            // Re-derives the visibility and editable flags so the view matches the control type
            // just read.
            PumpCtrlMethodSelChng(ControlType);
        }

        /// <summary>
        /// Builds a fragment to append to a run description, for example "; Cathode: 25 X; 50+ 110
        /// X *I; Ramp 2" for a load mode, where X is the short unit string; in Fixed Flow only Min
        /// is shown, and Ramp appears only when above zero.
        /// </summary>
        public string GetDescription()
        {
            string descCath = "; " + SectionName + ": ";
            if ((eGasControlMode)ControlType.Value == eGasControlMode.FixedFlow)
                descCath += $"{Min.Value} {UnitStrShort}";
            else
                descCath += $"{Min.Value} {UnitStrShort}; {LoadMin.Value}+ {LoadMult.Value} {UnitStrShort} *I";
            if (Ramp.Value > 0)
                descCath += $"; Ramp {Ramp.Value}";
            return descCath;
        }

        /// <summary>
        /// Does nothing when the pump for this side is disabled in the options.
        /// </summary>
        public void RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            InstrInfoOptions FuelOptions = InstrInfo.GetOptions;
            AcquireRunFuel runFuel;
            bool enabledFlag;
            if (Side == eSideAC.A)
            {
                runFuel = aRunState.Anode;
                enabledFlag = FuelOptions.EnableAnodePump;
            }
            else
            {
                runFuel = aRunState.Cathode;
                enabledFlag = FuelOptions.EnableCathodePump;
            }
            // passthru
            if (enabledFlag)
            {
                runFuel.PumpMin = Min.Value;
                // In Fixed Flow the load terms are sent as zero, so the flow stays at Min whatever
                // the current.
                if ((eGasControlMode)ControlType.Value == eGasControlMode.FixedFlow)
                {
                    runFuel.PumpLoadMin = 0;
                    runFuel.PumpLoadMult = 0;
                }
                else
                {
                    runFuel.PumpLoadMin = LoadMin.Value;
                    runFuel.PumpLoadMult = LoadMult.Value;
                }
                // Both calls push both sides' run values each time, each divided by its own side's
                // pump units, so the side not handled by this helper is sent with whatever values
                // it already holds in aRunState.
                aRunState.torvavo890.SetPumpFlow(aRunState.Anode.PumpMin / (int)FuelOptions.AnodePumpUnits,
                    aRunState.Anode.PumpLoadMin / (int)FuelOptions.AnodePumpUnits, aRunState.Anode.PumpLoadMult / (int)FuelOptions.AnodePumpUnits);
                aRunState.torvavo890.SetPumpFlowC(aRunState.Cathode.PumpMin / (int)FuelOptions.CathodePumpUnits,
                    aRunState.Cathode.PumpLoadMin / (int)FuelOptions.CathodePumpUnits, aRunState.Cathode.PumpLoadMult / (int)FuelOptions.CathodePumpUnits);
            }
        }
    }
}
