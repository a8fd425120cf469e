/*
 * Runs an AC impedance sweep on the load through the frequency response analyser. The user picks
 * an amplitude, either fixed amps or a percent of DC current, and a linear, logarithmic or listed
 * set of frequencies. ExtraValidation parses the list text into freqList, and SaveToConfig and
 * LoadFromConfig store that list as numbered keys. RunStart works out the amplitude, clears the
 * analyser's sweep table, adds each frequency point and starts the sweep through RunSweepStart.
 * RunSave then reads finished points one at a time, adds magnitude and phase, publishes each to
 * zView and the save list, and RunStop switches the sweep off and empties the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

namespace FuelCell5.ViewModels
{
    public partial class ExpLoadZFreq_DVM : ExpItem
    {
        /// <summary>
        /// The eFrameH group of sweep-point columns RunSave reads the impedances from.
        /// </summary>
        int RunTypeIdx = (int)eFrameH.FMeasH;

        /// <summary>
        /// [ObservableProperty] generates public properties with change notification (AmplType,
        /// AmplAmps and so on) from these fields; the constructors and every method below work
        /// through those properties.
        /// </summary>
        [ObservableProperty] ParamC amplType;
        [ObservableProperty] ParamF amplAmps;
        [ObservableProperty] ParamF amplPercent;

        [ObservableProperty] ParamC sweepType;
        [ObservableProperty] ParamC linearType;
        [ObservableProperty] ParamF linearInterval;
        [ObservableProperty] ParamC logType;
        [ObservableProperty] ParamF logInterval;
        [ObservableProperty] ParamF freqInit;
        [ObservableProperty] ParamF freqFinal;
        [ObservableProperty] ParamS freqListText;
        /// <summary>
        /// Number of listed frequencies; not observable, it is kept in step with freqList and is
        /// what the config count key and the description's "List: N Points" show.
        /// </summary>
        ParamI freqListCount;
        /// <summary>
        /// Parsed list frequencies in entry order; filled by ExtraValidation and LoadFromConfig,
        /// read by RunStart's list case, DurationEstimateS and SaveToConfig.
        /// </summary>
        List<double> freqList = new List<double>();

        /// <summary>
        /// Amplitude in amps worked out by the latest RunStart; CreateHeader prints it, so it reads
        /// 0 until RunStart has run once.
        /// </summary>
        double ampl = 0;

        /// <summary>
        /// Defaults give a logarithmic sweep from 1000 Hz down to 0.1 Hz at 10 steps per decade
        /// with a fixed 1 A RMS amplitude.
        /// </summary>
        public ExpLoadZFreq_DVM() : base("Impedance Sweep")
        {
            ExpType = eExpType.ZFreq;

            AmplType = new(eZAmplType.Amps, "Ampl Type", "", "Amplitude Type", "",
                new string[] { "Amps", "Percent" }, new Enum[] { eZAmplType.Amps, eZAmplType.Percent });

            // Fixed amplitude may run from 0.001 to 1,000,000 A; the percent form from 0.1 to 100
            // percent of the DC current.
            AmplAmps = new(1.0, "Ampl Amps", "", "AC RMS Amplitude (Amps)", "", 0.001, ">=", 1000000, "<=");
            AmplPercent = new(10, "Ampl Percent", "", "AC Amplitude (% of DC Current)", "", 0.1, ">=", 100, "<=");

            SweepType = new(eZSweepType.Logarithmic, "LinLog Type", "", "Sweep Type", "",
                new string[] { "Linear", "Logarithmic", "Freq. List" },
                new Enum[] { eZSweepType.Linear, eZSweepType.Logarithmic, eZSweepType.List });

            LinearType = new(eZLinearType.HertzPerStep, "Linear Type", "", "", "",
                new string[] { "Hertz Per Step", "Steps Per Sweep" },
                new Enum[] { eZLinearType.HertzPerStep, eZLinearType.StepsPerSweep });
            LinearInterval = new(1.0, "Linear Interval", "", "Linear Interval", "", 0.001, ">=", 10000, "<=");

            LogType = new(eZLogType.StepsPerDecade, "Log Type", "", "", "",
               new string[] { "Steps/Decade", "Steps/Octave", "Steps/Sweep", "Ratio" },
               new Enum[] { eZLogType.StepsPerDecade, eZLogType.StepsPerOctave, eZLogType.StepsPerSweep, eZLogType.Ratio });
            // Minimum of 1 keeps the "Ratio" step factor from shrinking the sweep toward zero;
            // RunStart also raises any factor below 1 to 1.
            LogInterval = new(10, "Log Interval", "", "Log Interval", "", 1.0, ">=", 1000, "<=");

            FreqInit = new(1000, "Freq Initial", "", "Initial Frequency (Hz)", "", InstrInfo.GetInstance.LoadZFreq);
            FreqFinal = new(0.1, "Freq Final", "", "Final Frequency (Hz)", "", InstrInfo.GetInstance.LoadZFreq);
            FreqListText = new ParamS("", "Freq List Text", "", "Frequency List Text", "");
            freqListCount = new ParamI(0, "Freq List", "", "Frequency List", "", 0, ">=", 100, "<=");
        }

        public ExpLoadZFreq_DVM(ExpLoadZFreq_DVM prev) : base(prev)
        {
            AmplType = new(prev.AmplType);
            AmplAmps = new(prev.AmplAmps);
            AmplPercent = new(prev.AmplPercent);

            SweepType = new(prev.SweepType);
            LinearType = new(prev.LinearType);
            LinearInterval = new(prev.LinearInterval);
            LogType = new(prev.LogType);
            LogInterval = new(prev.LogInterval);

            FreqInit = new(prev.FreqInit);
            FreqFinal = new(prev.FreqFinal);
            FreqListText = new(prev.FreqListText);
            freqListCount = new(prev.freqListCount);

            // A new list is built and filled element by element, so the copy and prev never share
            // one freqList and editing one leaves the other alone.
            freqList = new List<double>();
            foreach (var freq in prev.freqList) freqList.Add(freq);
        }

        public override bool ExtraValidation(object? o = null)
        {
            bool result = true;

            // Only the frequency-list sweep needs checking here; linear and log settings pass
            // straight through.
            if ((eZSweepType)SweepType.Value != eZSweepType.List) return true;

            // check the freq list for errors and update the variables
            freqListCount.Value = 0;
            // List and count are reset first, so what is left afterwards reflects only the entries
            // that parse in this call.
            freqList.Clear();
            if (FreqListText.Value.Length > 0)
            {
                // Entries must be separated by CR LF; blank lines are dropped, and text joined by
                // a lone LF stays as one entry that then fails to parse.
                var freqStrArr = FreqListText.Value.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);

                bool bad = false;
                string newList = "";
                foreach (var freqStr in freqStrArr)
                {
                    double freq;
                    // double.TryParse uses the current culture's number format, so the decimal
                    // separator that is accepted depends on the machine's settings.
                    if (double.TryParse(freqStr, out freq))
                    {
                        freqList.Add(freq);
                        // Each good value is written back in its normalised form, so
                        // "10\r\nabc\r\n\r\n5" becomes "10\r\n5\r\n" with a count of 2.
                        newList += $"{freq}\r\n";
                    }
                    else
                        bad = true;
                }
                // The text box is overwritten with only the parsed values, dropping the bad
                // entries the warning below refers to.
                FreqListText.Value = newList;

                freqListCount.Value = freqList.Count;
                // Any dropped entry, or a list with nothing usable, fails validation so the user
                // sees the corrected text before going on.
                if (bad || freqList.Count == 0)
                {
                    MsgUtils.WarnBox("One or more values were invalid and have been corrected", "User Entry Validation");
                    result = false;
                }
            }
            else
            {
                MsgUtils.WarnBox("You must enter at least one valid frequency value.", "User Entry Validation");
                result = false;
            }

            return result;
        }

        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);

            AmplType.Value = aCfg.Read<eZAmplType>((eZAmplType)AmplType.Value, aSection, AmplType.NameSave);
            AmplAmps.Value = aCfg.Read<double>(AmplAmps.Value, aSection, AmplAmps.NameSave);
            AmplPercent.Value = aCfg.Read<double>(AmplPercent.Value, aSection, AmplPercent.NameSave);

            SweepType.Value = aCfg.Read<eZSweepType>((eZSweepType)SweepType.Value, aSection, SweepType.NameSave);
            LinearType.Value = aCfg.Read<eZLinearType>((eZLinearType)LinearType.Value, aSection, LinearType.NameSave);
            LinearInterval.Value = aCfg.Read<double>(LinearInterval.Value, aSection, LinearInterval.NameSave);
            LogType.Value = aCfg.Read<eZLogType>((eZLogType)LogType.Value, aSection, LogType.NameSave);
            LogInterval.Value = aCfg.Read<double>(LogInterval.Value, aSection, LogInterval.NameSave);
            FreqInit.Value = aCfg.Read<double>(FreqInit.Value, aSection, FreqInit.NameSave);
            FreqFinal.Value = aCfg.Read<double>(FreqFinal.Value, aSection, FreqFinal.NameSave);
            // The list comes back from the numbered keys Freq1..FreqN that SaveToConfig writes;
            // both the display text and freqList are rebuilt from them.
            freqListCount.Value = aCfg.Read<int>(freqListCount.Value, aSection, freqListCount.NameSave);
            FreqListText.Value = "";
            for (int freqIdx = 0; freqIdx < freqListCount.Value; freqIdx++)
            {
                string section = "";
                section = aCfg.Read<string>(section, aSection, $"Freq{freqIdx + 1}");
                FreqListText.Value += section + "\r\n";
                // double.Parse throws for a stored entry that is not a number, which ends the
                // whole load.
                freqList.Add(double.Parse(section));
            }
        }

        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);

            aCfg.Write<eZAmplType>((eZAmplType)AmplType.Value, aSection, AmplType.NameSave);
            aCfg.Write<double>(AmplAmps.Value, aSection, AmplAmps.NameSave);
            aCfg.Write<double>(AmplPercent.Value, aSection, AmplPercent.NameSave);

            aCfg.Write<eZSweepType>((eZSweepType)SweepType.Value, aSection, SweepType.NameSave);
            aCfg.Write<eZLinearType>((eZLinearType)LinearType.Value, aSection, LinearType.NameSave);
            aCfg.Write<double>(LinearInterval.Value, aSection, LinearInterval.NameSave);
            aCfg.Write<eZLogType>((eZLogType)LogType.Value, aSection, LogType.NameSave);
            aCfg.Write<double>(LogInterval.Value, aSection, LogInterval.NameSave);
            aCfg.Write<double>(FreqInit.Value, aSection, FreqInit.NameSave);
            aCfg.Write<double>(FreqFinal.Value, aSection, FreqFinal.NameSave);
            // The count is synced to freqList before writing, so the saved count always matches
            // the number of Freq keys that follow.
            freqListCount.Value = freqList.Count;
            aCfg.Write<int>(freqListCount.Value, aSection, freqListCount.NameSave);
            // What is saved is the parsed freqList, not FreqListText, so the text is only as
            // current as the last ExtraValidation or load.
            for (int freqIdx = 0; freqIdx < freqList.Count; freqIdx++)
                aCfg.Write<double>(freqList[freqIdx], aSection, $"Freq{freqIdx + 1}");
        }

        /// <summary>
        /// Builds a summary such as "…; RMS 1 A; Log 10 Steps/Decade; 1000; 0.1 Hz; …", using
        /// whichever amplitude and sweep fields the chosen types select.
        /// </summary>
        public override string GetDescription
        {
            get
            {
                string ampl = "";
                switch ((eZAmplType)AmplType.Value)
                {
                    case eZAmplType.Amps:
                        ampl = $"RMS {AmplAmps.Value} A";
                        break;
                    case eZAmplType.Percent:
                        ampl = $"RMS {AmplPercent.Value} %";
                        break;
                }

                string freq = "";
                switch ((eZSweepType)SweepType.Value)
                {
                    case eZSweepType.Linear:
                        switch ((eZLinearType)LinearType.Value)
                        {
                            case eZLinearType.HertzPerStep:
                                freq = $"Linear {LinearInterval.Value} Hz/Step";
                                break;
                            case eZLinearType.StepsPerSweep:
                                freq = $"Linear {LinearInterval.Value} Steps/Sweep";
                                break;
                        }

                        freq += $"; {FreqInit.Value}; {FreqFinal.Value} Hz";
                        break;
                    case eZSweepType.Logarithmic:
                        switch ((eZLogType)LogType.Value)
                        {
                            case eZLogType.StepsPerDecade:
                                freq = $"Log {LogInterval.Value} Steps/Decade";
                                break;
                            case eZLogType.StepsPerOctave:
                                freq = $"Log {LogInterval.Value} Steps/Octave";
                                break;
                            case eZLogType.StepsPerSweep:
                                freq = $"Log {LogInterval.Value} Steps/Sweep";
                                break;
                            case eZLogType.Ratio:
                                freq = $"Log {LogInterval.Value} Ratio";
                                break;
                        }

                        freq += $"; {FreqInit.Value}; {FreqFinal.Value} Hz";
                        break;
                    case eZSweepType.List:
                        freq = $"List: {freqListCount.Value} Points";
                        break;
                }

                return $"{base.GetDescription}; {ampl}; {freq}; {DataFileH.GetDescription()}";
            }
        }

        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long result = base.DurationEstimateS(aPrevE, expFRA);
            // A positive estimate from the base class wins; otherwise the step is estimated from
            // its lowest frequency.
            if (result > 0) return result;

            double freqLowest = 1000;
            switch ((eZSweepType)SweepType.Value)
            {
                case eZSweepType.Linear:
                case eZSweepType.Logarithmic:
                    freqLowest = FreqInit.Value;
                    if (FreqFinal.Value < freqLowest) freqLowest = FreqFinal.Value;
                    break;
                case eZSweepType.List:
                    // Starting at 1,000,000 Hz means an empty list gives a near-zero estimate,
                    // which the long cast below turns into 0.
                    freqLowest = 1000000;
                    foreach (var freq in freqList) if (freq < freqLowest) freqLowest = freq;
                    break;
            }

            int measMod = 0;
            if (expFRA.MeasureWhole.Value) measMod++;
            if (expFRA.MeasureRef1.Value) measMod++;
            if (expFRA.MeasureRef1.Value) measMod++;
            // Roughly 30 seconds per counted measurement at 1 Hz, scaled by the lowest frequency:
            // two counted measurements down to 0.1 Hz give 2 × 30 / 0.1 = 600 s.
            result = (long)(measMod * 30.0 / freqLowest);

            return result;
        }

        public override string CreateHeader(AcquireRunState aRunState)
        {
            string result = base.CreateHeader(aRunState);

            result += "Begin Experiment:\r\n";

            // Shows the amplitude RunStart actually sent to the analyser, which for the percent
            // type depends on the DC current at that moment.
            result += $"Ampl Amps: {ampl}\r\n";

            result += "End Experiment:\r\n";

            return result;
        }

        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, false);

            // Without the load analyser enabled, an alarm is raised and the step is skipped with
            // no sweep table built.
            if (!IIO.EnableLoadFra)
            {
                aStatus.AlarmSources |= JalteMex.S890.E_AlarmSources.FRAMissing;
                aStatus.AlarmActions |= (JalteMex.S890.E_AlarmActions)0x00000010;
                return eGoto.NextStep;
            }

            double I = aRunState.I;
            // Negative current is clamped to zero, so a percent amplitude gives 0 A there instead
            // of a negative value.
            if (I < 0) I = 0;

            ampl = 0;
            switch ((eZAmplType)AmplType.Value)
            {
                case eZAmplType.Amps:
                    ampl = AmplAmps.Value;
                    break;
                case eZAmplType.Percent:
                    // Percent of DC current: 10 percent at 25 A gives an amplitude of 2.5 A.
                    ampl = AmplPercent.Value * I / 100;
                    break;
            }

            // The table is emptied before any point is added, so points from an earlier run are
            // never swept again.
            aRunState.torvavo890.Set880SweepClear();
            if (IIO.LoadFraType == eFraType.Fra880)
            {
                // For this analyser type the start and end frequencies are capped at 10 kHz, and
                // the caps are written back into the stored parameters themselves.
                if (FreqInit.Value > 10000) FreqInit.Value = 10000;
                if (FreqFinal.Value > 10000) FreqFinal.Value = 10000;
            }

            switch ((eZSweepType)SweepType.Value)
            {
                case eZSweepType.Linear:
                    double f1 = FreqInit.Value;
                    double df = 1;

                    switch ((eZLinearType)LinearType.Value)
                    {
                        case eZLinearType.HertzPerStep:
                            df = LinearInterval.Value;
                            break;

                        case eZLinearType.StepsPerSweep:
                            // Span over the number of steps: 1 to 10 Hz in 3 steps gives 3
                            // Hz per step.
                            df = Math.Abs(FreqFinal.Value - FreqInit.Value) / LinearInterval.Value;
                            break;
                    }

                    // A step wider than the whole span is cut to the span, so the sweep still
                    // visits both ends; a span of zero then gives df = 0, and the next line turns
                    // it into 1 Hz so the loop stays finite.
                    if (df > Math.Abs(FreqFinal.Value - FreqInit.Value)) df = Math.Abs(FreqFinal.Value - FreqInit.Value);

                    if (df == 0) df = 1;

                    // The sign of the step follows the sweep direction, so one loop handles both
                    // rising and falling sweeps.
                    if (FreqFinal.Value < FreqInit.Value) df = -df;

                    while (true)
                    {
                        aRunState.torvavo890.Set880SweepAdd(f1, 0, ampl, ampl,
                            aRunState.ExpFRA.IntegSeconds.Value, aRunState.ExpFRA.IntegCycles.Value,
                            (int)(eFraRange)aRunState.ExpFRA.RangeV1.Value, (int)(eFraRange)aRunState.ExpFRA.RangeV2.Value);

                        // The stop test allows a hundredth of a step of slack below the end point,
                        // so rounding in f1 += df cannot add an extra point. With 1 to 10 Hz at 3
                        // Hz per step, the points are 1, 4, 7 and 10, and 10 is past 9.97, so the
                        // loop stops.
                        var freqStart = FreqFinal.Value - df / 1.0E02;
                        if (FreqFinal.Value >= FreqInit.Value)
                        {
                            if (f1 > freqStart)
                                break;
                        }
                        else
                        {
                            if (f1 < freqStart)
                                break;
                        }

                        // The step may overshoot the end; clamping puts the final point exactly on
                        // FreqFinal, so 1 to 10 Hz at 4 Hz per step gives 1, 5, 9 and 10.
                        f1 += df;
                        if (FreqFinal.Value > FreqInit.Value)
                        {
                            if (f1 > FreqFinal.Value) f1 = FreqFinal.Value;
                        }
                        else
                        {
                            if (f1 < FreqFinal.Value) f1 = FreqFinal.Value;
                        }
                    }
                    break;

                case eZSweepType.Logarithmic:
                    f1 = FreqInit.Value;
                    double steps = 1;
                    switch ((eZLogType)LogType.Value)
                    {
                        case eZLogType.StepsPerDecade:
                            steps = Math.Pow(10, 1.0 / LogInterval.Value);
                            break;

                        case eZLogType.StepsPerOctave:
                            steps = Math.Pow(2.0, 1.0 / LogInterval.Value);
                            break;

                        case eZLogType.StepsPerSweep:
                            // The span ratio is taken the same way for either direction, and the
                            // first and last points count among the requested steps. So 1000 down
                            // to 0.1 Hz in 5 steps gives a ratio of 10,000, a factor of 10 after 4
                            // intervals, and the points 1000, 100, 10, 1 and 0.1.
                            double fRatio = FreqFinal.Value / FreqInit.Value;
                            if (fRatio < 1) fRatio = 1 / fRatio;

                            double numSteps = LogInterval.Value;
                            // A count of 1 is left as one interval, so it yields just the start
                            // and end frequencies.
                            if (numSteps > 1) numSteps -= 1;
                            steps = Math.Pow(fRatio, 1.0 / numSteps);
                            break;

                        case eZLogType.Ratio:
                            steps = LogInterval.Value;
                            break;
                    }
                    if (steps < 1) steps = 1;
                    // Falling sweeps use the reciprocal factor; 10 steps per decade gives 10^0.1 ≈
                    // 1.259 rising, or ≈ 0.794 falling.
                    if (FreqFinal.Value < FreqInit.Value) steps = 1/ steps;

                    while (true)
                    {
                        aRunState.torvavo890.Set880SweepAdd(f1, 0, ampl, ampl,
                            aRunState.ExpFRA.IntegSeconds.Value, aRunState.ExpFRA.IntegCycles.Value,
                            (int)(eFraRange)aRunState.ExpFRA.RangeV1.Value, (int)(eFraRange)aRunState.ExpFRA.RangeV2.Value);

                        // The end test allows a slack of one thousandth of the last ratio step
                        // around FreqFinal, so a point that rounding leaves just short of the end
                        // still counts as the end point. At 0.1 Hz with a factor of 1.259, the
                        // limit is about 0.100026.
                        var freqStart = FreqFinal.Value * (999.0 + 1.0 / steps) / 1000.0;

                        if (FreqFinal.Value >= FreqInit.Value)
                        {
                            if (f1 >= freqStart)
                                break;
                        }
                        else
                        {
                            if (f1 <= freqStart)
                                break;
                        }

                        // A factor of exactly 1 would never move, so it jumps straight to the end,
                        // giving a two-point sweep.
                        f1 = steps == 1 ? FreqFinal.Value : f1 * steps;
                        if (FreqFinal.Value > FreqInit.Value)
                        {
                            if (f1 > FreqFinal.Value) f1 = FreqFinal.Value;
                        }
                        else
                        {
                            if (f1 < FreqFinal.Value) f1 = FreqFinal.Value;
                        }
                    }
                    break;

                case eZSweepType.List:
                    foreach (var freq in freqList)
                    {
                        double freqLimited = freq;
                        // List values above 10 kHz are capped only in the copy sent to the
                        // analyser; freqList itself keeps what the user entered.
                        if (IIO.LoadFraType == eFraType.Fra880 && freqLimited > 10000) freqLimited = 10000;
                        aRunState.torvavo890.Set880SweepAdd(freqLimited, 0, ampl, ampl,
                            aRunState.ExpFRA.IntegSeconds.Value, aRunState.ExpFRA.IntegCycles.Value,
                            (int)(eFraRange)aRunState.ExpFRA.RangeV1.Value, (int)(eFraRange)aRunState.ExpFRA.RangeV2.Value);
                    }
                    break;
            }

            // The sweep is started only after the full table has been loaded.
            RunSweepStart(aRunState);
            return base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
        }

        /// <summary>Starts the sweep over the frequencies added to the analyser's table.</summary>
        internal void RunSweepStart(AcquireRunState aRunState)
        {
            // Load control is handed to the analyser before the sweep mode starts, so it drives
            // the load during the sweep.
            aRunState.ControlMode = E_ControlMode.Impedance;
            // ControlMode is set first because its value is what gets passed to the analyser here.
            aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I);
            aRunState.torvavo890.SetMeasRate(0.1, 0.1, 0, 0, false, false, 10);
            aRunState.torvavo890.Set880SweepMode(1);

            // Clearing both lists makes RunSave's LoadFraDataList.Count restart at 1 for the first
            // point of this sweep, and that count is the point index zView receives.
            aRunState.FraLive.Clear();
            IIO.LoadFraDataList.Clear();
        }

        public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            // Sweep mode is turned off before the table is cleared, so the analyser is no longer
            // running from the table when it is emptied.
            aRunState.torvavo890.Set880SweepMode(0);

            aRunState.torvavo890.Set880SweepClear();

            return base.RunStop(aStatus, aPoint, ref aRunState);
        }

        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto result = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

            // Any entries left in the data list after the base call are thrown away; this step
            // reports its results only through aSaveList.
            aDataList.Clear();

            double[] stat = aRunState.torvavo890.Get880Status();
            // A point is read only when status element 8 is positive; when element 7 is also zero
            // the step is allowed to move on after this point.
            if (stat[8] > 0)
            {
                if (stat[7] == 0) result = eGoto.NextStep;

                double[] point = aRunState.torvavo890.Get880SweepPoint();

                aRunState.FraLive.Freq = point[2];
                aRunState.FraLive.Ampl = point[3];
                aRunState.FraLive.Pol = aRunState.I;
                aRunState.FraLive.TimeS = (aPoint.TimeMS - runStartMS) / 1000.0;
                // RunTypeIdx picks which group of sweep-point columns supplies the main and both
                // reference impedances; each group's reference pairs sit 8 and 16 columns after
                // its main pair.
                switch ((eFrameH)RunTypeIdx)
                {
                    case eFrameH.FMeasH:
                        aRunState.FraLive.Za = point[4];
                        aRunState.FraLive.Zb = point[5];
                        aRunState.FraLive.ZRef1a = point[12];
                        aRunState.FraLive.ZRef1b = point[13];
                        aRunState.FraLive.ZRef2a = point[20];
                        aRunState.FraLive.ZRef2b = point[21];
                        break;
                    case eFrameH.LMeasH:
                        aRunState.FraLive.Za = point[6];
                        aRunState.FraLive.Zb = point[7];
                        aRunState.FraLive.ZRef1a = point[14];
                        aRunState.FraLive.ZRef1b = point[15];
                        aRunState.FraLive.ZRef2a = point[22];
                        aRunState.FraLive.ZRef2b = point[23];
                        break;
                    case eFrameH.HMeasH:
                        aRunState.FraLive.Za = point[8];
                        aRunState.FraLive.Zb = point[9];
                        aRunState.FraLive.ZRef1a = point[16];
                        aRunState.FraLive.ZRef1b = point[17];
                        aRunState.FraLive.ZRef2a = point[24];
                        aRunState.FraLive.ZRef2b = point[25];
                        break;
                }

                // Overload flags are only ever set here, never cleared, so one overloaded point
                // keeps the flag for the rest of the run state.
                if (point[28] == 1) aRunState.FRAOverloadV1 = true;
                if (point[29] == 1) aRunState.FRAOverloadV2 = true;

                // Magnitude and phase come from the real and imaginary parts: Za = 3 and Zb = 4
                // give 5 and about 53.13°.
                aRunState.FraLive.Mag = Math.Sqrt(Math.Pow(aRunState.FraLive.Za, 2) + Math.Pow(aRunState.FraLive.Zb, 2));
                aRunState.FraLive.Angle = 0;
                // Atan alone gives only −90° to 90°, and a zero Za leaves the angle at 0 to avoid
                // dividing by zero.
                if (aRunState.FraLive.Za != 0)
                    aRunState.FraLive.Angle = MathUtils.RadtoDeg(Math.Atan(aRunState.FraLive.Zb / aRunState.FraLive.Za));
                // Points with a negative real part are moved into the correct half-plane: Za = −1
                // with Zb = −1 gives 45 − 180 = −135°, and with Zb = 1 gives −45 + 180 = 135°.
                if (aRunState.FraLive.Za < 0 && aRunState.FraLive.Zb < 0) aRunState.FraLive.Angle -= 180;
                if (aRunState.FraLive.Za < 0 && aRunState.FraLive.Zb > 0) aRunState.FraLive.Angle += 180;

                var fraDataPoint = new FraDataPoint(aRunState.FraLive);
                IIO.LoadFraDataList.Add(fraDataPoint);

                var f1 = IIO.LoadFraDataList.Last();
                // The same point goes to three zView shares, main, reference 1 and reference 2,
                // each indexed by the list's running count.
                IIO.zView.SetPoint(ZViewIPC.eZShares.ZFile, IIO.LoadFraDataList.Count, IIO.LoadFraDataList.Count,
                            f1.Range, f1.Error, f1.Freq, f1.Ampl, f1.Pol, f1.TimeS,
                            f1.Za, f1.Zb, 0);
                IIO.zView.SetPoint(ZViewIPC.eZShares.ZFileRef1, IIO.LoadFraDataList.Count, IIO.LoadFraDataList.Count,
                            f1.Range, f1.Error, f1.Freq, f1.Ampl, f1.Pol, f1.TimeS,
                            f1.ZRef1a, f1.ZRef1b, 0);
                IIO.zView.SetPoint(ZViewIPC.eZShares.ZFileRef2, IIO.LoadFraDataList.Count, IIO.LoadFraDataList.Count,
                            f1.Range, f1.Error, f1.Freq, f1.Ampl, f1.Pol, f1.TimeS,
                            f1.ZRef2a, f1.ZRef2b, 0);

                // The saved row is a copy of the current data point with the impedance columns
                // filled in from this sweep point.
                var linkedPoint = new DataPoint(aPoint);
                linkedPoint.DataArray[(int)E_DataType.ZFreq] = aRunState.FraLive.Freq;
                linkedPoint.DataArray[(int)E_DataType.Za] = aRunState.FraLive.Za;
                linkedPoint.DataArray[(int)E_DataType.Zb] = aRunState.FraLive.Zb;
                linkedPoint.DataArray[(int)E_DataType.ZMag] = aRunState.FraLive.Mag;
                linkedPoint.DataArray[(int)E_DataType.ZAngle] = aRunState.FraLive.Angle;
                linkedPoint.DataArray[(int)E_DataType.ZRef1a] = aRunState.FraLive.ZRef1a;
                linkedPoint.DataArray[(int)E_DataType.ZRef1b] = aRunState.FraLive.ZRef1b;
                linkedPoint.DataArray[(int)E_DataType.ZRef2a] = aRunState.FraLive.ZRef2a;
                linkedPoint.DataArray[(int)E_DataType.ZRef2b] = aRunState.FraLive.ZRef2b;
                aSaveList.Add(linkedPoint);
            }
            // The point counter grows by the number of entries now held in aSaveList, which is
            // nothing on a call where no sweep point was read.
            runPointNo += aSaveList.Count;

            return result;
        }
    }
}
