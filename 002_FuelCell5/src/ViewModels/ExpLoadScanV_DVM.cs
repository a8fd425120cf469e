/*
 * Holds the settings of a stepped potential scan and drives that scan during acquisition. The scan
 * runs from a start potential, through up to two optional vertices, to a final potential. Each of
 * these is an absolute value or an offset from the open circuit, previous or initial potential.
 * The settings are generated observable properties that LoadFromConfig and SaveToConfig persist,
 * GetDescription summarises and DurationEstimateS turns into a time estimate. At run time RunStart
 * turns them into a queue of segments and sets the first setpoint; each RunSave call then decides
 * whether to save a point and, if it does, moves the setpoint one step along the head segment,
 * dropping finished segments until the last one ends the step.
 */
using CommunityToolkit.Mvvm.ComponentModel;



using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

using FuelCell5.Models;
using FuelCell5.ViewModels;
using System.Diagnostics.Tracing;

namespace FuelCell5.ViewModels
{
    public partial class ExpLoadScanV_DVM : ExpItem
    {
        /// <summary>
        /// The [ObservableProperty] attribute on each field below makes the CommunityToolkit
        /// generator emit a public property with change notification (Pol1 for pol1 and so on), and
        /// the methods here work through those properties. Pol1 is the start of the scan and also
        /// the base that any later vertex of type Initial is added to.
        /// </summary>
        [ObservableProperty]
        private ParamF pol1;

        [ObservableProperty]
        private ParamC pol1Type;

        /// <summary>
        /// Pol2 and Pol3 are optional vertices: they enter the scan, the estimate and the
        /// description only while their matching Use flag is true. Pol4 always ends the final
        /// segment.
        /// </summary>
        [ObservableProperty]
        private ParamF pol2;

        [ObservableProperty]
        private ParamC pol2Type;

        [ObservableProperty]
        private ParamB pol2Use;

        [ObservableProperty]
        private ParamF pol3;

        [ObservableProperty]
        private ParamC pol3Type;

        [ObservableProperty]
        private ParamB pol3Use;

        [ObservableProperty]
        private ParamF pol4;

        [ObservableProperty]
        private ParamC pol4Type;

        [ObservableProperty]
        private ParamC rangeI;

        [ObservableProperty]
        private ParamF duration;

        [ObservableProperty]
        private ParamC durationType;

        [ObservableProperty]
        private ParamC scanType;

        [ObservableProperty]
        private ParamF polDeltaLinear;

        [ObservableProperty]
        private ParamI polDeltaLog;

        /// <summary>
        /// The three slope fields feed the settle check in RunSave: once per SlopeDeltaTime seconds
        /// the mean of data channel 1 is compared with the previous mean, and a change below
        /// SlopeDeltaPol percent saves the point early.
        /// </summary>
        [ObservableProperty]
        private ParamF slopeDeltaPol; //for di/dt checking
        [ObservableProperty]
        private ParamF slopeDeltaTime; //for di/dt checking
        [ObservableProperty]
        private ParamB slopeDeltaUse; //for di/dt checking

        /// <summary>
        /// EType picks whether the setpoint walked by the scan is aRunState.E (E) or aRunState.EiR
        /// (E Comp.), and which of the two RunStart reads as the starting reference.
        /// </summary>
        [ObservableProperty]
        private ParamC eType;
        /// <summary>
        /// On every saved point, TermType compares data channel 1 of the newest point with TermPol:
        /// Reverse ends the current segment early and Terminate ends the whole step.
        /// </summary>
        [ObservableProperty]
        private ParamC termType;
        [ObservableProperty]
        private ParamF termPol;
        [ObservableProperty]
        private bool isScanC;
        [ObservableProperty]
        private bool showIRange;


        /// <summary>
        /// Builds a scan with defaults: start at 0 V absolute, vertex 1 at 0.5 V absolute but
        /// switched off, vertex 2 and the final potential at 0 V relative to the initial potential,
        /// 60 s per 0.1 V step, and no termination. Potential and termination-current limits come
        /// from the instrument's load-rate ranges.
        /// </summary>
        public ExpLoadScanV_DVM() : base("Scan V")
        {
            PolDeltaLog = new ParamI(0, "", "", "", "", 0, ">=", 0, "<=");
            IsScanC = false;
            ShowIRange = true;
            ExpType = eExpType.ScanV;

            ParamLimits<double> paramLimitsI = InstrInfo.GetInstance.LoadRateI;
            ParamLimits<double> paramLimitsE = InstrInfo.GetInstance.LoadRateENeg;

            string[] PolTypeText = { "Absolute", "vs. Open Circuit", "vs. Previous", "vs. Initial" };
            Enum[] PolTypeEnums = { eVoltagePolType.Ref, eVoltagePolType.OC, eVoltagePolType.Prev, eVoltagePolType.Initial };
            Pol1 = new ParamF(0, "Pol1", "Volts", "Initial Potential (Volts)", "Potential to be applied", paramLimitsE);
            // Pol1Type gets only the first three entries (the range 0..3 leaves out index 3), so
            // the start potential cannot be set relative to itself ("vs. Initial").
            Pol1Type = new ParamC(eVoltagePolType.Ref, "Pol1 type", "", "", "Selects how the applied potential is calculated", PolTypeText[0..3], PolTypeEnums[0..3]);
            Pol2 = new ParamF(0.5, "Pol2", "Volts", "Vertex Potential #1 (Volts)", "Potential to be applied", paramLimitsE);
            Pol2Type = new ParamC(eVoltagePolType.Ref, "Pol2 type", "", "", "Selects how the applied potential is calculated", PolTypeText, PolTypeEnums);
            Pol2Use = new ParamB(false, "Pol2 Use", "", "Use", "Include this vertex in the scan waveform");
            Pol3 = new ParamF(0, "Pol3", "Volts", "Vertex Potential #2 (Volts)", "Potential to be applied", paramLimitsE);
            Pol3Type = new ParamC(eVoltagePolType.Initial, "Pol3 type", "", "", "Selects how the applied potential is calculated", PolTypeText, PolTypeEnums);
            Pol3Use = new ParamB(false, "Pol3 Use", "", "Use", "Include this vertex in the scan waveform");
            Pol4 = new ParamF(0, "Pol4", "Volts", "Final Potential (Volts)", "Potential to be applied", paramLimitsE);
            Pol4Type = new ParamC(eVoltagePolType.Initial, "Pol4 type", "", "", "Selects how the applied potential is calculated", PolTypeText, PolTypeEnums);

            // Duration is the time spent on each step before the next point is saved; DurationType
            // gives its units.
            Duration = new ParamF(60, "Duration", "Duration", "Duration", "Time per step", 0.001, ">=", 1E6, "<=");
            DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "",
                new string[] { "Seconds", "Minutes", "Hours" }, new Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });

            ScanType = new ParamC(eScanLinLog.Lin, "Scan Type", "", "Scan Type", "", new string[] { "Linear", "Logarithmic" }, new Enum[] { eScanLinLog.Lin, eScanLinLog.Log });
            PolDeltaLinear = new ParamF(0.1, "Pol Delta Linear", "", "Volts/Point", "Voltage step size", 0.001, ">=", 100, "<=");
            SlopeDeltaPol = new ParamF(2.0, "Slope Delta Pol", "", "di (%)", "", 0.001, ">=", 100.0, "<=");
            SlopeDeltaTime = new ParamF(10.0, "Slope Delta Time", "", "dt (Seconds)", "", 10, ">=", 1E6, "<=");
            SlopeDeltaUse = new ParamB(false, "Slope Delta Use", "", "Use di/dt", "");

            EType = new ParamC(eVoltageEType.Ref, "E Type", "", "E Type", "Selects if iR compensated voltage is controlled", new string[] { "E", "E Comp." }, new Enum[] { eVoltageEType.Ref, eVoltageEType.Comp });
            TermType = new ParamC(eScanTerm.None, "Terminate Type", "", "Termination Type", "Reverse scan to final potential or terminate scan when current is exceeded",
                new string[] { "None", "Reverse Scan", "Terminate Scan" }, new Enum[] { eScanTerm.None, eScanTerm.Reverse, eScanTerm.Terminate });
            TermPol = new ParamF(0.3, "Terminate Pol", "", "when Current > (Amps)", "Termination/reversal current", paramLimitsI);
            RangeI = new ParamC(eRangeI.NoChange, "Current Range", "Range", "I Range", "Select the current range for this experiment", IIO.LoadRateIComboText(), IIO.LoadRateIComboEnum());

        }
        /// <summary>
        /// Copy constructor: each parameter is rebuilt from prev through its own copy constructor,
        /// so the new item holds its own parameter objects; the two display flags are set to the
        /// constructor defaults rather than copied.
        /// </summary>
        public ExpLoadScanV_DVM(ExpLoadScanV_DVM prev) : base(prev)
        {
            IsScanC = false;
            ShowIRange = true;
            Pol1 = new ParamF(prev.Pol1);
            Pol1Type = new ParamC(prev.Pol1Type);
            Pol2 = new ParamF(prev.Pol2);
            Pol2Type = new ParamC(prev.Pol2Type);
            Pol2Use = new ParamB(prev.Pol2Use);
            Pol3 = new ParamF(prev.Pol3);
            Pol3Type = new ParamC(prev.Pol3Type);
            Pol3Use = new ParamB(prev.Pol3Use);
            Pol4 = new ParamF(prev.Pol4);
            Pol4Type = new ParamC(prev.Pol4Type);
            Duration = new ParamF(prev.Duration);
            DurationType = new ParamC(prev.DurationType);
            ScanType = new ParamC(prev.ScanType);
            PolDeltaLinear = new ParamF(prev.PolDeltaLinear);
            PolDeltaLog = new ParamI(prev.PolDeltaLog);
            SlopeDeltaPol = new ParamF(prev.SlopeDeltaPol);
            SlopeDeltaTime = new ParamF(prev.SlopeDeltaTime);
            SlopeDeltaUse = new ParamB(prev.SlopeDeltaUse);
            EType = new ParamC(prev.EType);
            TermType = new ParamC(prev.TermType);
            TermPol = new ParamF(prev.TermPol);
            RangeI = new ParamC(prev.RangeI);
        }
        /// <summary>
        /// With no vertex in use the segment queue holds only the final segment, so a reversal in
        /// RunSave would end the step instead of reversing. That combination shows a warning and
        /// returns false; every other setting returns true.
        /// </summary>
        public override bool ExtraValidation(object o = null)
        {
            bool retVal = true;
            if ((eScanTerm)TermType.Value == eScanTerm.Reverse && Pol2Use.Value == false && Pol3Use.Value == false)
            {
                retVal = false;
                MsgUtils.WarnBox.Invoke("Reverse Scan requires a Vertex to be used.", "User Entry Validation");
            }
            return retVal;
        }

        /// <summary>
        /// Calls the base first, then reads each parameter from aSection under its NameSave key,
        /// passing the current value along. Enum settings are read as their own enum type and boxed
        /// back into the Enum-typed Value. The keys match the ones SaveToConfig writes.
        /// </summary>
        public override void LoadFromConfig(JalteMex.TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            Pol1.Value = aCfg.Read<double>(Pol1.Value, aSection, Pol1.NameSave);
            Pol1Type.Value = (Enum)aCfg.Read<eVoltagePolType>((eVoltagePolType)Pol1Type.Value, aSection, Pol1Type.NameSave);
            Pol2.Value = aCfg.Read<double>(Pol2.Value, aSection, Pol2.NameSave);
            Pol2Type.Value = (Enum)aCfg.Read<eVoltagePolType>((eVoltagePolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
            Pol2Use.Value = aCfg.Read<bool>(Pol2Use.Value, aSection, Pol2Use.NameSave);
            Pol3.Value = aCfg.Read<double>(Pol3.Value, aSection, Pol3.NameSave);
            Pol3Type.Value = (Enum)aCfg.Read<eVoltagePolType>((eVoltagePolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
            Pol3Use.Value = aCfg.Read<bool>(Pol3Use.Value, aSection, Pol3Use.NameSave);
            Pol4.Value = aCfg.Read<double>(Pol4.Value, aSection, Pol4.NameSave);
            Pol4Type.Value = (Enum)aCfg.Read<eVoltagePolType>((eVoltagePolType)Pol4Type.Value, aSection, Pol4Type.NameSave);

            Duration.Value = aCfg.Read<double>(Duration.Value, aSection, Duration.NameSave);
            DurationType.Value = (Enum)aCfg.Read<eDurationUnits>((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);

            PolDeltaLinear.Value = aCfg.Read<double>(PolDeltaLinear.Value, aSection, PolDeltaLinear.NameSave);
            SlopeDeltaPol.Value = aCfg.Read<double>(SlopeDeltaPol.Value, aSection, SlopeDeltaPol.NameSave);
            SlopeDeltaTime.Value = aCfg.Read<double>(SlopeDeltaTime.Value, aSection, SlopeDeltaTime.NameSave);
            SlopeDeltaUse.Value = aCfg.Read<bool>(SlopeDeltaUse.Value, aSection, SlopeDeltaUse.NameSave);
            EType.Value = (Enum)aCfg.Read<eVoltageEType>((eVoltageEType)EType.Value, aSection, EType.NameSave);
            TermType.Value = (Enum)aCfg.Read<eScanTerm>((eScanTerm)TermType.Value, aSection, TermType.NameSave);
            TermPol.Value = aCfg.Read<double>(TermPol.Value, aSection, TermPol.NameSave);
            RangeI.Value = (Enum)aCfg.Read<eRangeI>((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
        }
        /// <summary>
        /// Writes, after the base settings, the same keys in the same order that LoadFromConfig
        /// reads.
        /// </summary>
        public override void SaveToConfig(JalteMex.TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write<double>(Pol1.Value, aSection, Pol1.NameSave);
            aCfg.Write<eVoltagePolType>((eVoltagePolType)Pol1Type.Value, aSection, Pol1Type.NameSave);
            aCfg.Write<double>(Pol2.Value, aSection, Pol2.NameSave);
            aCfg.Write<eVoltagePolType>((eVoltagePolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
            aCfg.Write<bool>(Pol2Use.Value, aSection, Pol2Use.NameSave);
            aCfg.Write<double>(Pol3.Value, aSection, Pol3.NameSave);
            aCfg.Write<eVoltagePolType>((eVoltagePolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
            aCfg.Write<bool>(Pol3Use.Value, aSection, Pol3Use.NameSave);
            aCfg.Write<double>(Pol4.Value, aSection, Pol4.NameSave);
            aCfg.Write<eVoltagePolType>((eVoltagePolType)Pol4Type.Value, aSection, Pol4Type.NameSave);

            aCfg.Write<double>(Duration.Value, aSection, Duration.NameSave);
            aCfg.Write<eDurationUnits>((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);

            aCfg.Write<double>(PolDeltaLinear.Value, aSection, PolDeltaLinear.NameSave);
            aCfg.Write<double>(SlopeDeltaPol.Value, aSection, SlopeDeltaPol.NameSave);
            aCfg.Write<double>(SlopeDeltaTime.Value, aSection, SlopeDeltaTime.NameSave);
            aCfg.Write<bool>(SlopeDeltaUse.Value, aSection, SlopeDeltaUse.NameSave);
            aCfg.Write<eVoltageEType>((eVoltageEType)EType.Value, aSection, EType.NameSave);
            aCfg.Write<eScanTerm>((eScanTerm)TermType.Value, aSection, TermType.NameSave);
            aCfg.Write<double>(TermPol.Value, aSection, TermPol.NameSave);
            aCfg.Write<eRangeI>((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
        }
        /// <summary>
        /// Appends to the base description, each part led by "; ": the start potential, any used
        /// vertices, the final potential, the step duration, the step size, the termination rule
        /// when one is chosen, the current range and the data file description.
        /// </summary>
        public override string GetDescription
        {
            get
            {
                string s1 = "; " + PolDeltaLinear.Text + " " + PolDeltaLinear.NameLong;
                string s3 = "";
                // Reverse and Terminate produce the same format; TermType.Text tells them apart.
                if ((eScanTerm)TermType.Value == eScanTerm.Reverse)
                    s3 = "; " + TermType.Text + " " + TermPol.Text + " A";
                else if ((eScanTerm)TermType.Value == eScanTerm.Terminate)
                    s3 = "; " + TermType.Text + " " + TermPol.Text + " A";
                string s2 = "; " + Pol1.NameShort + " " + Pol1.Text + " " + Pol1Type.Text;
                if (Pol2Use.Value == true)
                    s2 += "; " + Pol2.NameShort + " " + Pol2.Text + " " + Pol2Type.Text;
                if (Pol3Use.Value == true)
                    s2 += "; " + Pol3.NameShort + " " + Pol3.Text + " " + Pol3Type.Text;
                s2 += "; " + Pol4.NameShort + " " + Pol4.Text + " " + Pol4Type.Text;
                return base.GetDescription
                    + s2
                    + "; " + Duration.Text + " " + DurationType.Text
                    + s1 + s3 + "; " + RangeI.NameShort + ": " + RangeI.Text
                    + "; " + DataFileH.GetDescription();
            }
        }

        /// <summary>
        /// Returns the base estimate whenever it is positive. Otherwise it estimates seconds as
        /// step time × total potential travelled ÷ step size.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long retVal = base.DurationEstimateS(aPrevE, expFRA);
            if (retVal > 0) return retVal;
            double eDelta, segstart, segend, segInit;
            // Duration is truncated to whole units before scaling, so 1.5 minutes counts as 60 s
            // here; RunStart uses the value with its fraction.
            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    retVal = (int)Duration.Value;
                    break;
                case eDurationUnits.Minutes:
                    retVal = (int)Duration.Value * 60;
                    break;
                case eDurationUnits.Hours:
                    retVal = (int)Duration.Value * 3600;
                    break;
            }

            // Travel is measured from aPrevE rather than from the Pol1 potential. Initial and OC
            // types count as offsets from aPrevE, Prev from the last counted end, and Ref from 0.
            // Example: aPrevE 0.8, no vertices, Pol4 Ref 0.3, 60 s per 0.1 V step: travel is |0.3
            // − 0.8| = 0.5 V, giving 60 × 0.5 / 0.1 = 300 s.
            segstart = segend = segInit = aPrevE;
            eDelta = 0.0;
            if (Pol2Use.Value)
            {
                switch (Pol2Type.Value)
                {
                    case eVoltagePolType.Prev:
                        segstart = segend;
                        break;
                    case eVoltagePolType.Initial:
                        segstart = segInit;
                        break;
                    case eVoltagePolType.Ref:
                        segstart = 0.0;
                        break;
                    case eVoltagePolType.OC:
                        segstart = aPrevE;
                        break;
                }
                // Each used vertex adds its distance from the previous end to eDelta and then
                // becomes the new end.
                segstart += Pol2.Value;
                eDelta += Math.Abs(segstart - segend);
                segend = segstart;
            }
            if (Pol3Use.Value)
            {
                switch (Pol3Type.Value)
                {
                    case eVoltagePolType.Prev:
                        segstart = segend;
                        break;
                    case eVoltagePolType.Initial:
                        segstart = segInit;
                        break;
                    case eVoltagePolType.Ref:
                        segstart = 0.0;
                        break;
                    case eVoltagePolType.OC:
                        segstart = aPrevE;
                        break;
                }
                segstart += Pol3.Value;
                eDelta += Math.Abs(segstart - segend);
                segend = segstart;
            }
            // The final potential is always counted, whether or not any vertex is used.
            switch (Pol4Type.Value)
            {
                case eVoltagePolType.Prev:
                    segstart = segend;
                    break;
                case eVoltagePolType.Initial:
                    segstart = segInit;
                    break;
                case eVoltagePolType.Ref:
                    segstart = 0.0;
                    break;
                case eVoltagePolType.OC:
                    segstart = aPrevE;
                    break;
            }
            segstart += Pol4.Value;
            eDelta += Math.Abs(segstart - segend);
            return (long)((retVal * eDelta) / PolDeltaLinear.Value);
        }

        /// <summary>
        /// Run state shared between RunStart and RunSave. saveIntervalMS is the elapsed time since
        /// run start at which the next timed save is due, durationMS is the step time in ms, and
        /// runScanSegs is the queue of remaining segments with the active one at index 0.
        /// </summary>
        long saveIntervalMS;
        long durationMS;
        List<RunScanSeg> runScanSegs = new List<RunScanSeg>();
        /// <summary>
        /// lastmA and lastCnt hold the sum and count of channel-1 readings in the current slope
        /// window, dImA holds the previous window's mean, and dtMS is the elapsed time at which the
        /// current window closes.
        /// </summary>
        double lastmA;
        double dImA;
        int lastCnt;
        long dtMS;

        /// <summary>
        /// Prepares a run: sets the current range, builds the segment queue from the vertex
        /// settings, puts the instrument at the first segment's start potential, sets the
        /// measurement rate, and resets the timing and slope state that RunSave uses.
        /// </summary>
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto retVal = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, false);
            // BackGround selects the range stored in aRunState.RangeIBackground, and any choice
            // whose numeric value is at least -2 is applied as it stands; any other choice leaves
            // aRunState.RangeI unchanged. The resulting range is passed as all three range
            // arguments.
            if ((eRangeI)RangeI.Value == eRangeI.BackGround)
                aRunState.RangeI = aRunState.RangeIBackground;
            if ((int)(eRangeI)RangeI.Value >= -2)
                aRunState.RangeI = (eRangeI)RangeI.Value;
            aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

            // The queue is emptied before segments are appended, so none carry over from an
            // earlier run of this item.
            runScanSegs.Clear();
            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds:
                    // For example, 60 s per step puts the first timed save 60000 ms after run
                    // start.
                    saveIntervalMS = (long)(Duration.Value * 1000);
                    break;
                case eDurationUnits.Minutes:
                    saveIntervalMS = (long)(Duration.Value * 60 * 1000);
                    break;
                case eDurationUnits.Hours:
                    saveIntervalMS = (long)(Duration.Value * 60 * 60 * 1000);
                    break;
            }
            // Relative vertices are based on the measured E, or on EiR when compensated control is
            // chosen. OC adds its vertex value to aRunState.OCP, as the estimate does.
            double endV = aRunState.E, refSeg; //default to reference electrode
            if ((eVoltageEType)EType.Value == eVoltageEType.Comp) endV = aRunState.EiR; //iR folowing
            // Pol1 fixes the scan start refSeg. Ref uses Pol1 as it stands, Prev and Initial add
            // it to the reference potential read above, and OC adds it to aRunState.OCP. refSeg is
            // also the base for later vertices of type Initial.
            refSeg = 0.0;
            switch (Pol1Type.Value)         //ref section polarity
            {
                case eVoltagePolType.Ref:
                    refSeg = Pol1.Value;
                    break;
                case eVoltagePolType.Prev:
                    refSeg = endV + Pol1.Value;
                    break;
                case eVoltagePolType.Initial:
                    refSeg = endV + Pol1.Value;
                    break;
                case eVoltagePolType.OC:
                    refSeg = aRunState.OCP + Pol1.Value;
                    break;
            }
            // nextV holds the previous vertex, which Prev types build on; startV and endV bound
            // the segment being built.
            double startV = refSeg, nextV = refSeg;
            endV = nextV;

            // Each used vertex appends a segment from the previous end to its own potential. The
            // step has PolDeltaLinear's size and a sign pointing toward the end, positive when
            // start and end are equal. Example: Pol1 Ref 0.9, Pol2 Ref 0.5 used, Pol3 unused and
            // Pol4 Initial 0 give two segments: 0.9→0.5 with step −0.1, then 0.5→0.9 with step
            // +0.1.
            if (Pol2Use.Value)
            {
                startV = endV;
                switch (Pol2Type.Value)
                {
                    case eVoltagePolType.Ref:
                        endV = Pol2.Value;
                        break;
                    case eVoltagePolType.Prev:
                        endV = nextV + Pol2.Value;
                        break;
                    case eVoltagePolType.Initial:
                        endV = refSeg + Pol2.Value;
                        break;
                    case eVoltagePolType.OC:
                        endV = aRunState.OCP + Pol2.Value;
                        break;
                }
                nextV = endV;
                double stepv = PolDeltaLinear.Value;
                if (endV < startV) stepv = -1 * stepv;
                runScanSegs.Add(new RunScanSeg(startV, endV, stepv));
            }
            if (Pol3Use.Value)
            {
                startV = endV;
                switch (Pol3Type.Value)
                {
                    case eVoltagePolType.Ref:
                        endV = Pol3.Value;
                        break;
                    case eVoltagePolType.Prev:
                        endV = nextV + Pol3.Value;
                        break;
                    case eVoltagePolType.Initial:
                        endV = refSeg + Pol3.Value;
                        break;
                    case eVoltagePolType.OC:
                        endV = aRunState.OCP + Pol3.Value;
                        break;
                }
                nextV = endV;
                double stepv = PolDeltaLinear.Value;
                if (endV < startV) stepv = -1 * stepv;
                runScanSegs.Add(new RunScanSeg(startV, endV, stepv));
            }
            // The final segment is always appended, so runScanSegs holds at least one entry and
            // index 0 below is always valid.
            startV = endV;
            switch (Pol4Type.Value)
            {
                case eVoltagePolType.Ref:
                    endV = Pol4.Value;
                    break;
                case eVoltagePolType.Prev:
                    endV = nextV + Pol4.Value;
                    break;
                case eVoltagePolType.Initial:
                    endV = refSeg + Pol4.Value;
                    break;
                case eVoltagePolType.OC:
                    endV = aRunState.OCP + Pol4.Value;
                    break;
            }
            double stepV = PolDeltaLinear.Value;
            if (endV < startV) stepV = -1 * stepV;
            runScanSegs.Add(new RunScanSeg(startV, endV, stepV));

            var rsitem = runScanSegs[0];




            // The setpoint starts at the first segment's start potential. E mode drives
            // aRunState.E in potential control; E Comp. drives aRunState.EiR with ControlMode set
            // to Current.
            if ((eVoltageEType)EType.Value == eVoltageEType.Ref)
            {
                aRunState.E = rsitem.StartPol;
                aRunState.ControlMode = E_ControlMode.Potential;
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.E);
            }
            else
            {
                aRunState.EiR = rsitem.StartPol;
                aRunState.ControlMode = E_ControlMode.Current;
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.EiR);
            }
            // Unlike DurationEstimateS, the step time here keeps its fraction.
            double durS = 0.0;
            switch (DurationType.Value)
            {
                case eDurationUnits.Minutes:
                    durS = Duration.Value * 60;
                    break;
                case eDurationUnits.Hours:
                    durS = Duration.Value * 60 * 60;
                    break;
                default:
                    durS = Duration.Value;
                    break;
            }
            // RateMS is the step time in seconds, or the slope window when di/dt checking is on.
            // It gives div10 = RateMS × 5 clamped to 1..50 and a rate capped at 0.1. A 60 s step
            // gives div10 50 and rate 0.1; 0.05 gives div10 1, since (int)0.25 is 0, and rate
            // 0.05.
            double RateMS = durS;
            if (SlopeDeltaUse.Value) RateMS = SlopeDeltaTime.Value;
            int div10 = (int)(RateMS * 5);
            if (div10 < 1) div10 = 1;
            if (div10 > 50) div10 = 50;
            double rate = RateMS; if (rate > 0.1) rate = 0.1;
            aRunState.torvavo890.SetMeasRate(rate, rate, 0.0, 0.0, false, false, div10);
            // The first slope window closes SlopeDeltaTime seconds after run start, and dImA
            // starts at 0 as the baseline.
            durationMS = (long)(durS * 1000);
            lastCnt = 0;
            lastmA = 0.0;
            dImA = 0.0;
            dtMS = (long)(SlopeDeltaTime.Value * 1000);
            return retVal;
        }

        /// <summary>
        /// Called with new data; decides whether to save the newest point and, after a save, moves
        /// the setpoint one step, switches segment or ends the step. Returns NextStep when the last
        /// segment finishes or a Terminate limit is hit, and the base result otherwise.
        /// </summary>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto retVal = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
            bool save = false;
            bool changeStep = false;

            // Slope check: the channel-1 values of all new points are summed across calls until
            // the newest point's elapsed time reaches dtMS.
            if (SlopeDeltaUse.Value && aDataList.Count > 0)
            {
                long dtMS1 = 0;
                for (int i = 0; i < aDataList.Count; i++)
                {
                    DataPoint dp = aDataList[i];
                    dtMS1 = dp.TimeMS - runStartMS;
                    lastmA += dp.DataArray[1];
                    lastCnt++;
                }
                if (dtMS1 >= dtMS)
                {
                    // The mean is floored at 1e-7, so zero or negative means become 1e-7 and the
                    // division cannot be by zero. ddi is the percent change from the previous
                    // window's mean: 1.00 then 1.01 gives about 0.99 %, under the 2 % default, so
                    // the point is saved and the next timed save moves a full step past now. The
                    // first window compares against dImA 0 and always yields 100.
                    lastmA /= lastCnt;
                    if (lastmA < 1E-7) lastmA = 1E-7;
                    double ddi = 100.0 * (lastmA - dImA) / lastmA;
                    if (Math.Abs(ddi) < SlopeDeltaPol.Value)
                    {
                        save = true;
                        saveIntervalMS = dtMS1 + durationMS;
                    }
                    dImA = lastmA;
                    lastmA = 0.0;
                    lastCnt = 0;
                    // The next window closes one SlopeDeltaTime after the previous deadline, not
                    // after the newest point.
                    dtMS += (long)(SlopeDeltaTime.Value * 1000);
                }
            }

            // Timed save: the 10 ms margin lets a point that arrives just before the deadline
            // count. With 60000 ms steps, a point at 59995 ms is saved and the next deadline
            // becomes 120000 ms.
            if (!save && (aDataList.Count > 0 && aDataList.Last().TimeMS - runStartMS + 10 > saveIntervalMS))
            {
                save = true;
                saveIntervalMS += durationMS;
            }

            if (!save) return retVal;
            aSaveList.Add(aDataList.Last());
            runPointNo += aSaveList.Count;

            // End-of-segment test on the current setpoint: the segment is done once the setpoint
            // is past the end minus half a step, which tolerates rounding from repeated additions.
            // Example: with step +0.1 toward 0.9, a setpoint of 0.8999999 gives 0.9499999 > 0.9.
            double endV = aRunState.E;
            if ((eVoltageEType)EType.Value == eVoltageEType.Comp) endV = aRunState.EiR;
            var rsitem = runScanSegs[0];
            if (rsitem.StepPol > 0.0) changeStep = (endV + (rsitem.StepPol / 2.0)) > rsitem.EndPol;
            else changeStep = (endV + (rsitem.StepPol / 2.0)) < rsitem.EndPol;
            // Both current limits test channel 1 of the newest point against TermPol.
            if ((eScanTerm)TermType.Value == eScanTerm.Reverse && aDataList.Last().DataArray[1] > TermPol.Value) changeStep = true;
            if ((eScanTerm)TermType.Value == eScanTerm.Terminate && aDataList.Last().DataArray[1] > TermPol.Value)
            {
                changeStep = true;
                runScanSegs.Clear(); //ready for next loop
            }
            // On the last segment, or after Terminate emptied the queue, the step ends. Otherwise
            // the next segment becomes active and its first step is applied from the present
            // setpoint, not from its StartPol.
            if (changeStep)
            {
                if (runScanSegs.Count <= 1)
                {
                    return eGoto.NextStep;
                }
                runScanSegs.RemoveAt(0);
            }
            // Each saved point moves the setpoint by the active segment's step and sends it to the
            // instrument.
            if ((eVoltageEType)EType.Value == eVoltageEType.Ref)
            {
                aRunState.E += runScanSegs[0].StepPol;
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.E);
            }
            else
            {
                aRunState.EiR += runScanSegs[0].StepPol;
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.EiR); ;
            }
            return retVal;
        }
    }
}
