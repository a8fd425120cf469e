/*
 * Runs a stepped current scan on a load. The current moves from a start value through up to two
 * optional vertex currents to a final current, with linear or logarithmic spacing. The
 * constructors and the config load/save methods fill a set of Param objects that the UI binds to.
 * RunStart converts those settings into an ordered list of scan segments in vec, puts the hardware
 * under current control and sets its sampling rate. RunSave is then called with each batch of new
 * data points. It decides when to log a point and step the current, using either a
 * voltage-settling test or a time limit. RunSave reads the segment list and slope state that
 * RunStart builds and resets, so RunStart must run first for each run.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;

using JalteMex;
using Param = JalteMex.Param;
using FuelCell5.Models;


namespace FuelCell5.ViewModels
{
    public partial class ExpPSScanC_DVM : ExpItem
    {
        //constructor
        public ExpPSScanC_DVM() : base("PS Scan C")
        {
            // IsScanC and ExpType mark this item as the current-scan variant. ShowIRange false
            // keeps the range selector out of the UI even though RangeI is still created below and
            // used in RunStart.
            IsScanC = true;
            ShowIRange = false; // hide the range selection
            ExpType = eExpType.PsScanC;

            // Current setpoints are limited by the instrument's PSRateI limits. The termination
            // potential uses the PSRateE limits instead, because it is compared against measured
            // voltage rather than applied as a current.
            Param.ParamLimits<double> lim = InstrInfo.GetInstance.PSRateI;
            Param.ParamLimits<double> limE = InstrInfo.GetInstance.PSRateE;

            // The two arrays are parallel: the display text at each index maps to the enum value
            // at the same index.
            string[] eTypeStrs = ["Absolute", "vs. Previous", "vs. Initial"];
            Enum[] eTypeMeas = [eCurrentOrPowerPolType.Abs, eCurrentOrPowerPolType.Prev, eCurrentOrPowerPolType.Initial];

            Pol1 = new Param.ParamF(0, "Pol1", "Amps", "Initial Current (Amps)", "Current to be applied",lim);
            // The range 0..2 excludes index 2, so the initial current offers only Absolute and vs.
            // Previous. There is no earlier setpoint in this scan for vs. Initial to refer to.
            Pol1Type = new Param.ParamC(eCurrentOrPowerPolType.Abs, "Pol1 type", "", "", "Selects how the applied current is calculated",
                eTypeStrs[0..2], eTypeMeas[0..2]);

            Pol2 = new Param.ParamF(0.5, "Pol2", "Amps", "Vertex Current #1 (Amps)", "Current to be applied", lim);
            Pol2Type = new Param.ParamC(eCurrentOrPowerPolType.Abs,"Pol2 type", "", "","Selects how the applied current is calculated", eTypeStrs, eTypeMeas);
            Pol2Use = new Param.ParamB(false, "Pol2 Use", "", "Use", "Include this vertex in the scan waveform");

            Pol3 = new Param.ParamF(0, "Pol3", "Amps", "Vertex Current #2 (Amps)", "Current to be applied", lim);
            // Vertex #2 and the final current default to vs. Initial. With an offset of 0, the
            // final current therefore returns to wherever the scan started.
            Pol3Type = new Param.ParamC(eCurrentOrPowerPolType.Initial, "Pol3 type", "", "", "Selects how the applied current is calculated", eTypeStrs, eTypeMeas);
            Pol3Use = new Param.ParamB(false, "Pol3 Use", "", "Use", "Include this vertex in the scan waveform");

            Pol4 = new Param.ParamF(0, "Pol4", "Amps", "Final Current (Amps)", "Current to be applied", lim);
            Pol4Type = new Param.ParamC(eCurrentOrPowerPolType.Initial, "Pol4 type", "", "", "Selects how the applied current is calculated", eTypeStrs, eTypeMeas);

            // The step hold time is limited to 0.001 through 1,000,000 in whatever units
            // DurationType selects.
            Duration = new Param.ParamF(60, "Duration", "Duration", "Duration", "Time per step", 0.001, ">=", 1000000, "<=");
            DurationType = new Param.ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "", 
                ["Seconds", "Minutes", "Hours"],                                                    //string[] - names to show up in combo box
                [eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours]);            //array of values (must be same type as what the default was)

            ScanType = new Param.ParamC(eScanLinLog.Lin, "Scan Type", "", "Scan Type", "Selects linear or logarithmic step spacing",
                ["Linear", "Logarithmic"], [eScanLinLog.Lin, eScanLinLog.Log]);
            PolDeltaLinear = new Param.ParamF(0.1, "Pol Delta Linear", "", "Amps/Point", "Current step size", 0.001, ">=", 100, "<=");
            // Points per decade is an integer from 1 to 100. RunSave uses it as the log step
            // 1/PolDeltaLog decades, so 5 gives a factor of 10^0.2, about 1.585, between
            // setpoints.
            PolDeltaLog = new Param.ParamI( 5, "Pol Delta Log", "", "Points/Decade", "Selects number of steps per decade of current", 1, ">=", 100, "<=");
            SlopeDeltaPol = new Param.ParamF(0.005, "Slope Delta Pol", "", "dV (Volts)", "Record point if change is less than dV over a period of dt", 0.001, ">=", 100, "<=");
            // dt has a minimum of 10 seconds. RunStart also uses this value as the averaging
            // window when dV/dt is enabled.
            SlopeDeltaTime = new Param.ParamF(10, "Slope Delta Time", "", "dt (Sec)", "Record point if change is less than dV over a period of dt", 10, ">=", 1000000, "<=");
            SlopeDeltaUse = new Param.ParamB(false, "Slope Delta Use", "", "Use dV/dt", "Take point if voltage change is slower than specified rate");

            EType = new Param.ParamC(eVoltageEType.Ref, "E type", "", "", "", ["E", "E Comp."], [eVoltageEType.Ref, eVoltageEType.Comp]);
            TermType = new Param.ParamC(eScanTerm.None, "Terminate Type", "", "Termination Type", "", ["None", "Reverse Scan", "Terminate Scan"], [eScanTerm.None, eScanTerm.Reverse, eScanTerm.Terminate]);
            // TermPol is a potential, compared in RunSave with the measured potential.
            TermPol = new Param.ParamF(0.3, "Terminate Pol", "", "when Potential < (Volts)", "", limE);
            //ranges must be auto
            RangeI = new Param.ParamC(eRangeI.NoChange, "Current Range", "Range", "I Range", "Select the current range for this experiment",
                IIO.LoadRateIAutoComboText(), IIO.LoadRateIAutoComboEnum());
        }

        //copy constructor
        public ExpPSScanC_DVM(ExpPSScanC_DVM prev) : base(prev)
        {
            // Every Param below is rebuilt through its copy constructor, so the copy holds new
            // Param objects rather than sharing references with prev. ShowIRange is forced false
            // instead of being copied.
            IsScanC = prev.IsScanC;
            ShowIRange = false; // hide the range selection
            Pol1 = new Param.ParamF(prev.Pol1);
            Pol1Type = new Param.ParamC(prev.Pol1Type);
            Pol2 = new Param.ParamF(prev.Pol2);
            Pol2Type = new Param.ParamC(prev.Pol2Type);
            Pol2Use = new Param.ParamB(prev.Pol2Use);
            Pol3 = new Param.ParamF(prev.Pol3);
            Pol3Type = new Param.ParamC(prev.Pol3Type);
            Pol3Use = new Param.ParamB(prev.Pol3Use);
            Pol4 = new Param.ParamF(prev.Pol4);
            Pol4Type = new Param.ParamC(prev.Pol4Type);
            Duration = new Param.ParamF(prev.Duration);
            DurationType = new Param.ParamC(prev.DurationType);
            ScanType = new Param.ParamC(prev.ScanType);
            PolDeltaLinear = new Param.ParamF(prev.PolDeltaLinear);
            PolDeltaLog = new Param.ParamI(prev.PolDeltaLog);
            SlopeDeltaPol = new Param.ParamF(prev.SlopeDeltaPol);
            SlopeDeltaTime = new Param.ParamF(prev.SlopeDeltaTime);
            SlopeDeltaUse = new Param.ParamB(prev.SlopeDeltaUse);
            EType = new Param.ParamC(prev.EType);
            TermType = new Param.ParamC(prev.TermType);
            TermPol = new Param.ParamF(prev.TermPol);
            RangeI = new Param.ParamC(prev.RangeI);
        }

        /// <summary>
        /// ObservableProperty makes the toolkit generate public properties (Pol1, Pol1Type and so
        /// on) with change notification. The constructors assign those properties, while the
        /// remaining methods read and write the backing fields directly.
        /// </summary>
        [ObservableProperty]
        private Param.ParamF? pol1;
        [ObservableProperty]
        private Param.ParamC? pol1Type;
        [ObservableProperty]
        private Param.ParamF? pol2;
        [ObservableProperty]
        private Param.ParamC? pol2Type;
        [ObservableProperty]
        private Param.ParamB? pol2Use;
        [ObservableProperty]
        private Param.ParamF? pol3;
        [ObservableProperty]
        private Param.ParamC? pol3Type;
        [ObservableProperty]
        private Param.ParamB? pol3Use;
        [ObservableProperty]
        private Param.ParamF? pol4;
        [ObservableProperty]
        private Param.ParamC? pol4Type;
        [ObservableProperty]
        private Param.ParamC? rangeI;
        [ObservableProperty]
        private Param.ParamF? duration;
        [ObservableProperty]
        private Param.ParamC? durationType;
        [ObservableProperty]
        private Param.ParamC? scanType;
        [ObservableProperty]
        private Param.ParamF? polDeltaLinear;
        [ObservableProperty]
        private Param.ParamI? polDeltaLog;
        [ObservableProperty]
        private Param.ParamF? slopeDeltaPol;
        [ObservableProperty]
        private Param.ParamF? slopeDeltaTime;
        [ObservableProperty]
        private Param.ParamB? slopeDeltaUse;                                                                  //use slopeDelta to pick when to step
        [ObservableProperty]
        private Param.ParamC? termType;
        [ObservableProperty]
        private Param.ParamF? termPol;
        [ObservableProperty]
        private Param.ParamC? eType;
        /// <summary>
        /// Plain flag, not a Param; it is set in the constructors and is not part of the config
        /// load or save.
        /// </summary>
        [ObservableProperty]
        private bool isScanC;
        [ObservableProperty]
        private bool showIRange;

        //implement any new Param class names to get the auto validation to scan the controls for red colors
        public override bool ExtraValidation(object? o = null)
        {
            // Returns true unless the one cross-field rule below fails. A Reverse termination
            // needs a vertex to reverse from, so with both vertices unused the entry is rejected
            // and the user is warned.
            bool rv = true;
            if ((eScanTerm)termType!.Value == eScanTerm.Reverse && !pol2Use!.Value && !pol3Use!.Value)
            {
                rv = false;
                JalteMex.Utils.MsgUtils.WarnBox("Reverse Scan requires a Vertex to be used.", "User Entry Validation");
            }
            return rv;
        }


        //assume none of items can be null as constructors should have made them with default values - load config values if present
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            // Base settings load first. Each parameter is then read by its NameSave key, passing
            // its current value. Enum-valued choices are cast to their concrete enum type on the
            // way in and back when assigned.
            base.LoadFromConfig(aCfg, aSection);
            pol1!.Value = aCfg.Read(pol1.Value, aSection, pol1.NameSave);
            pol1Type!.Value = (eCurrentOrPowerPolType)aCfg.Read((eCurrentOrPowerPolType)pol1Type.Value, aSection, pol1Type.NameSave);
            pol2!.Value = aCfg.Read(pol2.Value, aSection, pol2.NameSave);
            pol2Type!.Value = (eCurrentOrPowerPolType)aCfg.Read((eCurrentOrPowerPolType)pol2Type.Value, aSection, pol2Type.NameSave);
            pol2Use!.Value = aCfg.Read(pol2Use.Value, aSection, pol2Use.NameSave);
            pol3!.Value = aCfg.Read(pol3.Value, aSection, pol3.NameSave);
            pol3Type!.Value = (eCurrentOrPowerPolType)aCfg.Read((eCurrentOrPowerPolType)pol3Type.Value, aSection, pol3Type.NameSave);
            pol3Use!.Value = aCfg.Read(pol3Use.Value, aSection, pol3Use.NameSave);
            pol4!.Value = aCfg.Read(pol4.Value, aSection, pol4.NameSave);
            pol4Type!.Value = (eCurrentOrPowerPolType)aCfg.Read((eCurrentOrPowerPolType)pol4Type.Value, aSection, pol4Type.NameSave);
            duration!.Value = aCfg.Read(duration.Value, aSection, duration.NameSave);
            durationType!.Value = (eDurationUnits)aCfg.Read((eDurationUnits)durationType.Value, aSection, durationType.NameSave);
            scanType!.Value = (eScanLinLog)aCfg.Read((eScanLinLog)scanType.Value, aSection, scanType.NameSave);
            polDeltaLinear!.Value = aCfg.Read(polDeltaLinear.Value, aSection, polDeltaLinear.NameSave);
            polDeltaLog!.Value = aCfg.Read(polDeltaLog.Value, aSection, polDeltaLog.NameSave);
            slopeDeltaPol!.Value = aCfg.Read(slopeDeltaPol.Value, aSection, slopeDeltaPol.NameSave);
            slopeDeltaTime!.Value = aCfg.Read(slopeDeltaTime.Value, aSection, slopeDeltaTime.NameSave);
            slopeDeltaUse!.Value = aCfg.Read(slopeDeltaUse.Value, aSection, slopeDeltaUse.NameSave);
            termType!.Value = (eScanTerm)aCfg.Read((eScanTerm)termType.Value, aSection, termType.NameSave);
            termPol!.Value = aCfg.Read(termPol.Value, aSection, termPol.NameSave);
            rangeI!.Value = (eRangeI)aCfg.Read((eRangeI)rangeI.Value, aSection, rangeI.NameSave);
        }

        //save after first calling the base save
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            // Writes the same keys in the same order as LoadFromConfig reads them, with enum
            // choices cast to their concrete type, so a save followed by a load round-trips these
            // parameters.
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(pol1!.Value, aSection, pol1.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)pol1Type!.Value, aSection, pol1Type.NameSave);
            aCfg.Write(pol2!.Value, aSection, pol2.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)pol2Type!.Value, aSection, pol2Type.NameSave);
            aCfg.Write(pol2Use!.Value, aSection, pol2Use.NameSave);
            aCfg.Write(pol3!.Value, aSection, pol3.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)pol3Type!.Value, aSection, pol3Type.NameSave);
            aCfg.Write(pol3Use!.Value, aSection, pol3Use.NameSave);
            aCfg.Write(pol4!.Value, aSection, pol4.NameSave);
            aCfg.Write((eCurrentOrPowerPolType)pol4Type!.Value, aSection, pol4Type.NameSave);
            aCfg.Write(duration!.Value, aSection, duration.NameSave);
            aCfg.Write((eDurationUnits)durationType!.Value, aSection, durationType.NameSave);
            aCfg.Write((eScanLinLog)scanType!.Value, aSection, scanType.NameSave);
            aCfg.Write(polDeltaLinear!.Value, aSection, polDeltaLinear.NameSave);
            aCfg.Write(polDeltaLog!.Value, aSection, polDeltaLog.NameSave);
            aCfg.Write(slopeDeltaPol!.Value, aSection, slopeDeltaPol.NameSave);
            aCfg.Write(slopeDeltaTime!.Value, aSection, slopeDeltaTime.NameSave);
            aCfg.Write(slopeDeltaUse!.Value, aSection, slopeDeltaUse.NameSave);
            aCfg.Write((eScanTerm)termType!.Value, aSection, termType.NameSave);
            aCfg.Write(termPol!.Value, aSection, termPol.NameSave);
            aCfg.Write((eRangeI)rangeI!.Value, aSection, rangeI.NameSave);
        }

        //returns the description or short type of information
        public override string GetDescription
        {
            get
            {
                // The step size shown depends on the spacing: Amps/Point for linear, Points/Decade
                // for log.
                string vMeasStr = "";
                if ((eScanLinLog)scanType!.Value == eScanLinLog.Lin) vMeasStr = $"; {polDeltaLinear!.Text} {polDeltaLinear.NameLong}";
                else vMeasStr = $"; {polDeltaLog!.Text} {polDeltaLog.NameLong}";
                string vTermStr = "";
                // Reverse and Terminate produce the same text; termType.Text supplies the
                // distinguishing word. None adds nothing.
                if ((eScanTerm)termType!.Value == eScanTerm.Reverse) vTermStr = $"; {termType.Text} {termPol!.Text} V";
                else if((eScanTerm)termType.Value == eScanTerm.Terminate) vTermStr = $"; {termType.Text} {termPol!.Text} V";
                // Vertices appear in scan order. The initial and final currents are always listed,
                // while each middle vertex is listed only if it is enabled.
                string vVertexStr = $"; {pol1!.NameShort} {pol1.Text} {pol1Type!.Text}";
                if(pol2Use!.Value) vVertexStr += $"; {pol2!.NameShort} {pol2.Text} {pol2Type!.Text}";
                if(pol3Use!.Value) vVertexStr += $"; {pol3!.NameShort} {pol3.Text} {pol3Type!.Text}";
                vVertexStr += $"; {pol4!.NameShort} {pol4.Text} {pol4Type!.Text}";
                return base.GetDescription + vVertexStr + "; " + duration!.Text + " " + durationType!.Text + vMeasStr + vTermStr + "; " + rangeI!.NameShort + ": " + rangeI.Text + "; " + DataFileH.GetDescription();
            }
        }

        //
        // estimated duration of experiment in seconds
        //
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            //superclass method returns -1 if prev is null.  If it returns a valid number, we are done
            long retVal = base.DurationEstimateS(aPrevE, expFRA);
            // Only a positive base result is used as-is; zero or negative falls through to the
            // simple per-point estimate below.
            if (retVal > 0) return retVal;

            // super class failed, calculate the simple way assuming all assumptions are valid (R is not 0, other pecularities)
            switch (durationType!.Value)
            {
                // retVal now holds the hold time per point in seconds, converted from the selected
                // unit.
                case eDurationUnits.Seconds:
                    retVal = (int)duration!.Value;
                    break;
                case eDurationUnits.Minutes:
                    retVal = (int)duration!.Value * 60;
                    break;
                case eDurationUnits.Hours:
                    retVal = (int)duration!.Value * 60 * 60;
                    break;
            }

            //at this point we have the duration per point in seconds.
            double vStartPol = 0, vI = 0, vEndPol = 0, vTotPnts;    //initial, prev, end, total points
            vTotPnts = 0;
            if ((eScanLinLog)scanType!.Value == eScanLinLog.Lin)
            {
                // Start and end both begin at Pol1, so the first term is 0. The walk then adds the
                // absolute current change of each enabled leg, and each leg's end is resolved by
                // its type (Prev from the last end, Initial from Pol1, Absolute from 0).
                vStartPol = vEndPol = pol1!.Value;
                vTotPnts = Math.Abs(vEndPol - vStartPol);
                vI = vEndPol;
                if (pol2Use!.Value)
                {
                    switch (pol2Type!.Value)
                    {
                        case eCurrentOrPowerPolType.Prev:
                            vEndPol = vI;
                            break;
                        case eCurrentOrPowerPolType.Initial:
                            vEndPol = vStartPol;
                            break;
                        default:
                            vEndPol = 0;
                            break;
                    }

                    // Worked example: Pol1 = 0, Pol2 used as Absolute 0.5, Pol3 unused, Pol4 vs.
                    // Initial 0. The legs are 0 to 0.5 and 0.5 back to 0, giving a total span of
                    // 1.0 A.
                    vEndPol += pol2!.Value;
                    vTotPnts += Math.Abs(vEndPol - vI);
                    vI = vEndPol;
                }

                if (pol3Use!.Value)
                {
                    switch (pol3Type!.Value)
                    {
                        case eCurrentOrPowerPolType.Prev:
                            vEndPol = vI;
                            break;
                        case eCurrentOrPowerPolType.Initial:
                            vEndPol = vStartPol;
                            break;
                        default:
                            vEndPol = 0;
                            break;
                    }
                    vEndPol += pol3!.Value;
                    vTotPnts += Math.Abs(vEndPol - vI);
                    vI = vEndPol;
                }

                switch (pol4Type!.Value)                                            //add in pol4
                {
                    case eCurrentOrPowerPolType.Prev:
                        vEndPol = vI;
                        break;
                    case eCurrentOrPowerPolType.Initial:
                        vEndPol = vStartPol;
                        break;
                    default:
                        vEndPol = 0;
                        break;
                }
                vEndPol += pol4!.Value;
                vTotPnts += Math.Abs(vEndPol - vI);
                // Total span divided by the step size gives the point count, times seconds per
                // point. Continuing the example with 60 s per point and 0.1 A steps gives 60 * 1.0
                // / 0.1 = 600 s.
                return (long)(retVal * vTotPnts / polDeltaLinear!.Value);
            }
            else //log scan
            {
                // The log estimate ignores the actual current values. It counts legs (1 plus each
                // enabled vertex) and multiplies by points per decade and a fixed factor of 3. For
                // example, 60 s, one vertex and 5 points/decade give 60 * 2 * 5 * 3 = 1800 s.
                double vDiv = 1.0;                              //number of log transitions
                if (pol2Use!.Value) vDiv += 1.0;
                if (pol3Use!.Value) vDiv += 1.0;
                return (long)(retVal * vDiv * polDeltaLog!.Value * 3);
            }
        }

        //return optional goto if this exp needs to change next step based on readings.
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            // Base setup runs first, then the internal potentiostat is switched off and the
            // external load path on, before any range or current is programmed.
            var vRetval = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);

            //turn local Pstat off and ext control on if possible
            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, true);

            //set the current range...
            if ((eRangeI)rangeI!.Value == eRangeI.BackGround) aRunState.RangeI = aRunState.RangeIBackground; //important to set here as used later in routine
            // For BackGround, the line above first copies the stored background range. This line
            // then replaces RangeI with the selected value whenever its integer is -2 or more, so
            // the background copy survives only when BackGround falls below that threshold. The
            // resolved range is sent to all three range arguments.
            if ((int)(eRangeI)rangeI.Value >= -2) aRunState.RangeI = (eRangeI)rangeI.Value;

            aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

            // vec holds the segments in scan order. RunSave treats vec[0] as the active segment
            // and removes it when finished, so the list must be rebuilt on every start.
            vec.Clear();                                                        //hold all the scan segments

            switch (durationType!.Value)
            {
                case eDurationUnits.Seconds:
                    // MaxDurationMS is the elapsed time, from run start, at which RunSave forces a
                    // step if no settled-slope point has come first.
                    MaxDurationMS = (long)(duration!.Value * 1000); break;
                case eDurationUnits.Minutes:
                    MaxDurationMS = (long)(duration!.Value * 60 * 1000); break;
                case eDurationUnits.Hours:
                    MaxDurationMS = (long)(duration!.Value * 60 * 60 * 1000); break;
            }

            // vPrevPol starts as the run state's present current. For Pol1, Prev and Initial
            // therefore resolve to the same value here.
            double vPrevPol = aRunState.I;
            double vPolV = 0;
            double prevPolV;
            switch (pol1Type!.Value)
            {
                case eCurrentOrPowerPolType.Abs:
                    vPolV = pol1!.Value;
                    break;
                case eCurrentOrPowerPolType.Prev:
                    vPolV = vPrevPol + pol1!.Value;
                    break;
                case eCurrentOrPowerPolType.Initial:
                    vPolV = aRunState.I + pol1!.Value;
                    break;
                default:
                    break;
            }
            // vInitPol keeps the unclamped start value; every later vs. Initial leg offsets from
            // it.
            double vInitPol = vPolV;
            // Log stepping takes Math.Log10 of the current, so a start at or near zero would give
            // an undefined log. Any value below 0.0001 is raised to 0.01; for example, a start of
            // 0 becomes 0.01 A.
            if ((eScanLinLog)scanType!.Value == eScanLinLog.Log && vPolV < 0.0001) vPolV = 0.01;
            double vEndPol = vPolV;
            vPrevPol = vPolV;
            if (pol2Use!.Value)
            {
                // Each leg starts where the previous one ended. For log scans the step holds only
                // its sign (±1), because RunSave computes the size from points per decade.
                prevPolV = vPolV;
                switch (pol2Type!.Value)
                {
                    case eCurrentOrPowerPolType.Abs:
                        vEndPol = pol2!.Value;
                        break;
                    case eCurrentOrPowerPolType.Prev:
                        vEndPol = vPrevPol + pol2!.Value;
                        break;
                    case eCurrentOrPowerPolType.Initial:
                        vEndPol = vInitPol + pol2!.Value;
                        break;
                    default:
                        break;
                }
                if ((eScanLinLog)scanType!.Value == eScanLinLog.Log && vEndPol < 0.0001) vEndPol = 0.01;
                vPrevPol = vEndPol;
                double vDelta = 1;
                if ((eScanLinLog)scanType!.Value == eScanLinLog.Lin) vDelta = polDeltaLinear!.Value;
                // The step sign follows the direction of the leg. With Pol1 = 0, Pol2 Absolute 0.5
                // and 0.1 A steps, this adds segment (0, 0.5, +0.1).
                if (vEndPol < prevPolV) vDelta = -vDelta;
                vec.Add(new RunScanSeg(prevPolV, vEndPol, vDelta));
            }
            if (pol3Use!.Value)
            {
                prevPolV = vEndPol;
                switch (pol3Type!.Value)
                {
                    case eCurrentOrPowerPolType.Abs:
                        vEndPol = pol3!.Value;
                        break;
                    case eCurrentOrPowerPolType.Prev:
                        vEndPol = vPrevPol + pol3!.Value;
                        break;
                    case eCurrentOrPowerPolType.Initial:
                        vEndPol = vInitPol + pol3!.Value;
                        break;
                    default:
                        break;
                }
                if ((eScanLinLog)scanType!.Value == eScanLinLog.Log && vEndPol < 0.0001) vEndPol = 0.01;
                vPrevPol = vEndPol;
                double vDelta = 1;
                if ((eScanLinLog)scanType!.Value == eScanLinLog.Lin) vDelta = polDeltaLinear!.Value;
                if (vEndPol < prevPolV) vDelta = -vDelta;
                vec.Add(new RunScanSeg(prevPolV, vEndPol, vDelta));
            }
            // The final leg is always added. With no vertex enabled it runs straight from the
            // initial current, and vs. Previous resolves against the last vertex end, or against
            // the start if none was used.
            prevPolV = vEndPol;
            switch (pol4Type!.Value)
            {
                case eCurrentOrPowerPolType.Abs:
                    vEndPol = pol4!.Value;
                    break;
                case eCurrentOrPowerPolType.Prev:
                    vEndPol = vPrevPol + pol4!.Value;
                    break;
                case eCurrentOrPowerPolType.Initial:
                    vEndPol = vInitPol + pol4!.Value;
                    break;
                default:
                    break;
            }
            if ((eScanLinLog)scanType!.Value == eScanLinLog.Log && vEndPol < 0.0001) vEndPol = 0.01;
            double vDelta1 = 1;
            if ((eScanLinLog)scanType!.Value == eScanLinLog.Lin) vDelta1 = polDeltaLinear!.Value;
            if (vEndPol < prevPolV) vDelta1 = -vDelta1;
            // Continuing the example, Pol4 vs. Initial 0 adds segment (0.5, 0, -0.1), giving the
            // two-leg list [(0, 0.5, +0.1), (0.5, 0, -0.1)].
            vec.Add(new RunScanSeg(prevPolV, vEndPol, vDelta1));

            aRunState.ControlMode = E_ControlMode.Current;
            RunScanSeg vSeg = vec[0];
            // The load is switched to current control at the first segment's start current;
            // RunSave changes the setpoint from here on.
            aRunState.I = vSeg.StartPol;            //initial point
            aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I);

            //set the tick interval for hardware based on duration/slope limits so that the 
            //data comes out nicer like set by reference workstation settings
            double vDurS;
            switch (durationType!.Value)
            {
                case eDurationUnits.Seconds:
                    vDurS = duration!.Value; break;
                case eDurationUnits.Minutes:
                    vDurS = duration!.Value * 60; break;
                case eDurationUnits.Hours:
                    vDurS = duration!.Value * 60 * 60; break;
                default:
                    vDurS = duration!.Value; break;
            }
            // The averaging window is the step hold time, or dt when dV/dt is enabled. The
            // averages are window seconds * 5, held between 1 and 50. The tick is the window
            // capped at 0.1 s. For example, 60 s gives 50 averages at 0.1 s, and 0.01 s gives 1
            // average at 0.01 s.
            double vWinS = vDurS;
            if (slopeDeltaUse!.Value) vWinS = slopeDeltaTime!.Value;                       //set the slope/average window
            int vAvg = (int)(vWinS*5);                                                          //number of averages
            if (vAvg < 1) vAvg = 1;                                                             //min
            if (vAvg > 50) vAvg = 50;                                                           //max
            double vTick = vWinS;                                                               //tick time in seconds
            if (vTick > 0.1) vTick = 0.1;                                                       //max
            aRunState.torvavo890.SetMeasRate(vTick, vTick, 0, 0, false, false, vAvg);

            // The extension equals one full hold time. RunSave adds it to MaxDurationMS after each
            // forced step and uses it to push the limit out after a settled-slope step.
            MaxDurationExtendedMS = (long)(vDurS * 1000);
            // The slope accumulators restart empty, and the first slope check falls due dt after
            // run start.
            vPrevCheckSlope = 0;
            vPrevSlope = 0;
            vPrevSlopeCount = 0;
            vNextSlopeSampleMS = (long)(slopeDeltaTime!.Value*1000);

            return vRetval;                                                                     //no goto as default
        }

        //return optional goto if this exp needs to change next step based on current information
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            // vRetval keeps the base result unless the scan ends below, in which case NextStep is
            // returned instead.
            var vRetval = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);    //be sure to always call base at the beginning!!!!!!!

            //since I need to do a slope analysis, just ignore and used newly supplied point or group of points, and copy to the savelist section
            bool vChangeStep = false;
            bool vValidSlope = false;

            //check the slope flag - I need to look though all the new points to get a good average if very fast data pulled
            if (slopeDeltaUse!.Value && aDataList.Count > 0)
            {
                long vSaveTimeMS = 0;

                // Every E value in the new batch is added to the running sum, and the elapsed time
                // of the last point is kept. A batch may hold many fast samples, and all of them
                // feed the average.
                for (int i = 0; i < aDataList.Count; i++)
                {
                    var vPoint = aDataList[i];
                    vSaveTimeMS = vPoint.TimeMS - runStartMS;
                    vPrevSlope += vPoint.DataArray[(int)E_DataType.E];
                    vPrevSlopeCount++;
                }

                // Once the elapsed time reaches the next sample boundary, the sum becomes an
                // average and is compared with the previous window's average. The first comparison
                // is against 0. For example, averages of 0.702 V then 0.699 V differ by 0.003,
                // which is under a dV of 0.005, so the step counts as settled.
                if (vSaveTimeMS >= vNextSlopeSampleMS)
                {
                    vPrevSlope /= vPrevSlopeCount;                                  //this slope segment average
                    if (Math.Abs(vPrevSlope - vPrevCheckSlope) < slopeDeltaPol!.Value)
                    {
                        vValidSlope = true;
                        // After a settled step, the time limit is pushed to one full hold time
                        // past this point, so the fallback below does not fire right after a slope
                        // step.
                        MaxDurationMS = vSaveTimeMS + MaxDurationExtendedMS;
                    }
                    vPrevCheckSlope = vPrevSlope;                                               //last average
                    vPrevSlope = 0;                                                             //reset for next cycle
                    vPrevSlopeCount = 0;

                    // Boundaries advance by fixed dt steps from the previous boundary, not from
                    // the point's own time.
                    vNextSlopeSampleMS += (long)(slopeDeltaTime!.Value * 1000);
                }
            }

            //check for max duration - always move ahead after that time - just in case
            if (!vValidSlope && aDataList.Count > 0)                                                 //use local valid slope flag here
            {
                long vSaveTimeMS = aDataList[^1].TimeMS - runStartMS;
                if (vSaveTimeMS+10 > MaxDurationMS)                                                  //10ms just help roundoff issues
                {
                    vValidSlope = true;
                    MaxDurationMS += MaxDurationExtendedMS;
                }
            }

            if (vValidSlope)
            {
                // Only the last point of the batch is logged for each step.
                aSaveList.Add(aDataList[^1]);                                          //add the last point to be logged
                runPointNo += aSaveList.Count;

                RunScanSeg vSeg = vec[0];   

                if ((eScanLinLog)scanType!.Value == eScanLinLog.Lin)
                {
                    //calculate if need to go to next segment
                    if (vSeg.StepPol > 0)                                               //segment is positive
                    {
                        // The segment counts as finished when one more half-step would pass its
                        // end. With end 0.5 and step 0.1, I = 0.4 gives 0.45, so the scan keeps
                        // going to 0.5. I = 0.5 gives 0.55, so the scan changes segment.
                        vChangeStep = aRunState.I + vSeg.StepPol / 2 > vSeg.EndPol;
                    }
                    else                                                                //segment is negative
                    {
                        vChangeStep = aRunState.I + vSeg.StepPol / 2 < vSeg.EndPol;
                    }
                }
                else                                                                    //log scan
                {
                    if (vSeg.StepPol > 0)                                               //segment is positive
                    {
                        // Same half-step test in log terms. With 5 points per decade, half a step
                        // is a factor of 10^0.1, about 1.259. For I = 0.8 and end 1.0, 0.8 * 1.259
                        // ≈ 1.007 > 1.0, so the segment ends.
                        vChangeStep = Math.Pow(10, Math.Log10(aRunState.I) + (1.0 / polDeltaLog!.Value) / 2.0) > vSeg.EndPol;
                    }
                    else                                                                //segment is negative
                    {
                        vChangeStep = Math.Pow(10, Math.Log10(aRunState.I) - (1.0 / polDeltaLog!.Value) / 2.0) < vSeg.EndPol;
                    }
                }

                if ((eScanTerm)termType!.Value == eScanTerm.Reverse)                    //if reversing and below the limit
                {
                    // Reverse: a logged E below TermPol ends the current segment early, so the
                    // scan moves on to the next leg, or ends if this was the last one.
                    if (aDataList[^1].DataArray[(int)E_DataType.E] < termPol!.Value)
                    {
                        vChangeStep = true;
                    }
                }

                if ((eScanTerm)termType.Value == eScanTerm.Terminate)
                {
                    if (aDataList[^1].DataArray[(int)E_DataType.E] < termPol!.Value)
                    {
                        vChangeStep = true;
                        // Terminate: emptying vec makes the count check below return NextStep,
                        // whatever segments were left.
                        vec.Clear();                                                    //no more steps so go to end
                    }
                }


                if (vChangeStep)
                {
                    // When the last segment finishes, the method returns before any new current is
                    // applied.
                    if (vec.Count <= 1)
                    {
                        vRetval = eGoto.NextStep;
                        return vRetval;
                    }
                    else
                    {
                        vec.RemoveAt(0);                                    //get rid of first one now
                    }
                }

                //now adjust to the next control step
                if ((eScanLinLog)scanType!.Value == eScanLinLog.Lin)
                {
                    // The next setpoint is one step of the active segment, which may be the one
                    // just promoted. For example, leaving (0, 0.5, +0.1) at 0.5 applies the next
                    // segment's -0.1 step and sets 0.4 A.
                    aRunState.I += vec[0].StepPol;
                }
                else                                                                    //Log scan
                {
                    if (vec[0].StepPol > 0)                                         //step is positive
                    {
                        // Log steps multiply or divide the current by 10^(1/PolDeltaLog), chosen
                        // by the sign of the active segment's step.
                        aRunState.I = Math.Pow(10, Math.Log10(aRunState.I) + (1.0 / polDeltaLog!.Value));
                    }
                    else                                                                //step is negative
                    {
                        aRunState.I = Math.Pow(10, Math.Log10(aRunState.I) - (1.0 / polDeltaLog!.Value));
                    }
                }
                // Only settled or timed-out steps reach this point, so the load setpoint changes
                // at most once per RunSave call.
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I);
            }

            return vRetval;                                                                     //no goto as default
        }

        #region private fields
        /// <summary>
        /// Elapsed time from run start at which RunSave forces a step; it moves forward by
        /// MaxDurationExtendedMS after each forced step.
        /// </summary>
        private long MaxDurationMS;
        /// <summary>
        /// One step hold time in milliseconds, set in RunStart.
        /// </summary>
        private long MaxDurationExtendedMS;
        /// <summary>
        /// Average E of the previous slope window; it starts at 0 for each run.
        /// </summary>
        private double vPrevCheckSlope;
        /// <summary>
        /// Running sum of E over the current slope window, which becomes the window's average when
        /// the window closes.
        /// </summary>
        private double vPrevSlope;
        /// <summary>
        /// Number of E values in the running sum, used as the divisor when the window closes.
        /// </summary>
        private int vPrevSlopeCount;
        /// <summary>
        /// Elapsed time at which the current slope window closes; it moves forward by dt each time.
        /// </summary>
        private long vNextSlopeSampleMS;
        /// <summary>
        /// Filled by RunStart and consumed from the front by RunSave.
        /// </summary>
        List<RunScanSeg> vec = new List<RunScanSeg>();      //hold all the scan segments
        #endregion
    }
}
