/*
 * Runs one experiment step that drives a constant current for a set time. The constructors build
 * the editable parameters, and the copy constructor duplicates them. LoadFromConfig and
 * SaveToConfig persist them under one config section. RunStart switches the outputs, picks the
 * current range, sets the applied current in the shared AcquireRunState and works out loopMS.
 * RunSave then filters each batch of incoming points and decides when to leave the step. RunSave
 * depends on loopMS and runStartMS, so RunStart must run first for the step.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.ViewModels
{
    public partial class ExpPSCC_DVM : ExpItem
    {
        //////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////
        //  Configurable params (saved to config file, shows on CloneWindow to edit)

        [ObservableProperty]
        private ParamF pol;

        /// <summary>
        /// Chooses whether Pol is used as the applied current as it stands, or added to the current
        /// already held in the run state (see RunStart).
        /// </summary>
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

        [ObservableProperty]
        private bool showBandwidth;

        /// <summary>
        /// Both visibility flags are set to false in each constructor, so a copied step does not
        /// carry them over from its source.
        /// </summary>
        [ObservableProperty] private bool showIRange;


        //////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////
        //  Direct member variables (not saved to config file)

        private long loopMS = 0;

        //////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////
        //  Constructor

        public ExpPSCC_DVM() : base("PS Constant C")
        {
            ExpType = eExpType.PsConstC;
            Term = new TermHelper('E');
            Daq = new DAQHelper('E');
            ShowBandwidth = false;
            ShowIRange = false;
            Pol = new ParamF(0, "Pol", "Amps", "Applied Current (Amps)",
                "Current to be applied", InstrInfo.GetInstance.PSRateI);
            PolType = new ParamC(eCurrentOrPowerPolType.Abs, "Pol type", "", "",
                "Selects how the applied current is calculated", ["Absolute", "vs. Previous"],
                [eCurrentOrPowerPolType.Abs, eCurrentOrPowerPolType.Prev]);
            // The default is 60 in the unit picked by DurationType; .001 and 1000000 are given
            // with ">=" and "<=" as its limits.
            Duration = new ParamF(60, "Duration", "Duration", "Duration", "Total time for this experiment", .001, ">=", 1000000, "<=");
            DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "",
                ["Seconds", "Minutes", "Hours"],
                [eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours]);
            // The combo entries come from IIO, so the eRangeI values offered are whatever that
            // list supplies, and NoChange is the default.
            RangeI = new ParamC(eRangeI.NoChange, "Current Range", "Range",
                "I Range", "Select the current range for this experiment", IIO.LoadRateIAutoComboText(), IIO.LoadRateIAutoComboEnum());
            Bandwidth = new ParamC(ePstatBandwidth.Low, "Bandwidth", "", "", "",
                ["High", "Low"],
                [ePstatBandwidth.High, ePstatBandwidth.Low]);
        }

        //////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////
        //  Copy constructor

        public ExpPSCC_DVM(ExpPSCC_DVM prev) : base(prev) // Copy constructor
        {
            Daq = new DAQHelper(prev.Daq);
            Term = new TermHelper(prev.Term);
            // These flags are reset to false rather than copied from prev, matching the main
            // constructor.
            ShowBandwidth = false;
            ShowIRange = false;
            Pol = new(prev.Pol);
            PolType = new ParamC(prev.PolType);
            Duration = new(prev.Duration);
            DurationType = new ParamC(prev.DurationType);
            RangeI = new ParamC(prev.RangeI);
            Bandwidth = new ParamC(prev.Bandwidth);
        }


        /// <summary>
        /// The result is just the DAQ helper's validation; this step adds no checks of its own.
        /// </summary>
        public override bool ExtraValidation(object? o = null)
        {
            bool okay = true;
            okay &= Daq.ExtraValidation();
            return okay;
        }


        //////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////
        //  Persistence

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            // The base class is loaded first, then the helpers, then this step's own values. Each
            // key is the parameter's NameSave, and the order matches SaveToConfig. The current
            // value is passed to Read along with the key, and enum parameters are cast so they are
            // read in their enum form.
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

        /// <summary>
        /// Builds a single semicolon-separated summary from the base description, the applied
        /// current, the duration, the DAQ, the range, the termination and the data file.
        /// </summary>
        public override string GetDescription => $"{base.GetDescription}; {Pol.NameShort} {Pol.Text} {PolType.Text}; {Duration.Text} {DurationType.Text}; {Daq.GetDescription()}; {RangeI.NameShort}: {RangeI.Text}; {Term.GetDescription()}; {DataFileH.GetDescription()}";

        /// <summary>
        /// A positive estimate from the base class wins. Otherwise the duration is truncated to a
        /// whole number before it is scaled, so 2.5 minutes gives (int)2.5 * 60 = 120 s, not 150.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long est = base.DurationEstimateS(aPrevE, expFRA);
            if (est > 0)
                return est;

            // For any unit not listed here, est keeps the base value, which is not positive.
            switch ((eDurationUnits)DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    est = (int)Duration.Value;
                    break;

                case eDurationUnits.Minutes:
                    est = (int)Duration.Value * 60;
                    break;

                case eDurationUnits.Hours:
                    est = (int)Duration.Value * 60 * 60;
                    break;
            }
            return est;
        }



        //////////////////////////////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////////////////////////////
        //  RunX

        /// <summary>
        /// Initialize before a particular widget is run.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto gotoValue = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);

            // The potentiostat is switched off before the PS output is switched on.
            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, true);

            // Background restores the range saved in the run state. Ranges from AutoLow upward are
            // set explicitly, and any other choice keeps the range already in the run state.
            if ((eRangeI)RangeI.Value == eRangeI.BackGround) aRunState.RangeI = aRunState.RangeIBackground;
            if ((int)(eRangeI)RangeI.Value >= (int)eRangeI.AutoLow) aRunState.RangeI = (eRangeI)RangeI.Value;
            // The chosen range is applied to all three range arguments at once.
            aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

            // Unlike DurationEstimateS, this keeps the fraction: 2.5 minutes gives 150000 ms. For
            // an unlisted unit, loopMS keeps its previous value.
            switch ((eDurationUnits)DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    loopMS = (long)(Duration.Value * 1000);
                    break;
                case eDurationUnits.Minutes:
                    loopMS = (long)(Duration.Value * 60 * 1000);
                    break;
                case eDurationUnits.Hours:
                    loopMS = (long)(Duration.Value * 60 * 60 * 1000);
                    break;
            }

            var polVal = Pol.Value;
            switch ((eCurrentOrPowerPolType)PolType.Value)
            {
                case eCurrentOrPowerPolType.Prev:
                    polVal += aRunState.I;
                    break;
            }
            aRunState.I = polVal;
            // The control mode is set to Current before SetLoadControl, because that call takes
            // the mode and the current from the run state.
            aRunState.ControlMode = E_ControlMode.Current;
            aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I);
            // The DAQ and termination helpers start timing from runStartMS, the same base that
            // RunSave measures elapsed time against.
            Daq.RunInit(runStartMS, aRunState);
            Term.RunTermInit(runStartMS);
            Term.RunDeltaTempInit();

            return gotoValue;
        }


        /// <summary>
        /// Save and send data while a widget is running
        /// </summary>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto gotoValue = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

            bool end = false;
            // The temperature-change test runs once per batch, on aPoint. When it fires, every
            // point in the batch is saved and takes the termination's goto.
            bool deltaTemp = Term.RunDeltaTempTest(aPoint, aRunState);
            for (int i = 0; i < aDataList.Count; i++)
            {
                DataPoint dp = aDataList[i];
                // end latches: once one point meets the termination test, it stays true for the
                // rest of the batch.
                if (Term.RunTermTest(dp))
                    end = true;

                bool save = false;

                if (Daq.RunSave(dp))
                    save = true;

                // A 10 ms tolerance (1000 / 100 in integer maths) applies. With loopMS = 60000, a
                // point 59990 ms after the start already ends the step.
                if ((dp.TimeMS - runStartMS + (1000 / 100)) >= loopMS)
                {
                    gotoValue = eGoto.NextStep;
                    save = true;
                }

                // The termination checks run after the time check, so their goto replaces NextStep
                // when both apply to the same point.
                if (end)
                {
                    gotoValue = (eGoto)Term.GotoCB.Value;
                    save = true;
                }

                if (deltaTemp)
                {
                    gotoValue = (eGoto)Term.GotoCB.Value;
                    save = true;
                }

                if (save)
                    aSaveList.Add(dp);

                // Clearing the list makes Count zero, which ends the loop. Points after the one
                // that ended the step are neither saved nor examined.
                if (gotoValue != eGoto.Continue)
                    aDataList.Clear();
            }

            // This adds the whole save list to the count, including any entries the base class
            // added before this loop.
            runPointNo += aSaveList.Count;
            return gotoValue;
        }

    }
}
