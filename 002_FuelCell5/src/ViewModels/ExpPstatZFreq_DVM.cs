/*
 * Holds the settings of a potentiostat or galvanostat impedance sweep, and turns them into
 * instrument commands when the experiment runs. Each setting is a Param wrapper behind an
 * observable property. The copy constructor and the config load and save methods move these
 * settings as a group. ExtraValidation and LoadFromConfig fill lstFrq, which RunStart and
 * DurationEstimateS read. RunStart programs the 885 channel, builds the sweep table and turns
 * sweep mode on. RunSave then turns each finished sweep point into live plot data and one saved
 * row, and RunStop turns sweep mode off and empties the table.
 */
namespace FuelCell5.ViewModels
{
    using CommunityToolkit.Mvvm.ComponentModel;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using FuelCell5.Models;
    using JalteMex;
    using Param = JalteMex.Param;
    using JalteMex.Utils;
    using static JalteMex.Utils.MsgUtils;

    public partial class ExpPstatZFreq_DVM : ExpItem
    {
        /// <summary>
        /// The toolkit generates a public property (RangeI from rangeI, and so on) for each field
        /// marked [ObservableProperty], and the rest of the class assigns and reads those
        /// properties, not the fields.
        /// </summary>
        [ObservableProperty]
        private Param.ParamC rangeI;
        [ObservableProperty]
        private Param.ParamC bandwidth;
        [ObservableProperty]
        private Param.ParamF integSeconds;
        [ObservableProperty]
        private Param.ParamI integCycles;
        [ObservableProperty]
        private Param.ParamC amplType;
        [ObservableProperty]
        private Param.ParamF amplmV;
        [ObservableProperty]
        private Param.ParamF amplmA;
        [ObservableProperty]
        private Param.ParamC rangeV1, rangeV2;
        [ObservableProperty]
        private Param.ParamC linLogType;
        [ObservableProperty]
        private Param.ParamC linearType;
        [ObservableProperty]
        private Param.ParamF linearInterval;
        [ObservableProperty]
        private Param.ParamC logType;
        [ObservableProperty]
        private Param.ParamF logInterval;
        [ObservableProperty]
        private Param.ParamF freqInit, freqFinal;
        [ObservableProperty]
        private Param.ParamS freqListText;
        /// <summary>
        /// Holds the number of list frequencies. It is stored in config as the count of
        /// Freq1..FreqN keys, and GetDescription reports it for list sweeps.
        /// </summary>
        private Param.ParamI objFreqCnt;
        /// <summary>
        /// Holds list-mode frequencies in Hz, in entry order. ExtraValidation rebuilds it,
        /// LoadFromConfig appends to it, and RunStart and DurationEstimateS read it.
        /// </summary>
        private List<double> lstFrq;
        /// <summary>
        /// Holds the AC amplitude in volts or amps, depending on AmplType. RunStart sets it, so it
        /// stays 0 until RunStart has run on this instance.
        /// </summary>
        double ampl;

        public ExpPstatZFreq_DVM() : base("PSTAT Impedance Sweep")
        {
            ExpType = eExpType.PstatZFreq;

            // Offers three ways to split saved data: one file, a file per repeat, or a file per
            // cycle.
            DataFileH.DataSaveMultiple = new Param.ParamC(eSaveType.Single, "Save Multiple", "Save", "Save in",
                "Save each repeat in a seperate file", ["Single File", "Separate Files", "Separate Cycles"],
                [eSaveType.Single, eSaveType.Separate, eSaveType.Cycle]);

            IntegSeconds = new Param.ParamF(0.5, "Integration Seconds", "", "Integration Time (Seconds)", "", 0, ">", 0, null);
            IntegCycles = new Param.ParamI(3, "Integration Cycles", "", "Minimum Integration Cycles", "Minimum number of cycles for each measurement ", 0, ">", 0, null);
            RangeI = new Param.ParamC(ePstatRangeI.High, "Current Range", "Range", "I Range", "Select the current range for this experiment",
                IIO.PstatRateIComboText(), IIO.PstatRateIComboEnum());
            Bandwidth = new Param.ParamC(ePstatBandwidth.High, "Bandwidth", "", "", "",
                ["High", "Low"], [ePstatBandwidth.High, ePstatBandwidth.Low]);
            AmplType = new Param.ParamC(ePstatZAmplType.AmplmV, "PGMode", "", "", "",
                ["Pstat - Apply AC voltage", "Gstat - Apply AC current"], [ePstatZAmplType.AmplmV, ePstatZAmplType.AmplmA]);
            // Amplitudes are held in mV and mA for display. Config stores them divided by 1000 and
            // RunStart converts them the same way, so a 10 mV setting is sent as 0.01 V.
            AmplmV = new Param.ParamF(10, "Ampl V", "", "Amplitude (mV)", "", 0.1, ">=",1000, "<=");
            AmplmA = new Param.ParamF(10, "Ampl A", "", "Amplitude (mA)", "", 0.001, ">=", 1000, "<=");
            RangeV1 = new Param.ParamC(eFraRange.Auto50mVMinimum, "Range V1", "", "V1 Range", "",
                ["Auto: 50 mV Min", "Auto: 500 mV Min", "Fixed: 50 mV", "Fixed: 500 mV", "Fixed: 5 V"],
                [eFraRange.Auto50mVMinimum, eFraRange.Auto500mVMinimum, eFraRange.Fixed50mV, eFraRange.Fixed500mV, eFraRange.Fixed5V]);
            RangeV2 = new Param.ParamC(eFraRange.Auto50mVMinimum, "Range V2", "", "V2 Range", "",
                ["Auto: 50 mV Min", "Auto: 500 mV Min", "Fixed: 50 mV", "Fixed: 500 mV", "Fixed: 5 V"],
                [eFraRange.Auto50mVMinimum, eFraRange.Auto500mVMinimum, eFraRange.Fixed50mV, eFraRange.Fixed500mV, eFraRange.Fixed5V]);

            LinLogType = new Param.ParamC(eZSweepType.Logarithmic, "LinLog Type", "", "Sweep Type", "",
                ["Linear", "Logarithmic", "Freq. List"],
                [eZSweepType.Linear, eZSweepType.Logarithmic, eZSweepType.List]);
            LinearType = new Param.ParamC(eZLinearType.HertzPerStep, "Linear Type", "", "", "",
                ["Hertz Per Step", "Steps Per Sweep"],
                [eZLinearType.HertzPerStep, eZLinearType.StepsPerSweep]);
            LinearInterval = new Param.ParamF(1, "Linear Interval", "", "Linear Interval", "", 0.001, ">=", 10000, "<=");
            LogType = new Param.ParamC(eZLogType.StepsPerDecade, "Log Type", "", "", "",
                ["Steps/Decade", "Steps/Octave", "Steps/Sweep", "Ratio"],
                [eZLogType.StepsPerDecade, eZLogType.StepsPerOctave, eZLogType.StepsPerSweep, eZLogType.Ratio]);
            LogInterval = new Param.ParamF(10, "Log Interval", "", "Log Interval", "", 1, ">=", 1000, "<=");
            // Both frequency limits come from the instrument's PstatZFreq information, so the
            // allowed range follows the connected hardware.
            FreqInit = new Param.ParamF(1000, "Freq Initial", "", "Initial Frequency (Hz)", "",
                Models.InstrInfo.GetInstance.PstatZFreq);
            FreqFinal = new Param.ParamF(0.1, "Freq Final", "", "Final Frequency (Hz)", "",
                Models.InstrInfo.GetInstance.PstatZFreq);
            FreqListText = new Param.ParamS("", "Freq List Text", "", "Frequency List Text", "");
            // Sets the list count bounds to 0 through 100.
            objFreqCnt = new Param.ParamI(0, "Freq List", "", "Frequency List", "", 0, ">=", 100, "<=");
            lstFrq = new List<double>();

            DialogResult = false;
        }

        /// <summary>
        /// Builds each Param from the matching one on prev, then copies lstFrq value by value into
        /// a new list, so the two instances never share one list object.
        /// </summary>
        public ExpPstatZFreq_DVM(ExpPstatZFreq_DVM prev) : base(prev)
        {
            IntegSeconds = new Param.ParamF(prev.IntegSeconds);
            IntegCycles = new Param.ParamI(prev.IntegCycles);
            RangeI = new Param.ParamC(prev.RangeI);
            Bandwidth = new Param.ParamC(prev.Bandwidth);
            AmplType = new Param.ParamC(prev.AmplType);
            AmplmV = new Param.ParamF(prev.AmplmV);
            AmplmA = new Param.ParamF(prev.AmplmA);
            RangeV1 = new Param.ParamC(prev.RangeV1);
            RangeV2 = new Param.ParamC(prev.RangeV2);
            LinLogType = new Param.ParamC(prev.LinLogType);
            LinearType = new Param.ParamC(prev.LinearType);
            LinearInterval = new Param.ParamF(prev.LinearInterval);
            LogType = new Param.ParamC(prev.LogType);
            LogInterval = new Param.ParamF(prev.LogInterval);
            FreqInit = new Param.ParamF(prev.FreqInit);
            FreqFinal = new Param.ParamF(prev.FreqFinal);
            FreqListText = new Param.ParamS(prev.FreqListText);
            objFreqCnt = new Param.ParamI(prev.objFreqCnt);
            lstFrq = new List<double>();
            foreach (double d in prev.lstFrq)
                lstFrq.Add(d);
        }

        /// <summary>
        /// Only a list sweep needs this check, and any other sweep type passes at once. For a list
        /// sweep the text is split on CRLF, empty lines are dropped, and only values that parse are
        /// kept in lstFrq. The text is rewritten with just those values, one per line. For example,
        /// "100\r\nabc\r\n\r\n5" gives lstFrq [100, 5], text "100\r\n5\r\n", count 2, and returns
        /// false because "abc" failed to parse.
        /// </summary>
        public override bool ExtraValidation(object? o = null)
        {
            bool ret = true;

            if ((eZSweepType)LinLogType.Value != eZSweepType.List)
                return true;

            // The count and list are cleared first, so every failure path leaves them matching
            // whatever was parsed, even when nothing was.
            objFreqCnt.Value = 0;
            lstFrq.Clear();
            if (FreqListText.Value.Length > 0)
            {
                bool bbad = false;
                string s = "";
                foreach (string str in FreqListText.Value.Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                    if (double.TryParse(str, out double d))
                    {
                        lstFrq.Add(d);
                        s += $"{d}\r\n";
                    }
                    else
                        bbad = true;
                FreqListText.Value = s;
                objFreqCnt.Value = lstFrq.Count;
                // Failure covers a bad line and also text made only of line breaks, which parses
                // to nothing. In both cases the user sees the corrected text.
                if (bbad || (lstFrq.Count == 0))
                {
                    WarnBox("One or more values were invalid and have been corrected", "User Entry Validation");
                    ret = false;
                }
            }
            else
            {
                WarnBox("You must enter at least one valid frequency value.", "User Entry Validation");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Each read passes the current value as the default, so a key missing from the section
        /// leaves that setting unchanged. Enum settings are cast so the reader gets the enum type.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            IntegSeconds.Value = aCfg.Read(IntegSeconds.Value, aSection, IntegSeconds.NameSave);
            IntegCycles.Value = aCfg.Read(IntegCycles.Value, aSection, IntegCycles.NameSave);
            RangeI.Value = aCfg.Read((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
            Bandwidth.Value = aCfg.Read((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);
            AmplType.Value = aCfg.Read((ePstatZAmplType)AmplType.Value, aSection, AmplType.NameSave);
            // Amplitudes are stored in amps and volts. The default is divided by 1000 going in and
            // the result is multiplied by 1000 coming out, so a stored 0.01 becomes 10.
            AmplmA.Value = aCfg.Read(AmplmA.Value / 1000.0, aSection, AmplmA.NameSave) * 1000.0;
            AmplmV.Value = aCfg.Read(AmplmV.Value / 1000.0, aSection, AmplmV.NameSave) * 1000.0;
            RangeV1.Value = aCfg.Read((eFraRange)RangeV1.Value, aSection, RangeV1.NameSave);
            RangeV2.Value = aCfg.Read((eFraRange)RangeV2.Value, aSection, RangeV2.NameSave);
            LinLogType.Value = aCfg.Read((eZSweepType)LinLogType.Value, aSection, LinLogType.NameSave);
            LinearType.Value = aCfg.Read((eZLinearType)LinearType.Value, aSection, LinearType.NameSave);
            LinearInterval.Value = aCfg.Read(LinearInterval.Value, aSection, LinearInterval.NameSave);
            LogType.Value = aCfg.Read((eZLogType)LogType.Value, aSection, LogType.NameSave);
            LogInterval.Value = aCfg.Read(LogInterval.Value, aSection, LogInterval.NameSave);
            FreqInit.Value = aCfg.Read(FreqInit.Value, aSection, FreqInit.NameSave);
            FreqFinal.Value = aCfg.Read(FreqFinal.Value, aSection, FreqFinal.NameSave);
            // The stored count decides how many Freq keys are read. The keys start at 1, matching
            // SaveToConfig.
            objFreqCnt.Value = aCfg.Read(objFreqCnt.Value, aSection, objFreqCnt.NameSave);
            FreqListText.Value = "";
            for (int i = 0; i < objFreqCnt.Value; i++)
            {
                string str = "";
                str = aCfg.Read(str, aSection, $"Freq{i + 1}");
                FreqListText.Value += str + "\r\n";
                // double.Parse throws on a value it cannot parse, including an empty string. Each
                // value is added to the end of lstFrq as it is read.
                lstFrq.Add(double.Parse(str));
            }
        }

        /// <summary>
        /// Mirrors LoadFromConfig key for key and applies the same divide-by-1000 unit rule to the
        /// amplitudes.
        /// </summary>
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(IntegSeconds.Value, aSection, IntegSeconds.NameSave);
            aCfg.Write(IntegCycles.Value, aSection, IntegCycles.NameSave);
            aCfg.Write((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
            aCfg.Write((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);
            aCfg.Write((ePstatZAmplType)AmplType.Value, aSection, AmplType.NameSave);
            aCfg.Write(AmplmA.Value / 1000.0, aSection, AmplmA.NameSave);
            aCfg.Write(AmplmV.Value / 1000.0, aSection, AmplmV.NameSave);
            aCfg.Write((eFraRange)RangeV1.Value, aSection, RangeV1.NameSave);
            aCfg.Write((eFraRange)RangeV2.Value, aSection, RangeV2.NameSave);
            aCfg.Write((eZSweepType)LinLogType.Value, aSection, LinLogType.NameSave);
            aCfg.Write((eZLinearType)LinearType.Value, aSection, LinearType.NameSave);
            aCfg.Write(LinearInterval.Value, aSection, LinearInterval.NameSave);
            aCfg.Write((eZLogType)LogType.Value, aSection, LogType.NameSave);
            aCfg.Write(LogInterval.Value, aSection, LogInterval.NameSave);
            aCfg.Write(FreqInit.Value, aSection, FreqInit.NameSave);
            aCfg.Write(FreqFinal.Value, aSection, FreqFinal.NameSave);
            // The count is taken again from lstFrq before writing, so the stored count always
            // equals the number of Freq keys written below.
            objFreqCnt.Value = lstFrq.Count;
            aCfg.Write(objFreqCnt.Value, aSection, objFreqCnt.NameSave);
            for (int i = 0; i < lstFrq.Count; i++)
                aCfg.Write(lstFrq[i], aSection, $"Freq{i + 1}");
        }

        /// <summary>
        /// Joins the sweep, amplitude and integration parts in that order. With the defaults the
        /// middle reads "Log 10 Steps/Decade; 1000 0.1 Hz; RMS 10 mV; 0.5 Sec 3 Cyc". If no case
        /// matches a Value, that part stays empty.
        /// </summary>
        public override string GetDescription
        {
            get
            {
                string sa1 = "", sa2, sa3;

                switch (AmplType.Value)
                {
                    case ePstatZAmplType.AmplmV:
                        sa1 = $"RMS {AmplmV.Value} mV";
                        break;
                    case ePstatZAmplType.AmplmA:
                        sa1 = $"RMS {AmplmA.Value} mA";
                        break;
                    case eZAmplType.Percent:
                        sa1 = "Percent not supported";
                        break;
                }
                sa2 = $"{IntegSeconds.Value} Sec {IntegCycles.Value} Cyc";
                sa3 = "";
                switch (LinLogType.Value)
                {
                    case eZSweepType.Linear:
                        switch (LinearType.Value)
                        {
                            case eZLinearType.HertzPerStep:
                                sa3 = $"Linear {LinearInterval.Value} Hz/Step";
                                break;
                            case eZLinearType.StepsPerSweep:
                                sa3 = $"Linear {LinearInterval.Value} Steps/Sweep";
                                break;
                        }
                        // The linear form puts "; " between the two frequencies, while the
                        // logarithmic form below uses a space.
                        sa3 += $"; {FreqInit.Value}; {FreqFinal.Value} Hz";
                        break;
                    case eZSweepType.Logarithmic:
                        switch (LogType.Value)
                        {
                            case eZLogType.StepsPerDecade:
                                sa3 = $"Log {LogInterval.Value} Steps/Decade";
                                break;
                            case eZLogType.StepsPerOctave:
                                sa3 = $"Log {LogInterval.Value} Steps/Octave";
                                break;
                            case eZLogType.StepsPerSweep:
                                sa3 = $"Log {LogInterval.Value} Steps/Sweep";
                                break;
                            case eZLogType.Ratio:
                                sa3 = $"Log {LogInterval.Value} Ratio";
                                break;
                        }
                        sa3 += $"; {FreqInit.Value} {FreqFinal.Value} Hz";
                        break;
                    case eZSweepType.List:
                        sa3 = $"List: {objFreqCnt.Value} Points";
                        break;
                }

                return $"{base.GetDescription}; {sa3}; {sa1}; {sa2}; {DataFileH.GetDescription()}";
            }
        }

        /// <summary>
        /// A positive estimate from the base class is used as it is. Otherwise the time is guessed
        /// from the lowest frequency in the sweep, since that point is the slowest. For example,
        /// one enabled measurement with a final frequency of 0.1 Hz gives 30 / 0.1 = 300 seconds.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long l = base.DurationEstimateS(aPrevE, expFRA);
            if (l > 0)
                return l;

            double d2 = 1000; // Frequency dependant so guess

            switch (LinLogType.Value)
            {
                case eZSweepType.Linear:
                case eZSweepType.Logarithmic:
                    d2 = FreqInit.Value;
                    if (FreqFinal.Value < d2)
                        d2 = FreqFinal.Value;
                    break;
                case eZSweepType.List:
                    // Starting high means any list entry replaces it. An empty lstFrq leaves
                    // 1000000, which gives an estimate of 0 seconds.
                    d2 = 1000000;
                    foreach (double d in lstFrq)
                        if (d < d2)
                            d2 = d;
                    break;
            }

            // Counts the FRA measurements enabled on expFRA: whole, reference 1 and reference 2.
            // Each one adds 30 cycles' worth of time at the lowest frequency, and the result is
            // cut to whole seconds.
            int i = 0;
            if (expFRA.MeasureWhole.Value)
                i++;
            if (expFRA.MeasureRef1.Value)
                i++;
            if (expFRA.MeasureRef2.Value)
                i++;
            l = (long)(((i * 30) / d2));
            return l;
        }

        public override string CreateHeader(AcquireRunState aRunState)
        {
            string str = base.CreateHeader(aRunState) + "Begin Experiment:\r\n";
            str += $"Ampl Amps: {ampl}\r\n";
            str += "End Experiment:\r\n";
            return str;
        }

        /// <summary>
        /// Without the FRA the step raises an alarm and notification, then moves on with nothing
        /// programmed. Otherwise the channel is cleared and set up, the sweep table is built, and
        /// sweep mode is started before the base run start.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            if (!IIO.EnablePstatFra)
            {
                aStatus.AlarmSources |= JalteMex.S890.E_AlarmSources.FRAMissing;
                aStatus.AlarmActions |= JalteMex.S890.E_AlarmActions.Notify;
                return eGoto.NextStep;
            }

            aRunState.torvavo890.Set885Clear();
            aRunState.torvavo890.Set885Pstat(
                Convert.ToInt32(RangeI.Value), Convert.ToInt32(Bandwidth.Value),
                0, 0); // No area factor or molar factors for an FRA

            // Voltage amplitude selects potential control with a static potential step. Current
            // amplitude selects a static current step with current control. In both cases ampl is
            // set to the amplitude in volts or amps.
            if ((ePstatZAmplType)AmplType.Value == ePstatZAmplType.AmplmV)
            {
                aRunState.ControlMode = E_ControlMode.Potential;
                ampl = AmplmV.Value / 1000.0; // Convert mV into Volts
                // Standard steps take 0.1 seconds and are continued until an FRA action occurs
                aRunState.torvavo890.Set885AddPStatic(0,
                    2, 24 * 3600, 0.1, 0,
                    0, 0, 0, 0,
                    0, 0); // //WE and CE start and stop are not used in FRA
            }
            else
            {
                aRunState.torvavo890.Set885AddGStatic(0,
                    1, 24 * 3600, 0.1, 0,
                    0, 0, 0, 0,
                    0, 0); // //WE and CE start and stop are not used in FRA

                ampl = AmplmA.Value / 1000.0; // Convert mA into Amps
                aRunState.ControlMode = E_ControlMode.Current;
            }

            // The table is cleared first, so the points added below are the only ones in this
            // run's sweep.
            aRunState.torvavo890.Set880_885SweepClear();
            switch ((eZSweepType)LinLogType.Value)
            {
                // Linear sweeps add a fixed step until they reach the final frequency. For
                // example, initial 10, final 50 and 10 Hz per step give 10, 20, 30, 40, 50. With a
                // final of 45 the step past 40 is clamped, giving 10, 20, 30, 40, 45.
                case eZSweepType.Linear:
                    double d = FreqInit.Value;
                    double d2 = 1;
                    switch ((eZLinearType)LinearType.Value)
                    {
                        case eZLinearType.HertzPerStep:
                            d2 = LinearInterval.Value;
                            break;
                        case eZLinearType.StepsPerSweep:
                            // Steps Per Sweep counts intervals, not points: a span of 40 Hz with
                            // an interval of 4 gives a 10 Hz step and 5 points.
                            d2 = Math.Abs(FreqFinal.Value - FreqInit.Value) / LinearInterval.Value;
                            break;
                    }
                    // A step larger than the span is cut to the span, so a single step reaches the
                    // final frequency.
                    if (d2 > Math.Abs(FreqFinal.Value - FreqInit.Value))
                        d2 = Math.Abs(FreqFinal.Value - FreqInit.Value);
                    // Equal initial and final frequencies give a zero span, and a step of 1 keeps
                    // the step non-zero. The first point is then the final frequency, so the sweep
                    // ends after that single point.
                    if (d2 == 0) d2 = 1; // Avoid infinate loop
                    // The step is negated for a falling sweep, so the same loop counts down.
                    if (FreqFinal.Value < FreqInit.Value)
                        d2 = -d2;
                    while (true)
                    {
                        aRunState.torvavo890.Set880_885SweepAdd(d,
                            Convert.ToInt32(AmplType.Value), ampl,
                            IntegSeconds.Value, IntegCycles.Value,
                            Convert.ToInt32(RangeV1.Value), Convert.ToInt32(RangeV2.Value));
                        if (d == FreqFinal.Value) break; // The final frequency has been added
                        // d3 lies one hundredth of a step short of the final frequency (past it,
                        // for a falling sweep). A point that is already that close stops the loop,
                        // so a near duplicate of the final point is not added.
                        double d3 = FreqFinal.Value - (d2 / 100.0);
                        if (FreqFinal.Value > FreqInit.Value)
                        {
                            if (d > d3) break;
                        }
                        else
                        {
                            if (d < d3) break;
                        }
                        d += d2;
                        if (FreqFinal.Value > FreqInit.Value)
                        {
                            if (d > FreqFinal.Value) d = FreqFinal.Value; // Make sure last point is exactly right
                        }
                        else
                        {
                            if (d < FreqFinal.Value) d = FreqFinal.Value; // Make sure last point is exactly right
                        }
                    }
                    break;
                // Logarithmic sweeps multiply by a fixed ratio. Ten steps per decade gives
                // 10^(1/10), about 1.2589. Ten steps per octave gives 2^(1/10).
                case eZSweepType.Logarithmic:
                    d = FreqInit.Value;
                    d2 = 1;
                    switch ((eZLogType)LogType.Value)
                    {
                        case eZLogType.StepsPerDecade:
                            d2 = Math.Pow(10, 1.0 / LogInterval.Value);
                            break;
                        case eZLogType.StepsPerOctave:
                            d2 = Math.Pow(2, 1.0 / LogInterval.Value);
                            break;
                        case eZLogType.StepsPerSweep:
                            // d4 is the span ratio taken as at least 1. Five steps from 1000 Hz to
                            // 0.1 Hz give d4 = 10000 over 4 intervals, a ratio of 10, and after
                            // inversion the points 1000, 100, 10, 1, 0.1.
                            double d4 = FreqFinal.Value / FreqInit.Value;
                            if (d4 < 1) d4 = 1 / d4;
                            d2 = LogInterval.Value;
                            if (d2 > 1) d2 += -1; // If more than one add 1 since after first gets the same result.
                            d2 = Math.Pow(d4, 1.0 / d2);
                            break;
                        // The interval is used directly as the multiplier. Its lower bound of 1
                        // reaches the replacement rule below.
                        case eZLogType.Ratio:
                            d2 = LogInterval.Value;
                            break;
                    }
                    // A ratio of 1 or below would never reach the end, so it is replaced by the
                    // whole span ratio and the sweep steps straight to the final frequency.
                    if (d2 <= 1)
                        d2 = Math.Max(FreqFinal.Value / FreqInit.Value, FreqInit.Value / FreqFinal.Value); // Avoid infinate loop
                    // The ratio is inverted for a falling sweep, so multiplying lowers the
                    // frequency.
                    if (FreqFinal.Value < FreqInit.Value)
                        d2 = 1 / d2;
                    while (true)
                    {
                        aRunState.torvavo890.Set880_885SweepAdd(d,
                            Convert.ToInt32(AmplType.Value), ampl,
                            IntegSeconds.Value, IntegCycles.Value,
                            Convert.ToInt32(RangeV1.Value), Convert.ToInt32(RangeV2.Value));
                        if (d == FreqFinal.Value) break; // The final frequency has been added
                        // The stop margin depends on the ratio. A rising ratio of 10 puts d3 at
                        // 0.9991 of the final frequency, and a falling ratio of 0.1 puts it at
                        // 1.009. A point within that margin ends the sweep instead of adding an
                        // almost equal extra point.
                        double d3 = FreqFinal.Value * ((999.0 + (1.0 / d2)) / 1000.0);
                        if (FreqFinal.Value > FreqInit.Value)
                        {
                            if (d > d3) break;
                        }
                        else
                        {
                            if (d < d3) break;
                        }
                        // Multiplying can overshoot, so the next lines clamp to the final
                        // frequency. The next pass then adds that exact value and stops on the
                        // equality check.
                        d *= d2;
                        if (FreqFinal.Value > FreqInit.Value)
                        {
                            if (d > FreqFinal.Value) d = FreqFinal.Value; // Make sure last point is exactly right
                        }
                        else
                        {
                            if (d < FreqFinal.Value) d = FreqFinal.Value; // Make sure last point is exactly right
                        }
                    }
                    break;
                case eZSweepType.List:
                    // List points are added in entry order with the same amplitude, integration
                    // and range settings as computed sweeps. An empty lstFrq adds no points.
                    foreach (double d5 in lstFrq)
                        aRunState.torvavo890.Set880_885SweepAdd(d5,
                            Convert.ToInt32(AmplType.Value), ampl,
                            IntegSeconds.Value, IntegCycles.Value,
                            Convert.ToInt32(RangeV1.Value), Convert.ToInt32(RangeV2.Value));
                    break;
            }
            // What rate to measure?
            aRunState.torvavo890.SetMeasRate(0.1, 0.1, (int)eDurationUnits.Seconds,
                0, false, false, 10); // Not using SoC and PSS features.

            // The power supply is turned off and the potentiostat on before sweep mode 1 starts
            // the table. The live point and the shared FRA list are then cleared, so RunSave plots
            // only this run's points.
            RunPSOn(aStatus, aRunState, false);
            ExpItem.RunPstatOn(aStatus, aRunState, true);
            aRunState.torvavo890.Set880_885SweepMode(1);
            aRunState.FraLive.Clear();
            IIO.PstatFraDataList.Clear();
            return base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
        }

        /// <summary>
        /// Sweep mode is turned off before the table is cleared, and the potentiostat stop step
        /// follows, before the base stop runs.
        /// </summary>
        public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
        {
            // Pstat FRA special handling
            aRunState.torvavo890.Set880_885SweepMode(0);
            aRunState.torvavo890.Set880_885SweepClear();
            RunPstatStopStep(aRunState);

            return base.RunStop(aStatus, aPoint, ref aRunState);
        }
        /// <summary>
        /// The base save runs first, and its raw sample points are then dropped from aDataList.
        /// Only finished sweep points become data here, one saved row per call at most. The status
        /// array decides whether a sweep point is ready.
        /// </summary>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState,
            ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto egRet = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            aDataList.Clear();     // Ditch the unwanted sample pnts

            double[] sa = aRunState.torvavo890.Get880_885Status();
            if (sa[8] > 0) // 880_885SweepALL
            {
                // A zero here sets the return to NextStep, but the point is still read, plotted
                // and saved below.
                if (sa[7] == 0) // 880_885SweepROAVD - point no longer valid
                    egRet = eGoto.NextStep;

                double[] d = aRunState.torvavo890.Get880_885SweepPoint();
                aRunState.FraLive.Freq = d[2];                  // 880_885SweepFreq
                aRunState.FraLive.Ampl = d[3];                  // 880_885SweepAppliedAmpl
                // Pol takes the run state's current reading, not a value from the sweep point.
                aRunState.FraLive.Pol = aRunState.I;            // Actually average results
                // Time is counted in seconds from the start of the run, not from the start of the
                // sweep point.
                aRunState.FraLive.TimeS = (aPoint.TimeMS - runStartMS) / 1000.0;

                aRunState.FraLive.Za = d[8];        // 880_885SweepZ3A
                aRunState.FraLive.Zb = d[9];        // 880_885SweepZ3B
                aRunState.FraLive.ZRef1a = d[16];   // 880_885SweepRef1Z3A
                aRunState.FraLive.ZRef1b = d[17];   // 880_885SweepRef1Z3B
                aRunState.FraLive.ZRef2a = d[24];   // 880_885SweepRef2Z3A
                aRunState.FraLive.ZRef2b = d[25];   // 880_885SweepRef2Z3B

                if (d[28] == 1) // 880_885SweepV1Overload
                    aRunState.FRAOverloadV1 = true;
                if (d[29] == 1) // 880_885SweepV2Overload
                    aRunState.FRAOverloadV2 = true;

                // Magnitude is the length of the (Za, Zb) vector. Atan alone gives -90 to 90
                // degrees, so a negative Za moves the angle into the right quadrant. For example,
                // Za = -1 and Zb = -1 give 45 - 180 = -135. Za = 0 leaves the angle at 0.
                aRunState.FraLive.Mag = Math.Sqrt(Math.Pow(aRunState.FraLive.Za, 2) + Math.Pow(aRunState.FraLive.Zb, 2));
                aRunState.FraLive.Angle = 0;
                if (aRunState.FraLive.Za != 0)
                    aRunState.FraLive.Angle = MathUtils.RadtoDeg(Math.Atan(aRunState.FraLive.Zb / aRunState.FraLive.Za));
                if ((aRunState.FraLive.Za < 0) && (aRunState.FraLive.Zb < 0))
                    aRunState.FraLive.Angle += -180;
                if ((aRunState.FraLive.Za < 0) && (aRunState.FraLive.Zb > 0))
                    aRunState.FraLive.Angle += 180;

                // This goes to an ArrayList for the Nyquist Plot and to a file separately
                FraDataPoint fp = new(aRunState.FraLive);        // Make a copy to save in the ArrayList
                // The copy goes into the shared list, and the list's last entry is passed to the
                // plot. Its 1-based position serves as both point indices.
                IIO.PstatFraDataList.Add(fp);
                fp = IIO.PstatFraDataList.Last();
                IIO.zView.SetPoint(ZViewIPC.eZShares.ePlot, IIO.PstatFraDataList.Count, IIO.PstatFraDataList.Count,
                    fp.Range, fp.Error, fp.Freq, fp.Ampl, fp.Pol, fp.TimeS, fp.Za, fp.Zb, 0);

                // Creates PstatPoint objects until the data is valid and no buffered points
                // remain, so ppt ends up as the newest reading and older buffered samples are
                // discarded.
                PstatPoint ppt;
                do
                {
                    ppt = new(aRunState);
                } while (!RunPstatDataValid || (ppt.PointsAvialable > 0));

                ppt.tMS = aPoint.TimeMS;
                ppt.tS = ppt.tMS / 1000;
                DataPoint ptzfsave = ppt.PstatPointToDataPoint(aPoint);
                // The FRA results are written into fixed DataArray slots of the saved row: 91 for
                // frequency and 93 to 100 for the impedance parts, magnitude and angle. Slot 92 is
                // not written here.
                ptzfsave.DataArray[91] = aRunState.FraLive.Freq;
                ptzfsave.DataArray[93] = aRunState.FraLive.Za;
                ptzfsave.DataArray[94] = aRunState.FraLive.Zb;
                ptzfsave.DataArray[95] = aRunState.FraLive.Mag;
                ptzfsave.DataArray[96] = aRunState.FraLive.Angle;
                ptzfsave.DataArray[97] = aRunState.FraLive.ZRef1a;
                ptzfsave.DataArray[98] = aRunState.FraLive.ZRef1b;
                ptzfsave.DataArray[99] = aRunState.FraLive.ZRef2a;
                ptzfsave.DataArray[100] = aRunState.FraLive.ZRef2b;
                aSaveList.Add(ptzfsave);
            }

            // The point number advances by the full size of aSaveList, which includes anything
            // base.RunSave added as well as the FRA row added here.
            runPointNo += aSaveList.Count;
            return egRet;
        }
    }
}
