/*
 * Runs a constant-current load step. It keeps the applied current, how that current is worked out
 * (absolute, or added to the previous current), a duration with units, a current range and a
 * bandwidth as editable parameters, and reads and writes them in a config section along with its
 * DAQ and termination helpers. RunStart sets up the hardware, converts the duration to
 * milliseconds and puts the load into current control. RunSave then takes batches of acquired
 * points, picks which ones to keep, and ends the step when the duration runs out or a termination
 * test fires. The durationMS field is set in RunStart and read in RunSave, so RunStart must run
 * first.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;
using FuelCell5.Models;

namespace FuelCell5.ViewModels
{
    public partial class ExpLoadCC_DVM : ExpItem
    {
        [ObservableProperty]
        private ParamF pol;

        [ObservableProperty]
        private ParamC polType;

        [ObservableProperty]
        private ParamC rangeI;

        [ObservableProperty]
        private ParamF duration;

        [ObservableProperty]
        private ParamC durationType;

        [ObservableProperty]
        private DAQHelper daq;

        [ObservableProperty]
        private TermHelper term;

        [ObservableProperty]
        private ParamC bandwidth;

        /// <summary>
        /// Both constructors set this to false and ShowIRange to true, and nothing else in this
        /// class changes either flag.
        /// </summary>
        [ObservableProperty]
        private bool showBandwidth;

        [ObservableProperty]
        private bool showIRange;

        /// <summary>
        /// Stays 0 until RunStart converts Duration and DurationType into it; RunSave compares each
        /// point's elapsed time against it.
        /// </summary>
        private long durationMS;
        /// <summary>
        /// Defaults are 0 A absolute, 60 seconds, current range NoChange and low bandwidth; the
        /// current's limit comes from InstrInfo's LoadRateINeg.
        /// </summary>
        public ExpLoadCC_DVM() : base("Constant C")
        {
            ExpType = eExpType.ConstC;
            Term = new TermHelper('E');
            Daq = new DAQHelper('E');
            ShowBandwidth = false;
            ShowIRange = true;
            Pol = new ParamF(0, "Pol", "Amps", "Applied Current (Amps)", "Current to be applied", InstrInfo.GetInstance.LoadRateINeg);
            PolType = new ParamC(eCurrentOrPowerPolType.Abs, "Pol type", "", "", "Selects how the applied current is calculated",
                new[] { "Absolute", "vs. Previous" }, new System.Enum[] { eCurrentOrPowerPolType.Abs, eCurrentOrPowerPolType.Prev });
            Duration = new ParamF(60, "Duration", "Duration", "Duration", "Total time for this experiment", 1e-3, ">=", 1e+6, "<=");
            DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "",
                new[] { "Seconds", "Minutes", "Hours" }, new System.Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });
            RangeI = new ParamC(eRangeI.NoChange, "Current Range", "Range", "I Range", "Select the current range for this experiment",
                IIO.LoadRateIAutoComboText(), IIO.LoadRateIAutoComboEnum());
            Bandwidth = new ParamC(ePstatBandwidth.Low, "Bandwidth", "", "", "",
                new[] { "High", "Low" }, new System.Enum[] { ePstatBandwidth.High, ePstatBandwidth.Low });
        }
        /// <summary>
        /// Builds new parameter and helper objects from prev's, but resets the two Show flags
        /// instead of copying them.
        /// </summary>
        public ExpLoadCC_DVM(ExpLoadCC_DVM prev) : base(prev)
        {
            Daq = new DAQHelper(prev.Daq);
            Term = new TermHelper(prev.Term);
            ShowBandwidth = false;
            ShowIRange = true;
            Pol = new ParamF(prev.Pol);
            PolType = new ParamC(prev.PolType);
            Duration = new ParamF(prev.Duration);
            DurationType = new ParamC(prev.DurationType);
            RangeI = new ParamC(prev.RangeI);
            Bandwidth = new ParamC(prev.Bandwidth);
        }

        /// <summary>
        /// The result is valid exactly when the DAQ helper's check passes; the optional argument is
        /// not used.
        /// </summary>
        public override bool ExtraValidation(object o = null)
        {
            bool bValid = true;
            bValid &= Daq.ExtraValidation();
            return bValid;
        }
        /// <summary>
        /// Bandwidth is neither read here nor written in SaveToConfig, so it keeps its constructed
        /// or copied value. The enum casts choose typed Read overloads, and the keys are each
        /// parameter's NameSave within aSection.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            Daq.LoadFromConfig(aCfg, aSection);
            Term.LoadFromConfig(aCfg, aSection);
            Pol.Value = aCfg.Read(Pol.Value, aSection, Pol.NameSave);
            PolType.Value = aCfg.Read((eCurrentOrPowerPolType)PolType.Value, aSection, PolType.NameSave);
            Duration.Value = aCfg.Read(Duration.Value, aSection, Duration.NameSave);
            DurationType.Value = aCfg.Read((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
            RangeI.Value = aCfg.Read((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
        }
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            Daq.SaveToConfig(aCfg, aSection);
            Term.SaveToConfig(aCfg, aSection);
            aCfg.Write(Pol.Value, aSection, Pol.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)PolType.Value, aSection, PolType.NameSave);
            aCfg.Write(Duration.Value, aSection, Duration.NameSave);
            aCfg.Write((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
            aCfg.Write((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
        }

        public override string GetDescription
        {
            get { return $"{base.GetDescription}; {Pol.NameShort} {Pol.Text} {PolType.Text}; {Duration.Text} {DurationType.Text}; {Daq.GetDescription()}; {RangeI.NameShort}: {RangeI.Text}; {Term.GetDescription()}; {DataFileH.GetDescription()}"; }
        }
        /// <summary>
        /// A positive base estimate wins. Otherwise the duration is truncated to an int before
        /// scaling, so 1.5 minutes gives 60 s, while RunStart gives 90 000 ms for the same setting.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long loopTimeS = base.DurationEstimateS(aPrevE, expFRA);
            if (loopTimeS > 0) return loopTimeS;

            switch ((eDurationUnits)DurationType.Value)
            {
                case eDurationUnits.Seconds: loopTimeS = (int)Duration.Value; break;
                case eDurationUnits.Minutes: loopTimeS = (int)Duration.Value * 60; break;
                case eDurationUnits.Hours: loopTimeS = (int)Duration.Value * 3600; break;
            }
            return loopTimeS;
        }
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto cc = base.RunStart(aStatus, aPoint, ref aRunState, aRpList); // runStartMS set here

            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, false);

            // The background range is applied first. The next line overwrites it with the selected
            // value only when that value's integer is at least -2.
            if ((eRangeI)RangeI.Value == eRangeI.BackGround) aRunState.RangeI = aRunState.RangeIBackground; // Go to background range
            if ((int)(eRangeI)RangeI.Value >= -2) aRunState.RangeI = (eRangeI)RangeI.Value; // I range value is valid (may be NoChange)
            // The same range is passed for all three range arguments.
            aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

            // calculate duration in milliseconds
            switch ((eDurationUnits)DurationType.Value)
            {
                // For example, 2.5 minutes gives 2.5 × 60 × 1000 = 150 000 ms.
                case eDurationUnits.Seconds: durationMS = (long)(Duration.Value * 1000); break;
                case eDurationUnits.Minutes: durationMS = (long)(Duration.Value * 60 * 1000); break;
                case eDurationUnits.Hours: durationMS = (long)(Duration.Value * 60 * 60 * 1000); break;
            }

            // calculate polarization current
            double polVal = Pol.Value;
            switch ((eCurrentOrPowerPolType)PolType.Value)
            {
                case eCurrentOrPowerPolType.Abs:
                    break;
                // This adds Pol to the current left in the run state by the step before: 1.0 A
                // before and Pol = -0.2 gives 0.8 A.
                case eCurrentOrPowerPolType.Prev:
                    polVal += aRunState.I;
                    break;
            }
            // The current is stored back so that a following "vs. Previous" step builds on this
            // value.
            aRunState.I = polVal;
            aRunState.ControlMode = E_ControlMode.Current;
            aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I); // master mode 0=I control
            // Both helpers start timing from the runStartMS that base.RunStart set, so their
            // timing matches the duration check in RunSave.
            Daq.RunInit(runStartMS, aRunState);
            Term.RunTermInit(runStartMS);
            Term.RunDeltaTempInit();
            return cc;
        }
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto gt = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            // If this test passes, the first point in the batch takes the termination goto and is
            // saved, and the loop stops there unless that goto is Continue.
            bool bTermTest = Term.RunDeltaTempTest(aPoint, aRunState); // test temperature before main loop
            for (int ind = 0; ind < aDataList.Count; ind++)
            {
                var element = aDataList[ind];
                if (Term.RunTermTest(element)) bTermTest = true;
                bool bAdd = false;
                if (Daq.RunSave(element)) bAdd = true; // daq subexperiment at this point
                // The 10 ms allowance ends the step slightly early: with a 60 s duration, a point
                // 59 990 ms after the start already ends it.
                if (element.TimeMS - runStartMS + 10 >= durationMS) // run time test
                {
                    gt = eGoto.NextStep;
                    bAdd = true;
                }
                if (bTermTest) // temperature, voltage, etc. test
                {
                    // This check runs after the duration test, so a termination choice replaces
                    // NextStep when both fire on the same point.
                    gt = (eGoto)Term.GotoCB.Value; // they've set Next Step, Repeat Last, or Repeat All
                    bAdd = true;
                }
                if (bAdd) aSaveList.Add(element);
                // Clearing the list drops its Count to 0, which ends the for loop and removes the
                // rest of the batch from the caller's list.
                if (gt != eGoto.Continue) aDataList.Clear(); // once the step ends, the loop stops after this point.
            }
            // The point counter grows by the whole save list's count, which also counts any
            // entries base.RunSave added.
            runPointNo += aSaveList.Count;
            return gt;
        }

    }
}
