/*
 * Holds the parameters of one experiment step that applies a constant voltage setpoint, saves and
 * restores them in a configuration section, and runs the step. Either constructor builds the
 * parameter set, from defaults or from another instance. RunStart then sets the current range, the
 * control mode and the setpoint from those parameters, and stores the step length in DurationMS.
 * RunSave reads DurationMS and runStartMS to decide, point by point, what to save and when to
 * leave the step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using System;
using System.Collections.Generic;

namespace FuelCell5.ViewModels
{
    public partial class ExpPSCV_DVM : ExpItem
    {
        /// <summary>
        /// Pol is the potential in volts; whether it is used as is or added to a stored potential
        /// depends on PolType.
        /// </summary>
        [ObservableProperty]
        private ParamF pol = null!;
        [ObservableProperty]
        private ParamC polType = null!;
        [ObservableProperty]
        private ParamC rangeI = null!;
        [ObservableProperty]
        private ParamC bandwidth = null!;
        [ObservableProperty]
        private ParamF duration = null!;
        [ObservableProperty]
        private ParamC durationType = null!;
        [ObservableProperty]
        private DAQHelper daq = null!;
        [ObservableProperty]
        private TermHelper term = null!;
        [ObservableProperty]
        private ParamC eType = null!;

        /// <summary>
        /// Display flags; both constructors set them to false.
        /// </summary>
        [ObservableProperty]
        private bool showControl;
        [ObservableProperty]
        private bool showBandwidth;
        [ObservableProperty]
        private bool showIRange;

        /// <summary>
        /// Step length in milliseconds, computed by RunStart and read by RunSave's end test; it
        /// stays 0 until RunStart has run. For example, 2 with Minutes gives 120000.
        /// </summary>
        private long DurationMS;

        /// <summary>
        /// Builds a step with default values, setting the experiment type and creating both helpers
        /// with the argument 'I'.
        /// </summary>
        public ExpPSCV_DVM() : base("PS Constant V")
        {
            ExpType = eExpType.PsConstV;
            Term = new TermHelper('I');
            Daq = new DAQHelper('I');

            ShowControl = false;
            ShowBandwidth = false;
            ShowIRange = false;

            //user params
            Pol = new ParamF(0, "Pol", "Volts", "Applied Potential (Volts)", "Voltage to be applied", InstrInfo.GetInstance.PSRateE);
            // The default is OC, so by default Pol is added to the run state's OCP in RunStart.
            PolType = new ParamC(eVoltagePolType.OC, "Pol type", "", "", "Selects how the applied potential is calculated",
                new[] { "Absolute", "vs. Open Circuit", "vs. Previous" },
                new Enum[] { eVoltagePolType.Ref, eVoltagePolType.OC, eVoltagePolType.Prev });
            // Defaults to 60; the 0.001 and 1000000 arguments, with their ">=" and "<=" strings,
            // are passed to ParamF as limits.
            Duration = new ParamF(60, "Duration", "Duration", "Duration", "Total time for this experiment", 0.001, ">=", 1000000, "<=");
            DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "", new[] { "Seconds", "Minutes", "Hours" }, new Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });

            RangeI = new ParamC(eRangeI.NoChange, "Current Range", "Range", "I Range", "Select the current range for this experiment",
                IIO.LoadRateIComboText(), IIO.LoadRateIComboEnum());
            EType = new ParamC(eVoltageEType.Ref, "E type", "", "", "Selects if iR compensated voltage is controlled",
                           new[] { "E", "E Comp." },
                           new Enum[] { eVoltageEType.Ref, eVoltageEType.Comp });
            Bandwidth = new ParamC(ePstatBandwidth.Low, "Bandwidth", "", "", "", new[] { "High", "Low" }, new Enum[] { ePstatBandwidth.High, ePstatBandwidth.Low });
        }

        /// <summary>
        /// Builds new helper and parameter objects from those of prev; the display flags are reset
        /// to false rather than taken from prev.
        /// </summary>
        public ExpPSCV_DVM(ExpPSCV_DVM prev) : base(prev)
        {
            Daq = new DAQHelper(prev.Daq);
            Term = new TermHelper(prev.Term);

            ShowControl = false;
            ShowBandwidth = false;
            ShowIRange = false;

            Pol = new ParamF(prev.Pol);
            PolType = new ParamC(prev.PolType);
            Duration = new ParamF(prev.Duration);
            DurationType = new ParamC(prev.DurationType);
            RangeI = new ParamC(prev.RangeI);
            EType = new ParamC(prev.EType);
            Bandwidth = new ParamC(prev.Bandwidth);
        }

        /// <summary>
        /// Returns true only when Daq.ExtraValidation returns true; the argument o is not used.
        /// </summary>
        public override bool ExtraValidation(object? o = null)
        {
            bool result = true;
            result &= Daq.ExtraValidation();
            return result;
        }


        #region File

        /// <summary>
        /// The base section and the helpers load first, then each value is read under its NameSave
        /// key in the same order SaveToConfig writes them. The enum casts choose the Read overload
        /// for that enum type.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            Daq.LoadFromConfig(aCfg, aSection);
            Term.LoadFromConfig(aCfg, aSection);

            Pol.Value = aCfg.Read(Pol.Value, aSection, Pol.NameSave);
            PolType.Value = aCfg.Read((eVoltagePolType)PolType.Value, aSection, PolType.NameSave);
            Duration.Value = aCfg.Read(Duration.Value, aSection, Duration.NameSave);
            DurationType.Value = aCfg.Read((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
            RangeI.Value = aCfg.Read((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
            EType.Value = aCfg.Read((eVoltageEType)EType.Value, aSection, EType.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            Daq.SaveToConfig(aCfg, aSection);
            Term.SaveToConfig(aCfg, aSection);

            aCfg.Write(Pol.Value, aSection, Pol.NameSave);
            aCfg.Write((eVoltagePolType)PolType.Value, aSection, PolType.NameSave);
            aCfg.Write(Duration.Value, aSection, Duration.NameSave);
            aCfg.Write((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
            aCfg.Write((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
            aCfg.Write((eVoltageEType)EType.Value, aSection, EType.NameSave);
        }

        #endregion File

        #region Run

        /// <summary>
        /// Joins the base description with the setpoint, duration, DAQ, current range, termination
        /// and data file texts, separated by semicolons.
        /// </summary>
        public override string GetDescription => $"{base.GetDescription}; {Pol.NameShort} {Pol.Text} {PolType.Text}; {Duration.Text} {DurationType.Text}; {Daq.GetDescription()}; {RangeI.NameShort}: {RangeI.Text}; {Term.GetDescription()}; {DataFileH.GetDescription()}";

        /// <summary>
        /// A positive base estimate is returned unchanged; otherwise Duration is converted to whole
        /// seconds with truncation. For example, 1.5 Minutes gives 90, while 0.5 Seconds gives 0.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long result = base.DurationEstimateS(aPrevE, expFRA);
            if (result > 0)
                return result;

            switch ((eDurationUnits)DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    result = (int)Duration.Value;
                    break;
                case eDurationUnits.Minutes:
                    result = (long)(Duration.Value * 60);
                    break;
                case eDurationUnits.Hours:
                    result = (long)(Duration.Value * 3600);
                    break;
            }
            return result;
        }

        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto result = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, true);

            // BackGround is replaced by the background range saved in the run state.
            if ((eRangeI)RangeI.Value == eRangeI.BackGround)
                aRunState.RangeI = aRunState.RangeIBackground;
            // Only values at or above AutoLow change the range. Lower values, such as NoChange,
            // keep the range from the previous step.
            if ((eRangeI)RangeI.Value >= eRangeI.AutoLow)
                aRunState.RangeI = (eRangeI)RangeI.Value;
            // The chosen range is passed as the same value for all three range arguments.
            aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

            // Converts Duration to milliseconds with truncation; for example, 1.5 Hours gives
            // 5400000.
            switch ((eDurationUnits)DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    DurationMS = (long)(Duration.Value * 1000);
                    break;
                case eDurationUnits.Minutes:
                    DurationMS = (long)(Duration.Value * 60 * 1000);
                    break;
                case eDurationUnits.Hours:
                    DurationMS = (long)(Duration.Value * 60 * 60 * 1000);
                    break;
            }

            // Builds the setpoint. With Pol 0.1, OC and OCP 0.9, V is 1.0. Prev adds EiR when
            // EType is Comp and E otherwise, and Ref leaves Pol unchanged.
            double V = Pol.Value;
            switch ((eVoltagePolType)PolType.Value)
            {
                case eVoltagePolType.OC:
                    V += aRunState.OCP;
                    break;
                case eVoltagePolType.Prev:
                    if ((eVoltageEType)EType.Value == eVoltageEType.Comp)
                        V += aRunState.EiR;
                    else
                        V += aRunState.E;
                    break;
            }

            // Storing V in EiR or E lets a later step with PolType set to Prev add to this
            // setpoint.
            if ((eVoltageEType)EType.Value == eVoltageEType.Comp)
            {
                aRunState.EiR = V;
                aRunState.ControlMode = JalteMex.E_ControlMode.PotentialIR;
            }
            else
            {
                aRunState.E = V;
                aRunState.ControlMode = JalteMex.E_ControlMode.Potential;
            }
            // The voltage argument is the setpoint just stored, EiR in PotentialIR mode.
            aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, V);

            // Both helpers start from runStartMS so that their timing is measured from the start
            // of this step.
            Daq.RunInit(runStartMS, aRunState);
            Term.RunTermInit(runStartMS);
            Term.RunDeltaTempInit();
            return result;
        }

        /// <summary>
        /// Walks the buffered points in aDataList. A point is saved when Daq asks for it, when the
        /// duration has elapsed or when a termination test has passed. Any of the last two also
        /// sets the result that ends the step.
        /// </summary>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto result = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

            // The temperature change test is run once on aPoint, before the loop. Any point that
            // passes RunTermTest also sets the flag, and once set it stays true for every later
            // point.
            bool RunDeltaTempTestPassed = Term.RunDeltaTempTest(aPoint, aRunState);

            for (int i = 0; i < aDataList.Count; i++)
            {
                var point = aDataList[i];
                if (Term.RunTermTest(point))
                    RunDeltaTempTestPassed = true;

                bool Save = false;
                if (Daq.RunSave(point))
                    Save = true;

                // Allows 10 ms of slack. With runStartMS 1000 and DurationMS 60000, a point at
                // 60990 gives 59990 + 10 >= 60000, so the step ends.
                if (point.TimeMS - runStartMS + 10 >= DurationMS)
                {
                    result = eGoto.NextStep;
                    Save = true;
                }
                // Because this check comes after the duration check, the termination target from
                // GotoCB replaces NextStep when both apply.
                if (RunDeltaTempTestPassed)
                {
                    result = (eGoto)Term.GotoCB.Value;
                    Save = true;
                }

                if (Save)
                    aSaveList.Add(point);

                // When the result is not Continue, the remaining buffered points are cleared.
                // Clearing aDataList while it is being iterated makes Count zero, so the loop ends
                // after the current point.
                if (result != eGoto.Continue)
                    aDataList.Clear();
            }

            // runPointNo grows by the size of aSaveList after this call.
            runPointNo += aSaveList.Count;
            return result;
        }

        #endregion Run
    }
}
