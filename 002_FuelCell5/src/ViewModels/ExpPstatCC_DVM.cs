/*
 * Runs a potentiostat step that applies a set current for a set time, then reads back the measured
 * points. The parameters (applied current, how that current is computed, duration and its units,
 * current range, bandwidth) and the acquisition and termination helpers are built with defaults,
 * copied from a previous step, or read from and written to a config section. RunStart clears and
 * configures the instrument, queues one static current step with its termination settings, and
 * starts the pstat. RunSave then drains available points into the save list and moves to the next
 * step once the pstat reports it has finished, while RunStop stops the pstat step before the base
 * stop logic runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using System;
using System.Collections.Generic;
using JalteMex;
using JalteMex.Param;
namespace FuelCell5.ViewModels
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0090:Використовувати вираз нової області", Justification = "<Ожидание>")]
    public partial class ExpPstatCC_DVM :ExpItem
    {
        /// <summary>
        /// Applied current in amps; PolType decides whether it is used as an absolute value or
        /// relative to the previous step.
        /// </summary>
        [ObservableProperty]
        ParamF pol;

        [ObservableProperty]
        ParamC polType;

        [ObservableProperty]
        ParamC rangeI;
        [ObservableProperty]
        ParamC bandwidth;

        /// <summary>
        /// Duration is a plain number whose unit comes from DurationType, so both are needed to get
        /// seconds.
        /// </summary>
        [ObservableProperty]
        ParamF duration;

        [ObservableProperty]
        ParamC durationType;

        [ObservableProperty]
        DAQHelper daq;

        [ObservableProperty]
        TermHelper term;

        /// <summary>
        /// Both display flags are set to true in each constructor rather than copied or saved.
        /// </summary>
        [ObservableProperty]
        bool showBandwidth;
        [ObservableProperty]
        bool showIRange;
        /// <summary>
        /// Defaults are 0 A absolute, 60 seconds, High current range and Low bandwidth, with
        /// duration held between 0.001 and 1e6.
        /// </summary>
        public ExpPstatCC_DVM():base("PSTAT Constant C")
        {
            
            ExpType = eExpType.PstatConstC;
            Term =  new TermHelper( 'E');
            Daq =  new DAQHelper('E');
            ShowBandwidth = true;
            ShowIRange = true;
            // Both DAQ rates are limited to the instrument's pstat rate interval in this
            // constructor only.
            Daq.RateSlow.Limits(InstrInfo.GetInstance.PstatRateInterval);
            Daq.RateFast.Limits(InstrInfo.GetInstance.PstatRateInterval);
            Pol = new ParamF(0, "Pol", "Amps", "Applied Current (Amps)", "Current to be applied", InstrInfo.GetInstance.PstatRateI);
            PolType = new ParamC(eCurrentOrPowerPolType.Abs, "Pol type", "", "", "Selects how the applied current is calculated", new[] { "Absolute", "vs. Previous" }, new System.Enum[] {eCurrentOrPowerPolType.Abs, eCurrentOrPowerPolType.Prev });
            Duration = new ParamF( 60, "Duration", "Duration", "Duration", "Total time for this experiment", 0.001, ">=", 1e6, "<=");
            DurationType= new ParamC(eDurationUnits.Seconds, "Duration Type", "","", "", new[] { "Seconds", "Minutes", "Hours" }, new System.Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });
            RangeI = new ParamC(ePstatRangeI.High, "Current Range",  "Range", "I Range", "Select the current range for this experiment", IIO.PstatRateIComboText(), IIO.PstatRateIComboEnum());
            Bandwidth =  new ParamC(ePstatBandwidth.Low, "Bandwidth", "", "", "", new[] { "High", "Low" }, new Enum[] { ePstatBandwidth.High, ePstatBandwidth.Low });
            
        }    
        /// <summary>
        /// Builds new helper and parameter objects from the previous step's ones instead of sharing
        /// its references.
        /// </summary>
        public ExpPstatCC_DVM(ExpPstatCC_DVM prev) : base(prev)
        {
            Daq = new DAQHelper(prev.Daq);
            Term =  new TermHelper(prev.Term);
            ShowBandwidth = true;
            ShowIRange = true;
            Pol = new ParamF(prev.Pol);
            PolType = new ParamC(prev.PolType);
            Duration = new ParamF( prev.Duration);
            DurationType = new ParamC( prev.DurationType);
            RangeI = new ParamC(prev.RangeI);
            Bandwidth =  new ParamC(prev.Bandwidth);
        }
        /// <summary>
        /// Only the DAQ settings take part in this step's extra validation.
        /// </summary>
        public override bool ExtraValidation(object? o = null)
        {
            bool isValid = true;
            isValid &= Daq.ExtraValidation();
            return isValid;
        }

        /// <summary>
        /// Values are read under their NameSave keys in the same order SaveToConfig writes them,
        /// with the current value passed in the call. Enum-backed values are cast to their own enum
        /// type first.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            Daq.LoadFromConfig(aCfg, aSection);
            Term.LoadFromConfig(aCfg, aSection);
            Pol.Value= aCfg.Read(Pol.Value, aSection, Pol.NameSave);
            PolType.Value = aCfg.Read((eCurrentOrPowerPolType)PolType.Value, aSection, PolType.NameSave);
            Duration.Value = aCfg.Read(Duration.Value, aSection, Duration.NameSave);
            DurationType.Value = aCfg.Read((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
            RangeI.Value = aCfg.Read((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
            Bandwidth.Value = aCfg.Read((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);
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
            aCfg.Write((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
            aCfg.Write((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);
        }
        /// <summary>
        /// The description joins the base text, current, duration, DAQ, range, termination and
        /// data-file parts, separated by semicolons.
        /// </summary>
        public override string GetDescription => $"{base.GetDescription}; {Pol.NameShort} {Pol.Text} {PolType.Text}; {Duration.Text} {DurationType.Text}; {Daq.GetDescription()}; {RangeI.NameShort}: {RangeI.Text}; {Term.GetDescription()}; {DataFileH.GetDescription()}";


        /// <summary>
        /// Estimate how long the experiment will go in seconds.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {

            // A positive base estimate is used as is. Otherwise the estimate comes from Duration,
            // truncated to whole units before scaling, so 2.5 minutes gives (int)2.5 * 60 = 120 s
            // while RunStart runs for 150 s.
            long runDuration = base.DurationEstimateS(aPrevE, expFRA);
            if (runDuration > 0)
                return runDuration;
            // If no case matches, the base value (zero or less) is returned unchanged.
            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    runDuration = (int)Duration.Value; break;
                case eDurationUnits.Minutes:
                    runDuration = ((int)Duration.Value) * 60; break;
                case eDurationUnits.Hours:
                    runDuration = ((int)Duration.Value) * 3600; break;
            }

            return runDuration;
        }
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {

            eGoto res = base.RunStart(aStatus, aPoint,  ref aRunState, aRpList);
            // The instrument is cleared first, then put in pstat mode with the range and bandwidth
            // passed as their integer enum values.
            aRunState.torvavo890.Set885Clear();
            aRunState.torvavo890.Set885Pstat((int)(ePstatRangeI)RangeI.Value, (int)(ePstatBandwidth)Bandwidth.Value, 0, 0);

            // Seconds are kept as a double here, so 2.5 minutes becomes 150 s; an unmatched unit
            // leaves 0.
            double durationS = 0;
            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds: durationS = Duration.Value; break;
                case eDurationUnits.Minutes: durationS = Duration.Value * 60; break;
                case eDurationUnits.Hours: durationS = Duration.Value * 60 * 60; break;
            }

            double rateSlow = Daq.RateSlow.Value;

            // The instrument call takes the termination switches as 0/1 integers, so each boolean
            // is converted here.
            var term_XltEn = 0;
            if (Term.UseXlt.Value) term_XltEn = 1;
            var term_XGtEn = 0;
            if (Term.UseXgt.Value) term_XGtEn = 1;
            var term_DxDtEn=0;
            if (Term.UseDxDt.Value) term_DxDtEn = 1;


            // The current and control mode in the run state are reset before the new step is
            // queued.
            aRunState.I = 0;
            aRunState.ControlMode = E_ControlMode.None;

            // Queues one static step: applied current, pol type as an int, duration in seconds,
            // slow sample rate, then each termination flag with its limit values.
            aRunState.torvavo890.Set885AddGStatic(Pol.Value, (int)(eCurrentOrPowerPolType)PolType.Value, durationS, rateSlow
                , term_XltEn, Term.XltVal.Value, term_XGtEn, Term.XgtVal.Value, term_DxDtEn
                , Term.DXVal.Value, Term.DtXVal.Value);
                            

            // runStartMS is not set in this method. The DAQ and temperature baseline are started
            // before the outputs are switched and the simulation is fed the same duration and
            // rate.
            Daq.RunInit(runStartMS, aRunState);
            Term.RunDeltaTempInit();
            RunPSOn(aStatus, aRunState, false);
            RunPstatOn(aStatus, aRunState, true);
            RunPstatSim(durationS, rateSlow, runStartMS);
            return res;
        }

        public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {

            // The pstat step is stopped before the base class finishes the stop.
            RunPstatStopStep(aRunState);
            return base.RunStop(aStatus, aPoint, ref aRunState);
        }


        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto res = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            Term.RunDeltaTempTest(aPoint, aRunState);


            // Only aDataList is cleared; aSaveList keeps whatever the base call put into it.
            aDataList.Clear();
            PstatPoint ptPoint;
            // Reads points from the run state until none are available. Points that arrive while
            // RunPstatDataValid is false are not added, but the loop still continues.
            do
            {
                ptPoint = new PstatPoint(aRunState);
                if (RunPstatDataValid && ptPoint.PointsAvialable > 0)
                {
                    DataPoint _aPoint = ptPoint.PstatPointToDataPoint(aPoint);
                    aSaveList.Add(_aPoint);
                }

            } while (ptPoint.PointsAvialable > 0);
            // Once the pstat reports it has finished, the step advances no matter what result the
            // base call returned.
            if (RunPstatFinished)
            {
                res = eGoto.NextStep;
            }

            // The point counter grows by the whole save list, including any entries the base call
            // added.
            runPointNo += aSaveList.Count;
            return res;
        }
    }
}
