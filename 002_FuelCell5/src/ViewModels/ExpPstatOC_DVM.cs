/*
 * Runs a timed open-circuit potentiostat step. It holds a duration with a seconds, minutes or
 * hours unit, a sampling helper and a termination helper, and can copy, validate, store and
 * describe these settings. RunStart turns the duration into seconds, clears the instrument and
 * sets it up for an open-circuit run with the termination flags and values. It then starts
 * acquisition, turns the power supply off and the potentiostat on. Each RunSave call moves all
 * available potentiostat points into the save list and ends the step once the run reports
 * finished. RunStop stops the potentiostat step before the base stop logic.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;
using FuelCell5.Models;

namespace FuelCell5.ViewModels
{
    public partial class ExpPstatOC_DVM : ExpItem
    {
        [ObservableProperty]
        [NotNull]
        private ParamF duration;

        [ObservableProperty]
        [NotNull]
        private ParamC durationType;

        /// <summary>
        /// Built for 'E' in the default constructor. Its slow and fast rates are then held to
        /// InstrInfo's PstatRateInterval.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        protected DAQHelper daq;

        /// <summary>
        /// The new modifier hides an inherited member named term, so code in this class uses this
        /// helper rather than the base one.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        new protected TermHelper term;

        public ExpPstatOC_DVM() : base("PSTAT Open Circuit")
        {
            ExpType = eExpType.PstatOCP;
            Daq = new DAQHelper('E');
            Daq.RateSlow.Limits(InstrInfo.GetInstance.PstatRateInterval);
            Daq.RateFast.Limits(InstrInfo.GetInstance.PstatRateInterval);

            Term = new TermHelper('E');

            // Duration defaults to 60 and accepts 0.001 up to 1000000. The display strings of
            // DurationType line up in order with the three eDurationUnits values.
            Duration = new ParamF(60, "Duration", "Duration", "Duration", "Total time for this experiment", 0.001, ">=", 1000000, "<=");
            DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "", new string[] { "Seconds", "Minutes", "Hours" }, new Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });
        }

        public ExpPstatOC_DVM(ExpPstatOC_DVM prev) : base(prev)
        {
            Daq = new DAQHelper(prev.Daq);
            Term = new TermHelper(prev.Term);

            Duration = new ParamF(prev.Duration);
            DurationType = new ParamC(prev.DurationType);
        }

        /// <summary>
        /// Only the DAQ helper's own check takes part. The argument o is not used.
        /// </summary>
        public override bool ExtraValidation(object o = null)
        {
            bool OK = true;
            OK &= Daq.ExtraValidation();
            return OK;
        }

        /// <summary>
        /// Order is base, Daq, Term, then own values. DurationType.Value is cast to eDurationUnits,
        /// so the enum-typed Read and Write calls are used for it in both methods.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            Daq.LoadFromConfig(aCfg, aSection);
            Term.LoadFromConfig(aCfg, aSection);
            Duration.Value = aCfg.Read(Duration.Value, aSection, Duration.NameSave);
            DurationType.Value = aCfg.Read((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            Daq.SaveToConfig(aCfg, aSection);
            Term.SaveToConfig(aCfg, aSection);
            aCfg.Write(Duration.Value, aSection, Duration.NameSave);
            aCfg.Write((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
        }

        public override string GetDescription
        {
            get { return $"{base.GetDescription}; {Duration.Text} {DurationType.Text}; {Daq.GetDescription()}; {Term.GetDescription()}; {DataFileH.GetDescription()}"; }
        }

        /// <summary>
        /// A positive estimate from the base class is returned as is. Otherwise the duration is
        /// cast to int before scaling: 2.5 minutes gives (int)2.5 = 2, then 2 * 60 = 120 seconds. A
        /// unit outside the three cases leaves the base value.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long lRetVal = base.DurationEstimateS(aPrevE, expFRA);
            if (lRetVal > 0)
                return lRetVal;

            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    lRetVal = (int)Duration.Value;
                    break;
                case eDurationUnits.Minutes:
                    lRetVal = (int)Duration.Value * 60;
                    break;
                case eDurationUnits.Hours:
                    lRetVal = (int)Duration.Value * 60 * 60;
                    break;
            }
            return lRetVal;
        }

        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto eRetVal = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);		// Some Items may need access to the Run Point List
            aRunState.torvavo890.Set885Clear();
            aRunState.torvavo890.Set885Pstat(3, 2, 0, 0);

            double runTime = 0;
            // Unlike DurationEstimateS, no truncation happens here: 2.5 minutes gives 150.0
            // seconds, and 1 hour gives 3600.
            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    runTime = Duration.Value;
                    break;
                case eDurationUnits.Minutes:
                    runTime = Duration.Value * 60;
                    break;
                case eDurationUnits.Hours:
                    runTime = Duration.Value * 60 * 60;
                    break;
            }
            double slowInterval = Daq.RateSlow.Value;

            // Each termination checkbox becomes a 0 or 1 flag for Set885AddOC. An unchecked box
            // sends 0, while its threshold value is still passed.
            int xl = 0;
            if (Term.UseXlt.Value == true) xl = 1;
            int xg = 0;
            if (Term.UseXgt.Value == true) xg = 1;
            int dx = 0;
            if (Term.UseDxDt.Value == true) dx = 1;

            // The run state is set to zero current and no control mode before the open-circuit
            // segment is queued.
            aRunState.I = 0.0;
            aRunState.ControlMode = E_ControlMode.None;
            // Gets the duration in seconds and the slow sampling rate, together with the three
            // flag and value pairs from Term.
            aRunState.torvavo890.Set885AddOC(runTime, slowInterval, xl, Term.XltVal.Value, xg, Term.XgtVal.Value, dx, Term.DXVal.Value, Term.DtXVal.Value);
            Daq.RunInit(runStartMS, aRunState);
            Term.RunDeltaTempInit();

            // Power supply off (false), then potentiostat on (true). Then the simulation is
            // started with the same runTime, slow interval and runStartMS sent to the instrument.
            ExpItem.RunPSOn(aStatus, aRunState, false);
            ExpItem.RunPstatOn(aStatus, aRunState, true);
            ExpItem.RunPstatSim(runTime, slowInterval, runStartMS);

            return eRetVal;
        }

        public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            ExpItem.RunPstatStopStep(aRunState);
            return base.RunStop(aStatus, aPoint, ref aRunState);
        }

        /// <summary>
        /// Data already saved is dropped from aDataList on every call, while new points go to
        /// aSaveList.
        /// </summary>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto eRetVal = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            Term.RunDeltaTempTest(aPoint, aRunState);

            aDataList.Clear(); // aDataList contains all the data points we've already saved
            ExpItem.PstatPoint lPoint;
            // Each pass builds a PstatPoint from the run state. A point is added only when
            // RunPstatDataValid is set and PointsAvialable is positive. The loop ends on the first
            // pass that reports zero points, so the buffer is drained on every call.
            do
            {
                lPoint = new ExpItem.PstatPoint(aRunState);
                if (ExpItem.RunPstatDataValid && lPoint.PointsAvialable > 0)
                {
                    DataPoint dp = lPoint.PstatPointToDataPoint(aPoint);
                    aSaveList.Add(dp);
                }
            } while (lPoint.PointsAvialable > 0);
            // If the run is not finished, the value returned from the base RunSave is kept.
            if (ExpItem.RunPstatFinished)
                eRetVal = eGoto.NextStep;

            // Increment the Runpoint number
            runPointNo += aSaveList.Count;
            return eRetVal;
        }
    } // End of class ExpPstatOC_DVM 
}
