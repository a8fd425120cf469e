/*
 * Defines one constant-power load step in an experiment sequence. It holds the step's settings,
 * copies them, writes them to and reads them from a config section, and builds a one-line
 * description. RunStart then sets the current range, converts the duration to milliseconds,
 * applies the power setpoint and starts the DAQ and termination helpers. RunSave then filters
 * incoming points until the duration or a termination condition ends the step. The durationMS
 * field carries the duration from RunStart to RunSave, so RunStart must run first.
 */
using System;
using System.Collections.Generic;
using JalteMex;
using JalteMex.Param;
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;

namespace FuelCell5.ViewModels
{
	public partial class ExpLoadCP_DVM : ExpItem
	{
        #region Properties

        /// <summary>
        /// The CommunityToolkit source generator turns each of these fields into a property with
        /// change notification (pol becomes Pol), and the code below assigns those generated
        /// properties.
        /// </summary>
        [ObservableProperty]
		ParamF pol;
		[ObservableProperty]
		ParamC polType;

        [ObservableProperty]
        ParamC rangeI;

        [ObservableProperty]
        ParamF duration;
        [ObservableProperty]
		ParamC durationType;

        [ObservableProperty]
        DAQHelper daq;
        [ObservableProperty]
		TermHelper term;
        [ObservableProperty]
		ParamC bandwidth;

        [ObservableProperty]
        bool showBandwidth;
        [ObservableProperty]
        bool showIRange;

        /// <summary>
        /// The step length in milliseconds. RunStart sets it and RunSave compares elapsed point
        /// time against it.
        /// </summary>
        long durationMS;

		#endregion

        /// <summary>
        /// Builds a step with default settings: 0 W absolute power, 60 seconds, no change of
        /// current range and low bandwidth.
        /// </summary>
        public ExpLoadCP_DVM() : base("Constant P")
		{
			ExpType = eExpType.ConstP;
            Term = new TermHelper('E');
            Daq = new DAQHelper('E');

            ShowBandwidth = false;
            ShowIRange = true;

            Pol = new ParamF(0, "Pol",
				"Watt", "Applied Power (Watt)", "Power to be applied", InstrInfo.GetInstance.LoadRatePNeg);
			PolType = new ParamC(eCurrentOrPowerPolType.Abs, "Pol type",
				"", "", "",
				new string[]
				{
					"Absolute",
					"vs. Previous",
				},
				new Enum[]
				{
					eCurrentOrPowerPolType.Abs,
					eCurrentOrPowerPolType.Prev,
				});
			Duration = new ParamF(60, "Duration",
				"Duration", "Duration", "Total time for this experiment",
				0.001, ">=", 1e6, "<=");
			DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type",
				"", "", "",
				new string[]
				{
					"Seconds",
					"Minutes",
					"Hours",
				},
				new Enum[]
				{
					eDurationUnits.Seconds,
					eDurationUnits.Minutes,
					eDurationUnits.Hours,
				});

            RangeI = new ParamC(eRangeI.NoChange, "Current Range",
                "Range", "I Range", "Select the current range for this experiment",
                IIO.LoadRateIComboText(), IIO.LoadRateIComboEnum());
            Bandwidth = new ParamC(ePstatBandwidth.Low, "Bandwidth",
                "", "", "",
                new string[]
                {
                    "High",
                    "Low",
                },
                new Enum[]
                {
                    ePstatBandwidth.High,
                    ePstatBandwidth.Low,
                });

        }
        /// <summary>
        /// Copy constructor: each helper and parameter is rebuilt from prev through its own copy
        /// constructor, so this step gets its own instances rather than references to prev's.
        /// </summary>
        public ExpLoadCP_DVM(ExpLoadCP_DVM prev) : base(prev)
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

        #region Extra Validation

        /// <summary>
        /// The result comes from the DAQ helper's validation alone, and the argument is not
        /// consulted.
        /// </summary>
        public override bool ExtraValidation(object? o = null)
        {
            bool ret = true;

            ret &= Daq.ExtraValidation();

            return ret;
        }

        #endregion


        #region Config File

        /// <summary>
        /// Keys come from each parameter's NameSave. The value already held is passed into Read
        /// alongside the section and key. Enum-backed parameters are cast to their enum type so the
        /// matching typed overloads are used.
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

        /// <summary>
        /// Mirrors LoadFromConfig with the same keys and casts, so values written here read back
        /// into the same parameters.
        /// </summary>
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

        #endregion


        #region Description

        public override string GetDescription => $"{base.GetDescription}; {Pol.NameShort} {Pol.Text} {PolType.Text}; {Duration.Text} {DurationType.Text}; {Daq.GetDescription()}; {RangeI.NameShort}: {RangeI.Text}; {Term.GetDescription()}; {DataFileH.GetDescription()}";

        #endregion

        #region Durations

        /// <summary>
        /// A positive estimate from the base class takes precedence. Otherwise the duration is cast
        /// to int before scaling, so 1.5 minutes gives (int)1.5 * 60 = 60 seconds.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
		{
			long ret = base.DurationEstimateS(aPrevE, expFRA);
			if (ret > 0)
				return ret;
			switch ((eDurationUnits)DurationType.Value)
			{
				case eDurationUnits.Seconds: ret = (int)Duration.Value; break;
				case eDurationUnits.Minutes: ret = (int)Duration.Value * 60; break;
				case eDurationUnits.Hours: ret = (int)Duration.Value * 3600; break;
			}
			return ret;
		}

		#endregion

		public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList) 
		{
			eGoto ret = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);

			// Turns on the potentiostat and power supply through base helpers before any range or
			// load setting is sent.
			RunPstatOn(aStatus, aRunState, false);
			RunPSOn(aStatus, aRunState, false);

            // A selection of BackGround takes the run state's background range. Any selection
            // whose integer value is -2 or higher is then applied directly and overrides that
            // assignment. Lower values leave the previous range in place.
            if ((eRangeI)RangeI.Value == eRangeI.BackGround)
                aRunState.RangeI = aRunState.RangeIBackground;
            if ((int)(eRangeI)RangeI.Value >= -2)
                aRunState.RangeI = (eRangeI)RangeI.Value;
            // The same range value is passed for all three range arguments.
            aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

            switch ((eDurationUnits)DurationType.Value)
			{
				// Converts with fractions kept: 2 minutes gives 2 * 60 * 1000 = 120000 ms.
				case eDurationUnits.Seconds: durationMS = (long)(Duration.Value * 1000.0); break;
				case eDurationUnits.Minutes: durationMS = (long)(Duration.Value * 60.0 * 1000.0); break;
				case eDurationUnits.Hours: durationMS = (long)(Duration.Value * 60.0 * 60.0 * 1000.0); break;
			}

			// With "vs. Previous", the setting is an offset: 5 W after a step that left P at 20 W
			// gives 25 W. Because the result is stored back into aRunState.P, the next relative
			// step builds on it.
			double pol = Pol.Value;
			switch ((eCurrentOrPowerPolType)PolType.Value)
			{
				case eCurrentOrPowerPolType.Abs: break;
				case eCurrentOrPowerPolType.Prev: pol += aRunState.P; break;
			}
			aRunState.P = pol;
			aRunState.ControlMode = E_ControlMode.Power;
			aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.P);

            // The helpers start from runStartMS only after base.RunStart has run, so they share
            // this step's start time.
            Daq.RunInit(runStartMS, aRunState);
            Term.RunTermInit(runStartMS);
            Term.RunDeltaTempInit();

            return ret;
		}

		/// <summary>
		/// Walks the buffered points in order and adds to aSaveList those picked by the DAQ, the
		/// end of the duration or a termination condition. It stops at the first point that ends
		/// the step.
		/// </summary>
		public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList) 
		{
			eGoto ret = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

            // A temperature-change hit on aPoint is set before the loop, so the first buffered
            // point is saved and ends the step.
            bool termCheck = Term.RunDeltaTempTest(aPoint, aRunState);

			for (int i = 0; i < aDataList.Count; i++)
			{
				DataPoint point = aDataList[i];

                if (Term.RunTermTest(point))
                    termCheck = true;

                bool save = false;

				if (Daq.RunSave(point))
					save = true;

				// The 10 ms allowance ends the step slightly early: with durationMS of 60000, a
				// point 59991 ms after start gives 60001 and moves to the next step.
				if (((point.TimeMS - runStartMS) + 10) >= durationMS)
				{
					ret = eGoto.NextStep;
					save = true;
				}
                // Checked after the duration test, so a termination's goto target overrides
                // NextStep when both occur on the same point.
                if (termCheck)
                {
                    ret = (eGoto)Term.GotoCB.Value;
                    save = true;
                }
                if (save)
                    aSaveList.Add(point);


                // We are saving, must be last point
                if (ret != eGoto.Continue)
					aDataList.Clear();
			}
			// Adds the whole count of aSaveList, including any entries already placed there by the
			// base call.
			runPointNo += aSaveList.Count;
			return ret;
		}
	}
}
