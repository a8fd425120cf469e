/*
 * Defines the background-acquisition item. It holds the settings for the cell setpoint applied
 * between experiments: load or power-supply operation, control mode, setpoint values and current
 * range. It also holds the rules for how often background points are recorded. RunStart applies
 * those settings to the instrument through aRunState while no experiment is running and resets the
 * recording deadlines. RunSave then, on each acquisition pass, sends data points through
 * CheckRecordPoint to fill the save list and adds a display point about once a second. The
 * deadlines, start time and last experiment index are static, so all instances share one recording
 * schedule, and RunStart must run before RunSave for the deadlines to be set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace FuelCell5.ViewModels
{
    public partial class ExpBack_DVM : ExpItem
    {
        /// <summary>
        /// Interval settings in seconds; RunStart and CheckRecordPoint multiply them by 1000 to get
        /// millisecond deadlines. RateSlow acts as the longest gap between recorded points and
        /// RateFast as the shortest when a delta trigger is on.
        /// </summary>
        [ObservableProperty] ParamF rateSlow;
        [ObservableProperty] ParamF rateFast;
        /// <summary>
        /// When either flag is set, CheckRecordPoint records a point between slow deadlines only if
        /// the reading moved by more than RateDeltaE or RateDeltaI.
        /// </summary>
        [ObservableProperty] ParamB useDeltaE;
        [ObservableProperty] ParamB useDeltaI;
        [ObservableProperty] ParamF rateDeltaE;
        [ObservableProperty] ParamF rateDeltaI;
        /// <summary>
        /// Holds an eBackRecording choice that RunSave uses to decide what background data is kept
        /// while an experiment runs.
        /// </summary>
        [ObservableProperty] ParamC recordDuringExp;
        /// <summary>
        /// Setpoints for each control mode; only the one matching the selected control mode is sent
        /// to the instrument.
        /// </summary>
        [ObservableProperty] ParamF polI;
        [ObservableProperty] ParamF polE;
        [ObservableProperty] ParamF polEiR;
        [ObservableProperty] ParamF polP;
        /// <summary>
        /// Separate control-mode choices for load mode (four modes) and power-supply mode (current
        /// or potential only).
        /// </summary>
        [ObservableProperty] ParamC polTypeLD;
        [ObservableProperty] ParamC polTypePS;
        [ObservableProperty] ParamC rangeI;
        /// <summary>
        /// Chooses between load and power-supply operation; a change also raises a change for
        /// NotUsePS so bindings on the inverse refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(NotUsePS))]
        ParamB usePS;

        /// <summary>
        /// When true, RunSave still runs CheckRecordPoint so the schedule keeps advancing, but the
        /// point is not added to the save list.
        /// </summary>
        [ObservableProperty] bool isPaused;
        /// <summary>
        /// Visibility flags for the setpoint inputs, set by the ControlModeChanged methods so the
        /// active mode's input shows.
        /// </summary>
        [ObservableProperty] bool isVisiblePolI;
        [ObservableProperty] bool isVisiblePolE;
        [ObservableProperty] bool isVisiblePolEiR;
        [ObservableProperty] bool isVisiblePolP;
        [ObservableProperty] bool isEnableApplyBtn;

        public bool NotUsePS { get => !UsePS.Value; }

        /// <summary>
        /// Recording deadlines in milliseconds measured from startTimeMS. Being static, they are
        /// shared by every instance of this class.
        /// </summary>
        static long nextSlowMS = 0;
        static long nextFastMS = 0;
        /// <summary>
        /// nextDotMS is the next deadline for the display list; a startTimeMS of zero means
        /// RunStart has not yet taken a start time.
        /// </summary>
        static long nextDotMS = 0;
        static long startTimeMS = 0;

        static double lastE = 9999;
        static double lastI = 9999;
        /// <summary>
        /// Experiment index seen on the last RunSave, negative for background. RunStart treats a
        /// value of zero or more as having just left an experiment and re-sends the setpoint.
        /// </summary>
        static int lastFlatIndex = -1;

        /// <summary>
        /// Shows exactly one setpoint input for the chosen load control mode; an unknown mode
        /// leaves visibility unchanged. In every case the main view model's
        /// BasicParams_ChangedCommand runs afterward.
        /// </summary>
        public void ControlModeChangedLD(ParamC p)
        {
            switch (p.Value)
            {
                case E_ControlMode.Current:
                    IsVisiblePolI = true;
                    IsVisiblePolP = false;
                    IsVisiblePolE = false;
                    IsVisiblePolEiR = false;
                    break;
                case E_ControlMode.Potential:
                    IsVisiblePolE = true;
                    IsVisiblePolI = false;
                    IsVisiblePolP = false;
                    IsVisiblePolEiR = false;
                    break;
                case E_ControlMode.PotentialIR:
                    IsVisiblePolEiR = true;
                    IsVisiblePolI = false;
                    IsVisiblePolP = false;
                    IsVisiblePolE = false;
                    break;
                case E_ControlMode.Power:
                    IsVisiblePolP = true;
                    IsVisiblePolE = false;
                    IsVisiblePolI = false;
                    IsVisiblePolEiR = false;
                    break;
                default:
                    break;
            }
            IIO.Mwvm.BasicParams_ChangedCommand.Execute(null);
        }

        /// <summary>
        /// Power-supply counterpart: only the current and potential inputs are toggled, so the
        /// power and iR inputs keep whatever state they had.
        /// </summary>
        public void ControlModeChangedPS(ParamC p)
        {
            switch (p.Value)
            {
                case E_ControlMode.Current:
                    IsVisiblePolE = false;
                    IsVisiblePolI = true;
                    break;
                case E_ControlMode.Potential:
                    IsVisiblePolE = true;
                    IsVisiblePolI = false;
                    break;
                default:
                    break;
            }
            IIO.Mwvm.BasicParams_ChangedCommand.Execute(null);
        }

        /// <summary>
        /// Handler for the load/power-supply radio buttons; o must be the button's string tag, or
        /// the cast throws.
        /// </summary>
        [RelayCommand]
        public void PSChecked(object o)
        {
            string s = (string)(o);
            // The RBPSI and RBLDI tags skip the confirmation; any other tag asks the user, naming
            // the power supply for RBPS and the load otherwise.
            if (s != "RBPSI" && s != "RBLDI")
            {
                string str = s == "RBPS" ? "power supply." : "load.";
                // The reminder to move the cell leads is added only when IIO.EnablePSPowerRelay is
                // false.
                string str2 = IIO.EnablePSPowerRelay ? "" : "\nPlease remember to move the cell leads to the " + str;
                // On No, UsePS is set back (RBPS reverts to load, any other tag to power supply),
                // NotUsePS is refreshed and the method returns without touching the setpoint.
                if (MessageBox.Show("Changing the cell mode to " + str + str2 + "\nContinue?", "Cell mode switch", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                { if (s == "RBPS") UsePS.Value = false; else UsePS.Value = true; OnPropertyChanged(nameof(NotUsePS)); return; }
            }
            // Switching mode resets to current control at 0 A, in the power-supply list for tags
            // starting with RBPS and in the load list otherwise.
            IsVisiblePolE = false;
            IsVisiblePolI = true;
            if (s.StartsWith("RBPS")) PolTypePS.Value = E_ControlMode.Current; else PolTypeLD.Value = E_ControlMode.Current;
            PolI.Value = 0.0;
            OnPropertyChanged(nameof(PolI));
            IIO.Mwvm.BasicParams_ChangedCommand.Execute(null);
        }

        /// <summary>
        /// Both ControlModeChanged calls below go through IIO.Mwvm, so the main view model must
        /// exist first; since both modes default to Current, only the current input ends up
        /// visible.
        /// </summary>
        public ExpBack_DVM() : base("Background")
        {
            ExpType = eExpType.Background;

            // Defaults are one point every 10 s, with a 1 s minimum gap when delta triggers are
            // on.
            RateSlow = new ParamF(10, "Rate Slow", "Rate Slow", "Rate Slow", "Interval between data points", InstrInfo.GetInstance.LoadRateInterval);
            RateFast = new ParamF(1, "Rate Fast", "Rate Fast", "Rate Fast", "Minimum interval when delta methods are used", InstrInfo.GetInstance.LoadRateInterval);
            UseDeltaE = new ParamB(false, "Use DeltaE", "Use DeltaE", "Use Delta E", "Record a point when the voltage changes by Delta E");
            UseDeltaI = new ParamB(false, "Use DeltaI", "Use DeltaI", "Use Delta I", "Record a point when the current changes by Delta I");
            RateDeltaE = new ParamF(0.005, "DeltaE", "DeltaE", "Delta E", "Delta E value", new ParamLimits<double>(0.001, ">=", 1000000, "<="));
            RateDeltaI = new ParamF(0.1, "DeltaI", "DeltaI", "Delta I", "Delta I value", new ParamLimits<double>(0.001, ">=", 1000000, "<="));

            PolI = new ParamF(0.0, "PolI", "Amps", "Initial Current (Amps)", "Current to be applied", InstrInfo.GetInstance.LoadRateI);
            PolE = new ParamF(0.0, "PolE", "Volts", "Initial Potential (Volts)", "Potential to be applied", InstrInfo.GetInstance.LoadRateE);
            PolEiR = new ParamF(0.0, "PolEiR", "iR Volts", "Initial iR Potential (Volts)", "Potential to be applied", InstrInfo.GetInstance.LoadRateE);
            PolP = new ParamF(0.0, "PolP", "Watts", "Initial Power (Watts)", "Power to be applied", InstrInfo.GetInstance.LoadRateP);

            PolTypeLD = new ParamC(E_ControlMode.Current, "Pol type", "", "", "", new string[] { "Current", "Potential", "Power", "Potential (iR)" }, new Enum[] { E_ControlMode.Current, E_ControlMode.Potential, E_ControlMode.Power, E_ControlMode.PotentialIR });
            PolTypePS = new ParamC(E_ControlMode.Current, "Pol type", "", "", "", new string[] { "Current", "Potential" }, new Enum[] { E_ControlMode.Current, E_ControlMode.Potential });
            IsVisiblePolI = false; IsVisiblePolE = false; IsVisiblePolEiR = false; IsVisiblePolP = false;
            ControlModeChangedLD(PolTypeLD); ControlModeChangedPS(PolTypePS);

            // Default range is FixedHigh, picked from the texts and enums IIO supplies.
            RangeI = new ParamC(eRangeI.FixedHigh, "Current Range", "Range", "I Range", "Select the current range for this experiment", IIO.LoadRateIComboTextFixedOnly(), IIO.LoadRateIComboEnumFixedOnly());
            RecordDuringExp = new ParamC(eBackRecording.ExpRate, "Back Recording", "Back Recording", "Back Recording", "", new string[] {"No Background recording during Experiments",
                                                                                                                                               "Record during Experiments using Experiment Data Rate",
                                                                                                                                               "Record during Experiments using Background Data Rate"},
                                                                                                                                           new Enum[] { eBackRecording.NoExp, eBackRecording.ExpRate, eBackRecording.BackRate });
            UsePS = new ParamB(false, "Use Power Supply", "PSMode", "Use Power Supply", "Use Power Supply");

            IsPaused = false; IsEnableApplyBtn = false;
        }

        /// <summary>
        /// Copy constructor: each Param is rebuilt with new from prev's, so the copy and prev hold
        /// separate Param objects, while the static timing fields stay shared.
        /// </summary>
        public ExpBack_DVM(ExpBack_DVM prev) : base(prev)
        {
            ExpType = prev.ExpType;
            DataFileH = new DataFileHelper(prev.DataFileH);
            RateSlow = new ParamF(prev.RateSlow);
            RateFast = new ParamF(prev.RateFast);

            UseDeltaE = new ParamB(prev.UseDeltaE);
            UseDeltaI = new ParamB(prev.UseDeltaI);
            RateDeltaE = new ParamF(prev.RateDeltaE);
            RateDeltaI = new ParamF(prev.RateDeltaI);

            PolI = new ParamF(prev.PolI);
            PolE = new ParamF(prev.PolE);
            PolEiR = new ParamF(prev.PolEiR);
            PolP = new ParamF(prev.PolP);
            PolTypeLD = new ParamC(prev.PolTypeLD);
            PolTypePS = new ParamC(prev.PolTypePS);

            RangeI = new ParamC(prev.RangeI);
            UsePS = new ParamB(prev.UsePS);
            IsPaused = prev.IsPaused;

            RecordDuringExp = new ParamC(prev.RecordDuringExp);

            IsVisiblePolI = prev.IsVisiblePolI; IsVisiblePolE = prev.IsVisiblePolE; IsVisiblePolEiR = prev.IsVisiblePolEiR; IsVisiblePolP = prev.IsVisiblePolP;
            IsEnableApplyBtn = prev.IsEnableApplyBtn;
        }

        /// <summary>
        /// Reads rates, delta settings, current range, power-supply mode and recording mode from
        /// the section, each under its NameSave key. The setpoints and control modes are not read
        /// here.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            RateSlow.Value = aCfg.Read(RateSlow.Value, aSection, RateSlow.NameSave);
            RateFast.Value = aCfg.Read(RateFast.Value, aSection, RateFast.NameSave);

            UseDeltaE.Value = aCfg.Read(UseDeltaE.Value, aSection, UseDeltaE.NameSave);
            UseDeltaI.Value = aCfg.Read(UseDeltaI.Value, aSection, UseDeltaI.NameSave);
            RateDeltaE.Value = aCfg.Read(RateDeltaE.Value, aSection, RateDeltaE.NameSave);
            RateDeltaI.Value = aCfg.Read(RateDeltaI.Value, aSection, RateDeltaI.NameSave);

            RangeI.Value = aCfg.Read((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
            UsePS.Value = aCfg.Read(UsePS.Value, aSection, UsePS.NameSave);
            // UsePS is forced off when IIO.EnablePS is false, whatever the file holds.
            if (!IIO.EnablePS) UsePS.Value = false;

            RecordDuringExp.Value = aCfg.Read((eBackRecording)RecordDuringExp.Value, aSection, RecordDuringExp.NameSave);
        }
        /// <summary>
        /// Writes the same values LoadFromConfig reads, under the same keys and enum casts, so a
        /// saved section loads back to the same settings.
        /// </summary>
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(RateSlow.Value, aSection, RateSlow.NameSave);
            aCfg.Write(RateFast.Value, aSection, RateFast.NameSave);

            aCfg.Write(UseDeltaE.Value, aSection, UseDeltaE.NameSave);
            aCfg.Write(UseDeltaI.Value, aSection, UseDeltaI.NameSave);
            aCfg.Write(RateDeltaE.Value, aSection, RateDeltaE.NameSave);
            aCfg.Write(RateDeltaI.Value, aSection, RateDeltaI.NameSave);

            aCfg.Write((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
            aCfg.Write(UsePS.Value, aSection, UsePS.NameSave);
            aCfg.Write((eBackRecording)RecordDuringExp.Value, aSection, RecordDuringExp.NameSave);

        }

        /// <summary>
        /// The check applies only when a delta trigger is on: the maximum gap RateSlow must be at
        /// least the minimum gap RateFast, else a warning shows and false is returned. For example,
        /// RateSlow 0.5 with RateFast 1 fails.
        /// </summary>
        public override bool ExtraValidation(object o = null)
        {
            bool ok = true;

            if (UseDeltaE.Value || UseDeltaI.Value)
                if (RateSlow.Value < RateFast.Value)
                { MsgUtils.WarnBox("Maximum Time/Point must be greater or equal to Minimum Time/Point", "Extra Validation"); ok = false; }

            return ok;
        }

        /// <summary>
        /// Appends a semicolon to the base description.
        /// </summary>
        public override string GetDescription { get => base.GetDescription + ";"; }

        /// <summary>
        /// Instrument setup happens only while no experiment runs (ExperimentsFlatIndex below
        /// zero). The deadlines are reset and the data file checked on every call.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            if (aStatus.ExperimentsFlatIndex < 0)
            {
                // The setpoint is re-sent only if the mode or a setpoint differs from what
                // aRunState holds, or if an experiment ran since the last pass (lastFlatIndex zero
                // or above).
                bool changed = false;
                if (!UsePS.Value)
                {
                    // Both branches call RunPstatOn with false and differ only in the flag passed
                    // to RunPSOn.
                    RunPstatOn(aStatus, aRunState, false);
                    RunPSOn(aStatus, aRunState, false);
                    if ((E_ControlMode)PolTypeLD.Value != aRunState.ControlMode) changed = true;
                    if (PolI.Value != aRunState.I) changed = true;
                    if (PolE.Value != aRunState.E) changed = true;
                    if (PolEiR.Value != aRunState.EiR) changed = true;
                    if (PolP.Value != aRunState.P) changed = true;
                    // lastFlatIndex is overwritten with the current negative index after the test,
                    // so the forced re-send happens once per return from an experiment.
                    if (lastFlatIndex >= 0) changed = true; lastFlatIndex = aStatus.ExperimentsFlatIndex;
                    if (changed)
                        switch (PolTypeLD.Value)
                        {
                            case E_ControlMode.Current:
                                // aRunState takes the new setpoint before SetLoadControl, so the
                                // next RunStart compares against what was sent.
                                aRunState.I = PolI.Value;
                                aRunState.ControlMode = E_ControlMode.Current; aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I); break;
                            case E_ControlMode.Potential:
                                aRunState.E = PolE.Value;
                                aRunState.ControlMode = E_ControlMode.Potential; aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.E); break;
                            case E_ControlMode.PotentialIR:
                                aRunState.EiR = PolEiR.Value;
                                aRunState.ControlMode = E_ControlMode.PotentialIR; aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.EiR); break;
                            case E_ControlMode.Power:
                                aRunState.P = PolP.Value;
                                aRunState.ControlMode = E_ControlMode.Power; aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.P); break;
                            default: break;
                        }
                }
                else
                {
                    RunPstatOn(aStatus, aRunState, false);
                    RunPSOn(aStatus, aRunState, true);

                    if ((E_ControlMode)PolTypePS.Value != aRunState.ControlMode) changed = true;
                    if (PolI.Value != aRunState.I) changed = true;
                    if (PolE.Value != aRunState.E) changed = true;
                    if (lastFlatIndex >= 0) changed = true; lastFlatIndex = aStatus.ExperimentsFlatIndex;
                    if (changed)
                    switch (PolTypePS.Value)
                    {
                        case E_ControlMode.Current:
                            aRunState.I = PolI.Value;
                            aRunState.ControlMode = E_ControlMode.Current; aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I); break;
                        case E_ControlMode.Potential:
                            aRunState.E = PolE.Value;
                            aRunState.ControlMode = E_ControlMode.Potential; aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.E); break;
                        default: break;
                    }
                }

                // The chosen range is stored as both run and background range and passed for all
                // three range arguments.
                aRunState.RangeI = (eRangeI)RangeI.Value;
                aRunState.RangeIBackground = aRunState.RangeI;
                aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

                // The measurement rate comes from RateFast when a delta trigger is on, else from
                // RateSlow. The averaging count is the interval times 5, clamped to 1..50, and the
                // period is capped at 0.1. For example, RateSlow 10 gives 50 and 0.1, while
                // RateFast 0.1 gives (int)0.5 = 0, raised to 1, with period 0.1.
                if (UseDeltaE.Value || UseDeltaI.Value)
                {
                    int paveSlow = (int)(RateFast.Value * 5.0);
                    if (paveSlow < 1) paveSlow = 1;
                    if (paveSlow > 50) paveSlow = 50;
                    double slow = RateFast.Value;
                        if (slow > 0.1) slow = 0.1;
                    aRunState.torvavo890.SetMeasRate(slow, slow, 0, 0, false, false, paveSlow);
                }
                else
                {
                    int paveSlow = (int)(RateSlow.Value * 5.0);
                    if (paveSlow < 1) paveSlow = 1;
                    if (paveSlow > 50) paveSlow = 50;
                    double slow = RateSlow.Value;
                    if (slow > 0.1) slow = 0.1;
                    aRunState.torvavo890.SetMeasRate(slow, slow, 0, 0, false, false, paveSlow);
                }
            }

            // First deadlines are one interval after startTimeMS; RateSlow 10 and RateFast 1 give
            // 10000 and 1000 ms.
            nextSlowMS = (long)(RateSlow.Value * 1000);
            nextFastMS = (long)(RateFast.Value * 1000);
            lastE = double.MaxValue;
            lastI = double.MaxValue;

            // startTimeMS is taken from the first point seen and kept across later calls.
            if (startTimeMS == 0) startTimeMS = aPoint.TimeMS;

            // A new background file is set up only when the item's data name differs, ignoring
            // case, from the open background file's name.
            if (!string.Equals(DataFileH.DataName.Value, aRunState.DataFileBack.FileName, StringComparison.OrdinalIgnoreCase))
            {
                // A non-empty name restarts timing and counters from this point; an empty name
                // keeps the old start time and counts.
                if (DataFileH.DataName.Value.Length > 0)
                {
                    startTimeMS = aPoint.TimeMS;

                    runElapsedMS = 0;
                    nextDotMS = 0;
                    runPointNo = 0;
                }

                aRunState.DataFileBack.SetPoints(aRunState.PointsUsed);
                string header = CreateHeader(aRunState);
                aRunState.DataFileBack.SetFile(DataFileH.DataName.Value, DataFileH.DataAppend.Value, eSaveType.Single, 1, new List<int>(), header);
            }

            return eGoto.Continue;
        }

        /// <summary>
        /// Runs after the base RunSave on each pass. Points go to aSaveList by the rules of the
        /// current recording mode, and a point goes to aSaveListDot whenever elapsed time passes
        /// nextDotMS, which then steps by 1000 ms.
        /// </summary>
        public eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList, ref List<DataPoint> aSaveListDot)
        {
            eGoto rGoto = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

            runElapsedMS = aPoint.TimeMS - startTimeMS;
            // Storing the index here lets the next RunStart see that an experiment ran and re-send
            // the background setpoint.
            lastFlatIndex = aStatus.ExperimentsFlatIndex;
            if (lastFlatIndex < 0)
            {
                // In background every new point goes through CheckRecordPoint, so the interval and
                // delta rules apply.
                for (int i = 0; i < aDataList.Count; i++)
                {
                    bool AddOrUse = CheckRecordPoint(aDataList[i]);
                    // CheckRecordPoint has already run on the line before, so the deadlines
                    // advance even while paused and resuming does not save a run of overdue
                    // points.
                    if (!IsPaused & AddOrUse)
                    { DataPoint dp = new DataPoint(aDataList[i]); dp.CalcTime(startTimeMS, startTimeMS); aSaveList.Add(dp); }

                    // The +10 ms slack lets a point arriving just before a whole second count for
                    // it. nextDotMS steps by only 1000 per point, so after a 3 s gap each of the
                    // next few points adds a display point until it catches up.
                    if (aDataList[i].TimeMS - startTimeMS + 10 > nextDotMS)
                    {
                        DataPoint dp = new DataPoint(aDataList[i]); dp.CalcTime(startTimeMS, startTimeMS);
                        aSaveListDot.Add(dp); nextDotMS += 1000;
                    }
                }
            }

            else if ((eBackRecording)RecordDuringExp.Value == eBackRecording.BackRate)
            {
                // During an experiment with BackRate, only aPoint goes through the background
                // rules; the rest of aDataList is not checked.
                bool AddOrUse = CheckRecordPoint(aPoint);
                if (!IsPaused & AddOrUse)
                { DataPoint dp = new DataPoint(aPoint); dp.CalcTime(startTimeMS, startTimeMS); aSaveList.Add(dp); }

                if (aPoint.TimeMS - startTimeMS + 10 > nextDotMS)
                { DataPoint dp = new DataPoint(aPoint); dp.CalcTime(startTimeMS, startTimeMS); aSaveListDot.Add(dp); nextDotMS += 1000; }
            }
            else if ((eBackRecording)RecordDuringExp.Value == eBackRecording.ExpRate)
            {
                // With ExpRate, every point in aDataList is saved, with no IsPaused check and no
                // CheckRecordPoint.
                for (int i = 0; i < aDataList.Count; i++)
                { DataPoint dp = new DataPoint(aDataList[i]); dp.CalcTime(startTimeMS, startTimeMS); aSaveList.Add(dp); }

                if (aPoint.TimeMS - startTimeMS + 10 > nextDotMS)
                { DataPoint dp = new DataPoint(aPoint); dp.CalcTime(startTimeMS, startTimeMS); aSaveListDot.Add(dp); nextDotMS += 1000; }

            }
            else
            {
                // Any other recording mode, such as NoExp, keeps only the display point.
                if (aPoint.TimeMS - startTimeMS + 10 > nextDotMS)
                { DataPoint dp = new DataPoint(aPoint); dp.CalcTime(startTimeMS, startTimeMS); aSaveListDot.Add(dp); nextDotMS += 1000; }
            }
            runPointNo += aSaveList.Count;
            return rGoto;
        }

        /// <summary>
        /// Decides whether a point is recorded and advances the shared deadlines. dt is the time
        /// since startTimeMS plus 10 ms slack, and the values compared for deltas come from fixed
        /// positions in DataArray.
        /// </summary>
        bool CheckRecordPoint(DataPoint dp)
        {
            bool AddOrUse = false;
            long dt = dp.TimeMS - startTimeMS + 10;
            double E = dp.DataArray[11];
            double I = dp.DataArray[1];
            // Without delta triggers, a point is recorded once dt reaches nextSlowMS, which then
            // steps by RateSlow until it is ahead. With RateSlow 10, a point at 9995 ms gives dt
            // 10005 and is recorded, and the next deadline becomes 20000.
            if (!UseDeltaE.Value && !UseDeltaI.Value)
                if (dt >= nextSlowMS)
                { AddOrUse = true; while (dt > nextSlowMS) nextSlowMS += (long)(RateSlow.Value * 1000); }
            // With DeltaE, reaching the slow deadline always records and restarts the fast
            // deadline one RateFast later. Between the deadlines a point counts only if E moved
            // more than RateDeltaE since the last recorded E, and earlier points never count. With
            // slow 10, fast 1 and delta 0.005, a point at dt 1500 whose E changed by 0.01 is kept,
            // giving nextSlowMS 11000 and nextFastMS 2000.
            if (UseDeltaE.Value)
            {
                if (dt >= nextSlowMS)
                {
                    AddOrUse = true;
                    while (dt >= nextSlowMS) { nextFastMS = nextSlowMS + (long)(RateFast.Value * 1000); nextSlowMS += (long)(RateSlow.Value * 1000); }
                    lastE = E;
                }
                else if (dt >= nextFastMS)
                {
                    if (Math.Abs(E - lastE) > RateDeltaE.Value)
                    {
                        AddOrUse = true;
                        while (dt >= nextFastMS) { nextSlowMS = nextFastMS + (long)(RateSlow.Value * 1000); nextFastMS += (long)(RateFast.Value * 1000); }
                        lastE = E;
                    }
                }
            }
            // The DeltaI block uses the same two deadlines, so when both triggers are on it sees
            // them after the DeltaE block may already have moved them in this call.
            if (UseDeltaI.Value)
            {
                if (dt >= nextSlowMS)
                {
                    AddOrUse = true;
                    while (dt >= nextSlowMS) { nextFastMS = nextSlowMS + (long)(RateFast.Value * 1000); nextSlowMS += (long)(RateSlow.Value * 1000); }
                    lastI = I;
                }
                else if (dt >= nextFastMS)
                {
                    if (Math.Abs(I - lastI) > RateDeltaI.Value)
                    {
                        AddOrUse = true;
                        while (dt >= nextFastMS) { nextSlowMS = nextFastMS + (long)(RateSlow.Value * 1000); nextFastMS += (long)(RateFast.Value * 1000); }
                        lastI = I;
                    }
                }
            }
            // True if any enabled rule asked for the point.
            return AddOrUse;
        }
    }

}
