/*
 * Holds the settings and run logic for a current-controlled potentiostat scan: four vertex
 * currents, each with an absolute-or-relative type and a use flag, plus cycle count, linear or
 * stair-step parameters, data-rate mode, termination limits, current range and bandwidth. Settings
 * come from defaults, from another instance, or from a config section, and ExtraValidation with
 * the IsCheckedChanged command keep the vertex flags consistent. RunStart packs the vertices into
 * four slots and sends them with the rate settings to the instrument, and RunSave then drains
 * measured points, counting a new cycle whenever the reported vertex index drops. The private
 * dataRate field is refreshed by LoadFromConfig, the copy constructor and GetDescription, and
 * RunStart uses it as they left it.
 */
#nullable enable
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using FuelCell5.ViewModels;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

namespace FuelCell5.ViewModels
{
    /// <summary>
    /// Scan in Current Control.
    /// </summary>
    public partial class ExpPstatScanC_DVM : ExpItem
    {
        /// <summary>
        /// first Current in the waveform form
        /// </summary>
        [ObservableProperty]
        public partial ParamF Pol1 { get; set; }
        /// <summary>
        /// Type of Pol1 data value (for example, absolute or relative-to-previous segment)
        /// </summary> 
        [ObservableProperty]
        public partial ParamC Pol1Type { get; set; }
        /// <summary>
        /// Is the Pol1 used in the waveform
        /// </summary> 
        [ObservableProperty]
        public partial ParamB Pol1Use { get; set; }
        /// <summary>
        /// second Current in the waveform form
        /// </summary>
        [ObservableProperty]
        public partial ParamF Pol2 { get; set; }
        /// <summary>
        /// Type of Pol2 data value (for example, absolute or relative-to-previous segment)
        /// </summary>
        [ObservableProperty]
        public partial ParamC Pol2Type { get; set; }
        /// <summary>
        /// Is the Pol2 needed, NOT false if # Cycles > 1
        /// </summary>
        [ObservableProperty]
        public partial ParamB Pol2Use { get; set; }
        /// <summary>
        /// Not false: Pol2Use cannot be false
        /// </summary>
        [ObservableProperty]
        public partial bool Pol2UseNF { get; set; }
        /// <summary>
        /// third Current in the waveform form
        /// </summary>
        [ObservableProperty]
        public partial ParamF Pol3 { get; set; }
        /// <summary>
        /// Type of Pol3 data value (for example, absolute or relative-to-previous segment)
        /// </summary>
        [ObservableProperty]
        public partial ParamC Pol3Type { get; set; }
        /// <summary>
        /// Is the Pol3 needed, NOT false if # Cycles > 1
        /// </summary>
        [ObservableProperty]
        public partial ParamB Pol3Use { get; set; }
        /// <summary>
        /// Not false: Pol3Use cannot be false
        /// </summary>
        [ObservableProperty]
        public partial bool Pol3UseNF { get; set; }
        /// <summary>
        /// fourth Current in the waveform form
        /// </summary>
        [ObservableProperty]
        public partial ParamF Pol4 { get; set; }
        /// <summary>
        /// Type of Pol4 data value (for example, absolute or relative-to-previous segment)
        /// </summary>
        [ObservableProperty]
        public partial ParamC Pol4Type { get; set; }
        /// <summary>
        /// Is the Pol4 used in the waveform
        /// </summary>
        [ObservableProperty]
        public partial ParamB Pol4Use { get; set; }

        /// <summary>
        /// Number of scan Cycles
        /// </summary>
        [ObservableProperty]
        public partial ParamI CycleNo { get; set; }
        /// <summary>
        /// I-Range. Selection of ranges is used to trade off between maximum current applied, and maximum measurement accuracy
        /// </summary>
        [ObservableProperty]
        public partial ParamC RangeI { get; set; }
        /// <summary>
        /// Bandwidth: High or Low
        /// </summary>
        [ObservableProperty]
        public partial ParamC Bandwidth { get; set; }
        /// <summary>
        /// Linear sweep or Stair-Step.
        /// </summary>
        [ObservableProperty]
        public partial ParamC ScanType { get; set; }

        /// <summary>
        /// Fixed data-rate flag. It is persisted as the single integer key "Data Rate" (0 means
        /// fixed), and DataRateDelta is derived from it on load.
        /// </summary>
        [ObservableProperty]
        public partial ParamB DataRateFixed { get; set; }
        /// <summary>
        /// Delta data-rate flag, kept as the complement of DataRateFixed by LoadFromConfig and not
        /// saved itself. Its long name is switched between "Points/Step" and "Delta-I" by
        /// DataRateChangeItemText.
        /// </summary>
        [ObservableProperty]
        public partial ParamB DataRateDelta { get; set; }
        /// <summary>
        /// Cached data-rate mode derived from DataRateFixed; RunStart reads this field, not the
        /// flag, to choose rate1 and the mode code it sends, so it is only as current as the last
        /// LoadFromConfig, copy or GetDescription call.
        /// </summary>
        private ePstatDataRate dataRate;

        /// <summary>
        /// Used to determine the slope of a wave form edge (dI/dt).
        /// </summary>
        [ObservableProperty]
        public partial ParamF ScanRate { get; set; }
        /// <summary>
        /// Stair-step height in mA, above 0 and at most 1000. DurationEstimateS divides it by
        /// StepTime to get an effective rate, and RunStart sends it for step scans.
        /// </summary>
        [ObservableProperty]
        public partial ParamF StepSize { get; set; }
        /// <summary>
        /// Seconds per stair step, above 0 and at most 150; it is the divisor in the step-rate
        /// estimate.
        /// </summary>
        [ObservableProperty]
        public partial ParamF StepTime { get; set; }
        /// <summary>
        /// Time per point in seconds, 0.01 to 1e6. It is rate1 in fixed mode, and RunStart also
        /// scales it by 5 for the measurement rate.
        /// </summary>
        [ObservableProperty]
        public partial ParamF RateSlow { get; set; }
        /// <summary>
        /// Averaging percent, above 0 and at most 100. RunStart sends it as rate2 in every linear
        /// scan, but in step scans only in delta mode.
        /// </summary>
        [ObservableProperty]
        public partial ParamF RateAvg { get; set; }
        /// <summary>
        /// Points per step, 1 to 1000. It is rate1 for step scans in delta mode, and GetDescription
        /// shows RateAvg only when this is 1.
        /// </summary>
        [ObservableProperty]
        public partial ParamI RatePoints { get; set; }
        /// <summary>
        /// mA per point, 0.1 to 1000; it is rate1 for linear scans in delta mode.
        /// </summary>
        [ObservableProperty]
        public partial ParamF RatemV { get; set; }
        /// <summary>
        /// Scan termination mode: None, Reverse Scan, or Terminate Scan
        /// </summary>
        [ObservableProperty]
        public partial ParamC TermType { get; set; }
        /// <summary>
        /// Scan Terminate Potential 1 is active when the potential is above this limit
        /// </summary>
        [ObservableProperty]
        public partial ParamF TermPol1 { get; set; }
        /// <summary>
        /// Scan Terminate Potential 2 is active when the potential is below this limit
        /// </summary>
        [ObservableProperty]
        public partial ParamF TermPol2 { get; set; }

        /// <summary>
        /// Set true by the default constructor and carried over by the copy constructor.
        /// </summary>
        [ObservableProperty]
        public partial bool IsScanC { get; set; }

        /// <summary>
        /// Vertex index of the last point RunSave handled. RunStart resets it to 0, and a later
        /// point with a lower index marks the start of a new cycle.
        /// </summary>
        private int runSegment;
        /// <summary>
        /// Cycle counter shown through CycleMessage. RunStart sets it to 1 and RunSave raises it at
        /// each vertex-index drop.
        /// </summary>
        private int runCycle;

        #region Constructors
        /// <summary>
        /// Builds defaults: vertices 0, 0.2, -0.2 and 0 A, all used and absolute, one cycle, a
        /// linear sweep at 10 mA/s with fixed data rate, no termination, high current range and low
        /// bandwidth.
        /// </summary>
        public ExpPstatScanC_DVM() : base("PSTAT: Scan C")
        {
            IsScanC = true;
            ExpType = eExpType.PstatScanC;

            // iLim bounds the four vertex currents; ePLim bounds the two termination potentials.
            var iLim = InstrInfo.GetInstance.PstatRateI;
            var ePLim = InstrInfo.GetInstance.PstatRateE;
            // Parallel arrays: each display text matches the enum value at the same index, and all
            // four vertex-type parameters share them.
            string[] types = new[] { "Absolute", "vs. Previous" };
            Enum[] empTypes = new Enum[] { eCurrentOrPowerPolType.Abs, eCurrentOrPowerPolType.Prev };
            Pol1 = new ParamF(0, nameof(Pol1), "Amps", "Initial Current (Amps)", "Current to be applied", iLim);
            Pol1Type = new ParamC(eCurrentOrPowerPolType.Abs, "Pol1 type", "", "", "", types, empTypes);
            Pol1Use = new ParamB(true, "Pol1 Use", "", "Use", "Include this vertex in the scan waveform");
            Pol2 = new ParamF(0.2, nameof(Pol2), "Amps", "Vertex Current #1 (Amps)", "Current to be applied", iLim);
            Pol2Type = new ParamC(eCurrentOrPowerPolType.Abs, "Pol2 type", "", "", "", types, empTypes);
            Pol2Use = new ParamB(true, "Pol2 Use", "", "Use", "Include this vertex in the scan waveform");
            Pol2UseNF = false;
            Pol3 = new ParamF(-0.2, nameof(Pol3), "Amps", "Vertex Current #2 (Amps)", "Current to be applied", iLim);
            Pol3Type = new ParamC(eCurrentOrPowerPolType.Abs, "Pol3 type", "", "", "", types, empTypes);
            Pol3Use = new ParamB(true, "Pol3 Use", "", "Use", "Include this vertex in the scan waveform");
            Pol3UseNF = false;
            Pol4 = new ParamF(0, nameof(Pol4), "Amps", "Final Current (Amps)", "Current to be applied", iLim);
            Pol4Type = new ParamC(eCurrentOrPowerPolType.Abs, "Pol4 type", "", "", "", types, empTypes);
            Pol4Use = new ParamB(true, "Pol4 Use", "", "Use", "Include this vertex in the scan waveform");
            // Cycle count is bounded 1 to 1,000,000; values above 1 change validation, the
            // duration estimate and how RunStart fills unused vertex slots.
            CycleNo = new ParamI(1, "Cycle", "", "Cycle No", "Cycle No", 1, ">=", 1000000, "<=");
            ScanType = new ParamC(ePstatScanType.Linear, "Scan Type", "", "Scan Type", "", new string[] { "Linear Sweep", "Stair-Step" },
                new Enum[] { ePstatScanType.Linear, ePstatScanType.Step });
            DataRateFixed = new ParamB(true, "Fixed", "Fixed", "Fixed Rate", "");
            DataRateDelta = new ParamB(false, "Delta", "Delta", "Delta-I", "");
            // Replaces the base data-file save choice with three options; the "Separate Cycles"
            // option is the one RunSave checks to flag cycle boundaries.
            DataFileH.DataSaveMultiple = new ParamC(eSaveType.Single, "Save Multiple", "Save", "Save in", "Save each repeat in a seperate file", new string[] { "Single File", "Separate Files", "Separate Cycles" },
                new Enum[] { eSaveType.Single, eSaveType.Separate, eSaveType.Cycle });
            ScanRate = new ParamF(10, "Scan Rate", "", "Scan Rate (mA/Sec)", "", 0, ">", 1000.0, "<=");
            StepSize = new ParamF(10, "Step Size", "mA", "Step Size (mA)", "", 0, ">", 1000.0, "<=");
            StepTime = new ParamF(10, "Step Time", "Sec", "Step Time (Sec)", "", 0, ">", 150.0, "<=");
            RateSlow = new ParamF(1, "Rate Slow", "Sec", "Time/Point (Sec)", "", 0.01, ">=", 1.0e6, "<=");
            RateAvg = new ParamF(10, "Rate Avg", "Avg%", "Average %", "", 0, ">", 100.0, "<=");
            RatePoints = new ParamI(1, "Rate Points", "Points", "Points/Step", "", 1, ">=", 1000, "<=");
            RatemV = new ParamF(10, "Rate mV", "mA/Point", "mA/Point", "", 0.1, ">=", 1000.0, "<=");
            TermType = new ParamC(eScanTerm.None, "Terminate Type", "", "Termination Type", "", new string[] { "None", "Reverse Scan", "Terminate Scan" }, new Enum[] { eScanTerm.None, eScanTerm.Reverse, eScanTerm.Terminate });
            // Upper termination limit defaults to -3 V and lower to 3 V, both bounded by ePLim;
            // they only matter when TermType is not None.
            TermPol1 = new ParamF(-3, "Terminate Pol1", "", "when Potential > (Volts)", "", ePLim);
            TermPol2 = new ParamF(3, "Terminate Pol2", "", "when Potential < (Volts)", "", ePLim);
            // Current-range choices and their enum values come from IIO, so the list follows what
            // that class reports.
            RangeI = new ParamC(ePstatRangeI.High, "Current Range", "Range", "I Range", "Select the current range for this experiment", IIO.PstatRateIComboText(), IIO.PstatRateIComboEnum());
            Bandwidth = new ParamC(ePstatBandwidth.Low, "Bandwidth", "", "", "", new string[] { "High", "Low" }, new Enum[] { ePstatBandwidth.High, ePstatBandwidth.Low });
        }

        /// <summary>
        /// Command for the vertex Use checkboxes. Vertices are paired (1 with 2, 3 with 4), and
        /// when one is unchecked while its partner is also off, the partner is turned back on, so
        /// each pair keeps at least one vertex. Example: unchecking Pol3Use while Pol4Use is false
        /// sets Pol4Use true. Checking a box, or passing a ParamB other than the four, changes
        /// nothing. The argument must be a ParamB, or the cast throws.
        /// </summary>
        [RelayCommand]
        private void IsCheckedChanged(object o)
        {
            // Comparisons below are by reference, so o must be the very ParamB instance held in a
            // property.
            ParamB pb = (ParamB)o;
            if (pb.Value == false)
            {
                if (pb == Pol1Use)
                {
                    if (Pol2Use.Value)
                        return;
                    Pol2Use.Value = true;
                    return;
                }
                if (pb == Pol2Use)
                {
                    if (Pol1Use.Value)
                        return;
                    Pol1Use.Value = true;
                    return;
                }
                if (pb == Pol3Use)
                {
                    if (Pol4Use.Value)
                        return;
                    Pol4Use.Value = true;
                    return;
                }
                if (pb == Pol4Use)
                {
                    if (Pol3Use.Value)
                        return;
                    Pol3Use.Value = true;
                }
            }
        }

        /// <summary>
        /// Relabels the delta data-rate option to match the scan type; the argument is ignored. The
        /// match is on the exact display text "Stair-Step", so renaming that entry in the ScanType
        /// choices would leave the label stuck at "Delta-I".
        /// </summary>
        [RelayCommand]
        private void DataRateChangeItemText(object o)
        {
            DataRateDelta.NameLong = ScanType.SItem.Val == "Stair-Step" ? "Points/Step" : "Delta-I";
            // The change is raised for the whole DataRateDelta property so bindings reread its
            // label.
            OnPropertyChanged(nameof(DataRateDelta));
        }

        /// <summary>
        /// Copies every setting from prev. Each parameter is built anew through its own
        /// constructor, so the two instances hold distinct parameter objects; dataRate and the NF
        /// flags are copied as plain values.
        /// </summary>
        public ExpPstatScanC_DVM(ExpPstatScanC_DVM prev) : base(prev)
        {
            IsScanC = prev.IsScanC;
            Pol1 = new ParamF(prev.Pol1);
            Pol1Type = new ParamC(prev.Pol1Type);
            Pol1Use = new ParamB(prev.Pol1Use);
            Pol2 = new ParamF(prev.Pol2);
            Pol2Type = new ParamC(prev.Pol2Type);
            Pol2Use = new ParamB(prev.Pol2Use);
            Pol2UseNF = prev.Pol2UseNF;
            Pol3 = new ParamF(prev.Pol3);
            Pol3Type = new ParamC(prev.Pol3Type);
            Pol3Use = new ParamB(prev.Pol3Use);
            Pol3UseNF = prev.Pol3UseNF;
            Pol4 = new ParamF(prev.Pol4);
            Pol4Type = new ParamC(prev.Pol4Type);
            Pol4Use = new ParamB(prev.Pol4Use);
            CycleNo = new ParamI(prev.CycleNo);
            ScanType = new ParamC(prev.ScanType);
            DataRateFixed = new ParamB(prev.DataRateFixed);
            DataRateDelta = new ParamB(prev.DataRateDelta);
            dataRate = prev.dataRate;
            ScanRate = new ParamF(prev.ScanRate);
            StepSize = new ParamF(prev.StepSize);
            StepTime = new ParamF(prev.StepTime);
            RateSlow = new ParamF(prev.RateSlow);
            RateAvg = new ParamF(prev.RateAvg);
            RatePoints = new ParamI(prev.RatePoints);
            RatemV = new ParamF(prev.RatemV);
            TermType = new ParamC(prev.TermType);
            TermPol1 = new ParamF(prev.TermPol1);
            TermPol2 = new ParamF(prev.TermPol2);
            RangeI = new ParamC(prev.RangeI);
            Bandwidth = new ParamC(prev.Bandwidth);
        }
        #endregion Constructors
        #region User Input Validation
        /// <summary>
        /// Checks cross-field rules before a run and returns false on the first failure, after
        /// warning the user. With more than one cycle both middle vertices must be used; the
        /// failing one gets its NF flag set for the UI. Reverse termination needs at least one
        /// middle vertex. The argument is ignored.
        /// </summary>
        public override bool ExtraValidation(object? o = null)
        {
            bool ok = true;

            // Both NF markers are cleared first so a marker from an earlier failed check does not
            // outlive the fix.
            Pol2UseNF = Pol3UseNF = false;
            // Example: CycleNo 3 with Pol2Use false warns, sets Pol2UseNF and returns false
            // without checking Pol3Use or the termination rule.
            if (CycleNo.Value > 1)
            {
                if (!Pol2Use.Value)
                {
                    MsgUtils.WarnBox("Both Vertex #1 and Vertex #2 must be used when # Cycles > 1", "Validation");
                    Pol2UseNF = true;
                    return false;
                }
                if (!Pol3Use.Value)
                {
                    MsgUtils.WarnBox("Both Vertex #1 and Vertex #2 must be used when # Cycles > 1", "Validation");
                    Pol3UseNF = true;
                    return false;
                }
            }
            // This check does not return early: it clears ok and warns, and the method still
            // reaches the final return.
            if ((eScanTerm)TermType.Value == eScanTerm.Reverse)
            {
                if ((!Pol2Use.Value) && (!Pol3Use.Value))
                {
                    ok = false;
                    MsgUtils.WarnBox("Reverse Scan requires a Vertex to be used.", "User Entry Validation");
                }
            }

            return ok;
        }
        #endregion User Input Validation

        #region Load & Save
        /// <summary>
        /// Restores settings from the given section after the base class loads its own. Enum-backed
        /// parameters are cast to their enum type before Read so the typed overload handles them.
        /// Keys come from each parameter's NameSave, which SaveToConfig uses in the same way.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            Pol1.Value = aCfg.Read(Pol1.Value, aSection, Pol1.NameSave);
            Pol1Type.Value = aCfg.Read((eCurrentOrPowerPolType)Pol1Type.Value, aSection, Pol1Type.NameSave);
            Pol1Use.Value = aCfg.Read(Pol1Use.Value, aSection, Pol1Use.NameSave);
            Pol2.Value = aCfg.Read(Pol2.Value, aSection, Pol2.NameSave);
            Pol2Type.Value = aCfg.Read((eCurrentOrPowerPolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
            Pol2Use.Value = aCfg.Read(Pol2Use.Value, aSection, Pol2Use.NameSave);
            Pol3.Value = aCfg.Read(Pol3.Value, aSection, Pol3.NameSave);
            Pol3Type.Value = aCfg.Read((eCurrentOrPowerPolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
            Pol3Use.Value = aCfg.Read(Pol3Use.Value, aSection, Pol3Use.NameSave);
            Pol4.Value = aCfg.Read(Pol4.Value, aSection, Pol4.NameSave);
            Pol4Type.Value = aCfg.Read((eCurrentOrPowerPolType)Pol4Type.Value, aSection, Pol4Type.NameSave);
            Pol4Use.Value = aCfg.Read(Pol4Use.Value, aSection, Pol4Use.NameSave);
            CycleNo.Value = aCfg.Read(CycleNo.Value, aSection, CycleNo.NameSave);
            ScanType.Value = aCfg.Read((ePstatScanType)ScanType.Value, aSection, ScanType.NameSave);

            //Read current data rate as fixed if 0, else delta
            int dr = 0;
            // The data-rate mode is stored as an integer under the fixed key "Data Rate": 0 gives
            // fixed, any other value gives delta, and the dataRate cache is refreshed here as
            // well.
            dr = aCfg.Read(dr, aSection, "Data Rate");
            DataRateFixed.Value = dr == 0;
            DataRateDelta.Value = !DataRateFixed.Value;
            dataRate = DataRateFixed.Value ? ePstatDataRate.Fixed : ePstatDataRate.Delta;

            // Rate and termination settings are read after the data-rate mode but do not depend on
            // it; every field is restored whatever the chosen mode.
            ScanRate.Value = aCfg.Read(ScanRate.Value, aSection, ScanRate.NameSave);
            StepSize.Value = aCfg.Read(StepSize.Value, aSection, StepSize.NameSave);
            StepTime.Value = aCfg.Read(StepTime.Value, aSection, StepTime.NameSave);
            RateSlow.Value = aCfg.Read(RateSlow.Value, aSection, RateSlow.NameSave);
            RateAvg.Value = aCfg.Read(RateAvg.Value, aSection, RateAvg.NameSave);
            RatePoints.Value = aCfg.Read(RatePoints.Value, aSection, RatePoints.NameSave);
            RatemV.Value = aCfg.Read(RatemV.Value, aSection, RatemV.NameSave);
            TermType.Value = aCfg.Read((eScanTerm)TermType.Value, aSection, TermType.NameSave);
            TermPol1.Value = aCfg.Read(TermPol1.Value, aSection, TermPol1.NameSave);
            TermPol2.Value = aCfg.Read(TermPol2.Value, aSection, TermPol2.NameSave);
            RangeI.Value = aCfg.Read((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
            Bandwidth.Value = aCfg.Read((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);
        }

        /// <summary>
        /// Mirrors LoadFromConfig key for key, writing every field whatever the scan type or
        /// data-rate mode, so switching modes later keeps the other mode's values.
        /// </summary>
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(Pol1.Value, aSection, Pol1.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)Pol1Type.Value, aSection, Pol1Type.NameSave);
            aCfg.Write(Pol1Use.Value, aSection, Pol1Use.NameSave);
            aCfg.Write(Pol2.Value, aSection, Pol2.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
            aCfg.Write(Pol2Use.Value, aSection, Pol2Use.NameSave);
            aCfg.Write(Pol3.Value, aSection, Pol3.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
            aCfg.Write(Pol3Use.Value, aSection, Pol3Use.NameSave);
            aCfg.Write(Pol4.Value, aSection, Pol4.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)Pol4Type.Value, aSection, Pol4Type.NameSave);
            aCfg.Write(Pol4Use.Value, aSection, Pol4Use.NameSave);
            aCfg.Write(CycleNo.Value, aSection, CycleNo.NameSave);
            aCfg.Write((ePstatScanType)ScanType.Value, aSection, ScanType.NameSave);

            //Save current data rate as 0 for fixed, else 1 (delta)
            aCfg.Write(!DataRateFixed.Value ? 1 : 0, aSection, "Data Rate");

            // The data-rate key above is written as 1 for delta and 0 for fixed, matching the
            // 0-means-fixed rule on load.
            aCfg.Write(ScanRate.Value, aSection, ScanRate.NameSave);
            aCfg.Write(StepSize.Value, aSection, StepSize.NameSave);
            aCfg.Write(StepTime.Value, aSection, StepTime.NameSave);
            aCfg.Write(RateSlow.Value, aSection, RateSlow.NameSave);
            aCfg.Write(RateAvg.Value, aSection, RateAvg.NameSave);
            aCfg.Write(RatePoints.Value, aSection, RatePoints.NameSave);
            aCfg.Write(RatemV.Value, aSection, RatemV.NameSave);
            aCfg.Write((eScanTerm)TermType.Value, aSection, TermType.NameSave);
            aCfg.Write(TermPol1.Value, aSection, TermPol1.NameSave);
            aCfg.Write(TermPol2.Value, aSection, TermPol2.NameSave);
            aCfg.Write((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
            aCfg.Write((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);
        }
        #endregion Load & Save

        #region GetDescription
        /// <summary>
        /// Builds a one-line summary: base text, scan type, vertex list, rate settings,
        /// termination, current range, then the data-file description, all joined with "; ".
        /// Reading it also refreshes the dataRate cache from DataRateFixed, which RunStart later
        /// relies on.
        /// </summary>
        public override string GetDescription
        {
            get
            {
                // Side effect of a getter: the cached mode is brought in line with the current
                // checkbox.
                dataRate = DataRateFixed.Value ? ePstatDataRate.Fixed : ePstatDataRate.Delta;
                string s = "";
                // Linear sweeps list scan rate, then time per point and average % when fixed, or
                // mA per point when delta.
                if ((ePstatScanType)ScanType.Value == ePstatScanType.Linear)
                {
                    s += "; " + this.ScanRate.NameShort + ": " + this.ScanRate.Text;
                    if (dataRate == ePstatDataRate.Fixed)
                    {
                        s += "; " + this.RateSlow.NameShort + ": " + this.RateSlow.Text;
                        s += "; " + this.RateAvg.NameShort + ": " + this.RateAvg.Text;
                    }
                    else
                        s += "; " + this.RatemV.NameShort + ": " + this.RatemV.Text;
                }
                else
                {
                    // Stair-step scans list step size and time, then time per point when fixed, or
                    // points per step when delta, adding average % only when points per step is 1.
                    s += "; " + this.StepSize.NameShort + ": " + this.StepSize.Text;
                    s += "; " + this.StepTime.NameShort + ": " + this.StepTime.Text;
                    if (dataRate == ePstatDataRate.Fixed)
                        s += "; " + this.RateSlow.NameShort + ": " + this.RateSlow.Text;
                    else
                    {
                        s += "; " + this.RatePoints.NameShort + ": " + this.RatePoints.Text;
                        if (RatePoints.Value == 1)
                            s += "; " + this.RateAvg.NameShort + ": " + this.RateAvg.Text;
                    }
                }
                string u = "";
                // Termination text is added only when a termination type is chosen, giving the
                // type and both limits in volts.
                if ((eScanTerm)TermType.Value != eScanTerm.None)
                {
                    u += "; " + this.TermType.Text;
                    u += "; > " + this.TermPol1.Text + " V";
                    u += "; < " + this.TermPol2.Text + " V";
                }
                // The vertex list starts with Pol1's short name as a label even when Pol1 is
                // unused, then adds value and type for each used vertex, and "xN" for more than
                // one cycle.
                string pol = "; " + this.Pol1.NameShort;
                pol += Pol1Use.Value ? "; " + this.Pol1.Text + " " + this.Pol1Type.Text : "";
                pol += Pol2Use.Value ? "; " + this.Pol2.Text + " " + this.Pol2Type.Text : "";
                pol += Pol3Use.Value ? "; " + this.Pol3.Text + " " + this.Pol3Type.Text : "";
                pol += Pol4Use.Value ? "; " + this.Pol4.Text + " " + this.Pol4Type.Text : "";
                if (CycleNo.Value > 1)
                    pol += "; x" + this.CycleNo.Text;

                return base.GetDescription + "; " + this.ScanType.Text + pol + s + u + "; " + this.RangeI.NameShort + ": " + this.RangeI.Text + "; " + this.DataFileH.GetDescription();
            }
        }
        #endregion GetDescription

        /// <summary>
        /// Estimates the run time in seconds as total current travelled divided by scan rate,
        /// unless the base class returns a nonzero estimate. Defaults trace: vertices 0, 0.2, -0.2,
        /// 0 A, one cycle, 10 mA/s gives 0.2 + 0.4 + 0.2 = 0.8 A over 0.01 A/s, so 80 s; with 3
        /// cycles it is 2 x 0.4 x 3 + 0.2 + 0.2 = 2.8 A, so 280 s.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long timeInSec = base.DurationEstimateS(aPrevE, expFRA);
            if (timeInSec != 0)
                return timeInSec;
            // v1 to v4 are absolute vertex currents; v0 is the last used vertex, starting at 0,
            // which "vs. Previous" values are added to.
            double scanRateI = 0;
            double v1, v2, v3, v4, v0; v0 = v1 = v2 = v3 = v4 = 0.0;

            switch (Pol1Type.Value)
            {
                case eCurrentOrPowerPolType.Abs:
                    v1 = Pol1.Value;
                    break;
                case eCurrentOrPowerPolType.Prev:
                    v1 = v0 + Pol1.Value;
                    break;
            }
            // v0 moves only when the vertex is used, so a relative vertex is measured from the
            // last used vertex, not from an unused one. Example: Pol2 used at 0.2 A and Pol3
            // relative -0.2 gives v3 = 0.0.
            if (Pol1Use.Value)
                v0 = v1;

            switch (Pol2Type.Value)
            {
                case eCurrentOrPowerPolType.Abs:
                    v2 = Pol2.Value;
                    break;
                case eCurrentOrPowerPolType.Prev:
                    v2 = v0 + Pol2.Value;
                    break;
            }
            if (Pol2Use.Value)
                v0 = v2;

            switch (Pol3Type.Value)
            {
                case eCurrentOrPowerPolType.Abs:
                    v3= Pol3.Value;
                    break;
                case eCurrentOrPowerPolType.Prev:
                    v3 = v0 + Pol3.Value;
                    break;
            }
            if (Pol3Use.Value)
                v0 = v3;

            switch (Pol4Type.Value)
            {
                case eCurrentOrPowerPolType.Abs:
                    v4 = Pol4.Value;
                    break;
                case eCurrentOrPowerPolType.Prev:
                    v4 = v0 + Pol4.Value;
                    break;
            }
            if (Pol4Use.Value)
                v0 = v4;

            // mA to A
            scanRateI = ScanRate.Value / 1000.0;
            // Stair-step rate is step size over step time, in mA/s converted to A/s; for example
            // 10 mA every 10 s gives 0.001 A/s.
            if ((ePstatScanType)ScanType.Value == ePstatScanType.Step)
                scanRateI = (StepSize.Value / StepTime.Value) / 1000.0;

            double offset = 0;
            // With several cycles, the run counts the span between vertices 2 and 3 twice per
            // cycle, plus the lead-in from vertex 1 and the lead-out to vertex 4 when those are
            // used.
            if (CycleNo.Value > 1)
            {
                offset += 2.0 * Math.Abs(v3 - v2) * CycleNo.Value;
                if (Pol1Use.Value)
                    offset += Math.Abs(v1 - v2);
                if (Pol4Use.Value)
                    offset += Math.Abs(v4 - v3);
            }
            else
            {
                // calculate the span from the starting current to the first used vertex
                if (Pol1Use.Value)
                    if (Pol2Use.Value)
                        offset += Math.Abs(v1 - v2);
                    else if (Pol3Use.Value)
                        offset += Math.Abs(v1 - v3);
                    else if (Pol4Use.Value)
                        offset += Math.Abs(v1 - v4);
                // In a single pass, each span joins one used vertex to the next used one, so
                // skipped vertices add no distance.
                if (Pol2Use.Value)
                    if (Pol3Use.Value)
                        offset += Math.Abs(v2 - v3);
                    else if (Pol4Use.Value)
                        offset += Math.Abs(v2 - v4);
                if (Pol3Use.Value && Pol4Use.Value)
                    offset += Math.Abs(v3 - v4);
            }

            // The result is rounded to whole seconds.
            return (long)Math.Round(offset / scanRateI);
        }

        /// <summary>
        /// Programs the instrument for the scan and starts it. The vertices are packed into four
        /// slots of (current, type code). For one cycle only used vertices are packed, in order.
        /// For more cycles an unused vertex is replaced by its pair partner, so all four slots are
        /// filled, for example [Pol2, Pol2, Pol3, Pol4] when Pol1 is off. p counts filled slots and
        /// is passed as p - 2; four used gives 2, two used gives 0. Empty slots stay (0.0, 0).
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto ret = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);

            (double vol, int stype)[] v = new (double, int)[4];
            int p = 0;
            if (Pol1Use.Value)
                v[p++] = (Pol1.Value, Convert.ToInt32(Pol1Type.Value));
            else if(CycleNo.Value>1)
                v[p++] = (Pol2.Value, Convert.ToInt32(Pol2Type.Value));
            if (Pol2Use.Value)
                v[p++] = (Pol2.Value, Convert.ToInt32(Pol2Type.Value));
            else if (CycleNo.Value > 1)
                v[p++] = (Pol1.Value, Convert.ToInt32(Pol1Type.Value));
            if (Pol3Use.Value)
                v[p++] = (Pol3.Value, Convert.ToInt32(Pol3Type.Value));
            else if (CycleNo.Value > 1)
                v[p++] = (Pol4.Value, Convert.ToInt32(Pol4Type.Value));
            if (Pol4Use.Value)
                v[p++] = (Pol4.Value, Convert.ToInt32(Pol4Type.Value));
            else if (CycleNo.Value > 1)
                v[p++] = (Pol3.Value, Convert.ToInt32(Pol3Type.Value));

            // The instrument setup is cleared before range and bandwidth are set and the cycle is
            // added, so no earlier segments remain.
            aRunState.torvavo890.Set885Clear();
            aRunState.torvavo890.Set885Pstat(Convert.ToInt32(RangeI.Value), Convert.ToInt32(Bandwidth.Value), 0, 0);
            // Segment tracking restarts here so RunSave's first point does not count as a new
            // cycle.
            RunPstatFirstSeg = 1;
            runSegment = 0;

            double rate1, rate2;
            // Linear: rate1 is time per point (fixed) or mA per point (delta), and rate2 is
            // RateAvg in both modes. The scan rate is sent with 0.0 in place of a step time.
            if ((ePstatScanType)ScanType.Value == ePstatScanType.Linear)
            {
                rate1 = RateSlow.Value;
                rate2 = 0.0;
                if (dataRate == ePstatDataRate.Delta)
                    rate1 = RatemV.Value;
                rate2 = RateAvg.Value;

                aRunState.torvavo890.Set885AddGCycle(v[0].vol, v[1].vol, v[2].vol, v[3].vol, v[0].stype, v[1].stype, v[2].stype, v[3].stype, p - 2,
                    CycleNo.Value, Convert.ToInt32(ePstatScanType.Linear), ScanRate.Value, 0.0, Convert.ToInt32(dataRate), rate1, rate2,
                    Convert.ToInt32(TermType.Value), TermPol1.Value, TermPol2.Value);
            }
            else
            {
                // Stair-step: fixed sends time per point and 0.0; delta sends points per step and
                // average %. Step size and step time take the rate arguments.
                rate1 = RateSlow.Value;
                rate2 = 0.0;
                if (dataRate == ePstatDataRate.Delta)
                {
                    rate1 = RatePoints.Value;
                    rate2 = RateAvg.Value;
                }
                aRunState.torvavo890.Set885AddGCycle(v[0].vol, v[1].vol, v[2].vol, v[3].vol, v[0].stype, v[1].stype, v[2].stype, v[3].stype, p - 2,
                    CycleNo.Value, Convert.ToInt32(ePstatScanType.Step), StepSize.Value, StepTime.Value, Convert.ToInt32(dataRate), rate1, rate2,
                    Convert.ToInt32(TermType.Value), TermPol1.Value, TermPol2.Value);
            }

            aRunState.ControlMode = E_ControlMode.Current;
            // Set measurement rate: Rate*5, limited to 1..50
            int rate = (int)Math.Round(RateSlow.Value * 5.0);
            if (rate < 1)
                rate = 1;
            if (rate > 50)
                rate = 50;

            aRunState.torvavo890.SetMeasRate(0.1, 0.1, 0.0, 0.0, false, false, rate);

            RunPSOn(aStatus, aRunState, false);
            RunPstatOn(aStatus, aRunState, true);
            // Counting starts at cycle 1 with an empty message; RunSave advances both as points
            // arrive.
            runCycle = 1;
            CycleMessage = "";
            return ret;
        }
        /// <summary>
        /// Stops the potentiostat step first, then lets the base class finish stopping.
        /// </summary>
        public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            RunPstatStopStep(aRunState);
            return base.RunStop(aStatus, aPoint, ref aRunState);
        }

        /// <summary>
        /// Drains every available point from the run state each call. A valid point whose vertex
        /// index is below runSegment starts a new cycle; in "Separate Cycles" mode the data file
        /// gets SetCycle true on every DataSaveNth-th cycle, so with DataSaveNth 2 cycles 2 and 4
        /// flag true and cycle 3 false. Each valid point is converted and added to aSaveList, and
        /// the step moves on once the run reports finished.
        /// </summary>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto ret = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

            // aDataList is emptied and not refilled here; converted points go only to aSaveList.
            aDataList.Clear();
            PstatPoint unprocessed;
            do
            {
                unprocessed = new PstatPoint(aRunState);
                if (RunPstatDataValid && unprocessed.PointsAvialable > 0)
                {
                    if (((int)unprocessed.RunVertex) < runSegment)
                    {
                        runCycle++;
                        if ((eSaveType)DataFileH.DataSaveMultiple.Value == eSaveType.Cycle)
                            aRunState.DataFileExp.SetCycle(runCycle % DataFileH.DataSaveNth.Value == 0);
                    }
                    // The index is updated after the cycle check, so the drop is compared against
                    // the previous point's vertex.
                    runSegment = (int)unprocessed.RunVertex;
                    DataPoint dp = unprocessed.PstatPointToDataPoint(aPoint);
                    aSaveList.Add(dp);

                    CycleMessage = $"{runCycle}";
                }
            } while (unprocessed.PointsAvialable > 0);

            // Finishing is checked after the drain loop, so points read in the final call are
            // still added before the step moves on.
            if (RunPstatFinished)
                ret = eGoto.NextStep;

            // The running point count grows by aSaveList's size after this call.
            runPointNo += aSaveList.Count;
            return ret;
        }
    }
}
