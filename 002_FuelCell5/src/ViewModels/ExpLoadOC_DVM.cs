using JalteMex.Param;
using System;
using System.Collections.Generic;
using System.Reflection.PortableExecutable;
using FuelCell5.Models;
using System.Security.Cryptography;
using System.Runtime.InteropServices.JavaScript;
using System.Data.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;

namespace FuelCell5.ViewModels
{
    public partial class ExpLoadOC_DVM : ExpItem
    {
        [ObservableProperty]
        ParamF duration;

        [ObservableProperty]
        ParamC durationType;

        [ObservableProperty()]
        protected DAQHelper daq;

        [ObservableProperty()]
        protected TermHelper term;

        private long runEndMS;

        public ExpLoadOC_DVM() : base("Open Circuit")
        {
            this.ExpType = eExpType.OCP;
            Daq = new DAQHelper('E');
            Term = new TermHelper('E');
            // Duration must be between 0.001 and 1000000 in the units chosen by DurationType. The
            // default is 60.
            Duration = new ParamF(60, "Duration", "Duration", "Duration", "Total time for this experiment", 0.001, ">=", 1000000.0, "<=");
            DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "",
                new string[] { "Seconds", "Minutes", "Hours" },
                new Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });
        }

        /// <summary>
        /// Create a new DurationVM based on the parameters of another instance. Used for cloning and in the factory design.
        /// </summary>
        /// <param name="prev">DurationVM instance that is being cloned</param>
        public ExpLoadOC_DVM(ExpLoadOC_DVM prev) : base(prev)
        {
            // New helper and parameter objects are created from prev's, so the clone does not
            // share these objects with the original.
            Daq = new DAQHelper(prev.Daq);
            Term = new TermHelper(prev.Term);
            Duration = new ParamF(prev.Duration);
            DurationType = new ParamC(prev.DurationType);
        }

        #region Overridden Methods
        public override bool ExtraValidation(object? o = null)
        {
            bool b = true;
            // Only the Daq settings add checks beyond the base validation.
            b &= Daq.ExtraValidation();
            return b;
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            Daq.LoadFromConfig(aCfg, aSection);
            Term.LoadFromConfig(aCfg, aSection);
            Duration.Value = aCfg.Read(Duration.Value, aSection, Duration.NameSave);
            // The stored value is read back as an eDurationUnits, with the current value as the
            // default.
            DurationType.Value = aCfg.Read((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            Daq.SaveToConfig(aCfg, aSection);
            Term.SaveToConfig(aCfg, aSection);
            aCfg.Write(Duration.Value, aSection, Duration.NameSave);
            aCfg.Write((eDurationUnits)(object)DurationType.Value, aSection, DurationType.NameSave);
        }

        public override string GetDescription
        {
            get
            {
                string lStr = $"{base.GetDescription}; {Duration.Text} {DurationType.Text}; " +
                    $"{Daq.GetDescription()}; {Term.GetDescription()}; {DataFileH.GetDescription()}";
                return lStr;
            }
        }

        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            // A positive estimate from the base class takes priority over the duration setting.
            long lll = base.DurationEstimateS(aPrevE, expFRA);
            if(lll > 0) return lll;
            // For any other unit the base result, zero or less, is returned unchanged.
            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    // The int cast drops the fraction, so 1.5 seconds is estimated as 1. Minutes
                    // and hours truncate only after scaling.
                    lll = (int) Duration.Value;
                    break;
                case eDurationUnits.Minutes:
                    lll = (long)(Duration.Value * 60);
                    break;
                case eDurationUnits.Hours:
                    lll = (long)(Duration.Value * 60 * 60);
                    break;
            }
            return lll;
        }

        /// <summary>
        /// Sets up the valid range for the load for this test, and also sets its initial value
        /// so that the needed Daq tests will pass
        /// </summary>
        /// <param name="aStatus">DataStatus for FC5 instrument status</param>
        /// <param name="aPoint">DataPoint, which needs to hold the basic data points</param>
        /// <param name="aRunState">is any additional information that needs to be passed around</param>
        /// <returns>Goto code for the tester to decide what step to do next</returns>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto cGo = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
            // Turn off pstat in case it is on
            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, false);
            // If no case matches, runEndMS keeps the value from the previous run.
            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    // The end time is measured in milliseconds from runStartMS, and any fraction
                    // below 1 ms is truncated.
                    runEndMS = (long) (Duration.Value * 1000);
                    break;
                case eDurationUnits.Minutes:
                    runEndMS = (long)(Duration.Value * 60 * 1000);
                    break;
                case eDurationUnits.Hours:
                    runEndMS = (long)(Duration.Value * 60 * 60 * 1000);
                    break;
            }
            // A zero-current setpoint in current control keeps the load from drawing current while
            // it is connected.
            aRunState.I = 0;
            aRunState.ControlMode = E_ControlMode.Current;
            aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I);
            // The helpers are initialised after the load state is set, so their first checks see
            // the open-circuit setup.
            Daq.RunInit(runStartMS, aRunState);
            Term.RunTermInit(runStartMS);
            Term.RunDeltaTempInit();
            return cGo;
        }

        /// <summary>
        /// This is where a single datapoint is sent to this class for action, The raw data is added to the aSaveList
        /// if this is a datapoint that needs to be saved to the database
        /// </summary>
        /// <param name="aStatus">DataStatus for FC5 instrument status</param>
        /// <param name="aPoint">DataPoint, which needs to hold the basic data points</param>
        /// <param name="aRunState">is any additional information that needs to be passed around</param>
        /// <param name="aSaveList">The list that holds all the datapoints to be sent to the database</param>
        /// <returns>end of this test or message to tells the teste what to do next</returns>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto cGo = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            // The delta-temperature test runs once per batch. If it fires, the first point of the
            // batch already ends the step.
            bool cDS = Term.RunDeltaTempTest(aPoint, aRunState);
            for (int i = 0; i < aDataList.Count; i++)
            {
                DataPoint pp = aDataList[i];
                // A limit hit on any point stays set for the rest of the batch through cDS.
                if (Term.RunTermTest(pp)) cDS = true;
                bool bSave = Daq.RunSave(pp);
                // The 10 ms margin lets a point that arrives just short of the end finish the
                // step. For example, 2 minutes gives runEndMS = 120000, so a point 119990 ms after
                // start already ends it. The final point is always saved.
                if ((pp.TimeMS - runStartMS + 10) >= runEndMS)
                {
                    cGo = eGoto.NextStep;
                    bSave = true;
                }
                // This is checked after the time limit, so a termination condition overrides
                // NextStep with the configured goto. It also forces the triggering point to be
                // saved.
                if (cDS)
                {
                    cGo = (eGoto)Term.GotoCB.Value;
                    bSave = true;
                }
                if (bSave) aSaveList.Add(pp);
                // Clearing the list makes Count zero, so the loop stops after this point and the
                // rest of the batch is dropped once the step is to end.
                if (cGo != eGoto.Continue) aDataList.Clear();
            }
            // This counts everything in aSaveList, including any points the base call added.
            runPointNo += aSaveList.Count;
            return cGo;
        }
        #endregion
    }

}
