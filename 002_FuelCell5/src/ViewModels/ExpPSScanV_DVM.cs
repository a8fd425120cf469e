/*
 * Runs a potentiostatic staircase scan that steps from an initial potential, through up to two
 * optional vertices, to a final potential. RunStart resolves each potential against the live run
 * state into a queue of segments, applies the first setpoint, and sets the measurement rate and
 * averaging. RunSave is then called with each batch of acquired points: it decides when a point is
 * recorded, and after each recorded point it moves the setpoint one step, advances to the next
 * segment, or ends the step. Timing and di/dt averaging fields carry state from RunStart into
 * RunSave, so RunStart must run first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

namespace FuelCell5.ViewModels
{
    public partial class ExpPSScanV_DVM : ExpItem
    {
        /// <summary>
        /// Each field becomes a generated property; the Param objects hold the value together with
        /// its labels and limits, and GetDescription and the config methods use those.
        /// </summary>
        [ObservableProperty] private ParamF _pol1;
        [ObservableProperty] private ParamC _pol1Type;
        [ObservableProperty] private ParamF _pol2;
        [ObservableProperty] private ParamC _pol2Type;
        [ObservableProperty] private ParamB _pol2Use;
        [ObservableProperty] private ParamF _pol3;
        [ObservableProperty] private ParamC _pol3Type;
        [ObservableProperty] private ParamB _pol3Use;
        [ObservableProperty] private ParamF _pol4;
        [ObservableProperty] private ParamC _pol4Type;
        [ObservableProperty] private ParamF _duration;
        [ObservableProperty] private ParamC _durationType;
        [ObservableProperty] private ParamC _scanType;
        [ObservableProperty] private ParamF _polDeltaLinear;
        [ObservableProperty] private ParamI _polDeltaLog;
        [ObservableProperty] private ParamF _slopeDeltaPol;
        [ObservableProperty] private ParamF _slopeDeltaTime;
        [ObservableProperty] private ParamB _slopeDeltaUse;
        [ObservableProperty] private ParamC _eType;
        [ObservableProperty] private ParamC _termType;
        [ObservableProperty] private ParamF _termPol;
        [ObservableProperty] private ParamC _rangeI;
        /// <summary>
        /// Both constructors set these two flags to false, and nothing else in this class changes
        /// them.
        /// </summary>
        [ObservableProperty] private bool _isScanC;
        [ObservableProperty] private bool _showIRange;
        /// <summary>
        /// Elapsed run time, in ms measured from runStartMS, after which the next point is recorded
        /// and the setpoint is stepped.
        /// </summary>
        private long nextTimeMS;
        /// <summary>
        /// Running sum of DataArray[1] for the current di/dt window; it holds the window average
        /// only for a moment, after the division.
        /// </summary>
        private double avgCount;
        /// <summary>
        /// Average from the previous di/dt window. It starts at 0, so the first window shows a 100%
        /// change and never counts as steady.
        /// </summary>
        private double prevI;
        private int avgSamples;
        /// <summary>
        /// Elapsed ms at which the current di/dt window closes; it advances by SlopeDeltaTime each
        /// time a window closes.
        /// </summary>
        private long checkMS;
        /// <summary>
        /// Hold time per point, in ms, taken from Duration and DurationType.
        /// </summary>
        private long deltaT_MS;

        /// <summary>
        /// Segments still to be run, with the current one at index 0. RunStart fills it with one to
        /// three entries, the last one always ending at Pol4.
        /// </summary>
        private List<RunScanSeg> scanSegList = new List<RunScanSeg>();

        #region Ctor
        public ExpPSScanV_DVM()
            : base("PS Scan V")
        {
            // ScanType and PolDeltaLog are set up here, but the run methods below step only by
            // PolDeltaLinear.
            PolDeltaLog = new ParamI(0, "", "", "", "", 0, ">=", 0, "<=");
            IsScanC = false;
            ShowIRange = false;

            ExpType = eExpType.PsScanV;

            // Instrument-wide current and potential settings, passed to every potential param and
            // to the termination current.
            var pI = InstrInfo.GetInstance.PSRateI;
            var pE = InstrInfo.GetInstance.PSRateE;
            // Index-aligned labels and enum values. Pol1 is offered only the first three, so the
            // initial potential cannot be set relative to itself.
            string[] sPolType = { "Absolute", "vs. Open Circuit", "vs. Previous", "vs. Initial" };
            var ePolType = new System.Enum[] { eVoltagePolType.Ref, eVoltagePolType.OC, eVoltagePolType.Prev, eVoltagePolType.Initial };

            Pol1 = new ParamF(0, "Pol1", "Volts", "Initial Potential (Volts)", "Potential to be applied", pE);
            Pol1Type = new ParamC(eVoltagePolType.Ref, "Pol1 type", "", "", "Selects how the applied potential is calculated",
                sPolType[..3], ePolType[..3]);
            Pol2 = new ParamF(0.5, "Pol2", "Volts", "Vertex Potential #1 (Volts)", "Potential to be applied", pE);
            Pol2Type = new ParamC(eVoltagePolType.Ref, "Pol2 type", "", "", "Selects how the applied potential is calculated",
                sPolType, ePolType);
            Pol2Use = new ParamB(false, "Pol2 Use", "", "Use", "Include this vertex in the scan waveform");
            Pol3 = new ParamF(0, "Pol3", "Volts", "Vertex Potential #2 (Volts)", "Potential to be applied", pE);
            Pol3Type = new ParamC(eVoltagePolType.Initial, "Pol3 type", "", "", "Selects how the applied potential is calculated",
                sPolType, ePolType);
            Pol3Use = new ParamB(false, "Pol3 Use", "", "Use", "Include this vertex in the scan waveform");
            Pol4 = new ParamF(0, "Pol4", "Volts", "Final Potential (Volts)", "Potential to be applied", pE);
            Pol4Type = new ParamC(eVoltagePolType.Initial, "Pol4 type", "", "", "Selects how the applied potential is calculated",
                sPolType, ePolType);
            // Hold time per point, in the units chosen by DurationType, limited to 0.001 to 1e6.
            Duration = new ParamF(60, "Duration", "Duration", "Duration", "Time per step", .001, ">=", 1e6, "<=");
            DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "",
                new[] { "Seconds", "Minutes", "Hours" },
                new System.Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });
            ScanType = new ParamC(eScanLinLog.Lin, "Scan Type", "", "Scan Type", "",
                ["Linear", "Logarithmic"],
                [eScanLinLog.Lin, eScanLinLog.Log]);
            PolDeltaLinear = new ParamF(0.1, "Pol Delta Linear", "", "Volts/Point", "Voltage step size", .001, ">=", 100, "<=");
            SlopeDeltaPol = new ParamF(2, "Slope Delta Pol", "", "di (%)", "", .001, ">=", 100, "<=");
            // The di/dt check window has a lower limit of 10 seconds.
            SlopeDeltaTime = new ParamF(10, "Slope Delta Time", "", "dt (Seconds)", "", 10, ">=", 1e6, "<=");
            SlopeDeltaUse = new ParamB(false, "Slope Delta Use", "", "Use di/dt", "");
            EType = new ParamC(eVoltageEType.Ref, "E Type", "", "E Type", "Selects if iR compensated voltage is controlled",
                new[] { "E", "E Comp." }, [eVoltageEType.Ref, eVoltageEType.Comp]);
            TermType = new ParamC(eScanTerm.None, "Terminate Type", "", "Termination Type",
                "Reverse scan to final potential or terminate scan when current is exceeded",
                ["None", "Reverse Scan", "Terminate Scan"],
                [eScanTerm.None, eScanTerm.Reverse, eScanTerm.Terminate]);
            TermPol = new ParamF(0.3, "Terminate Pol", "", "when Current > (Amps)", "Termination/reversal current", pI);

            // The current-range choices come from IIO, plus the NoChange and BackGround values
            // that RunStart handles.
            RangeI = new ParamC(eRangeI.NoChange, "Current Range", "Range", "I Range", "Select the current range for this experiment",
                IIO.LoadRateIComboText(), IIO.LoadRateIComboEnum());
        }

        /// <summary>
        /// Copies every parameter through its Param copy constructor. The two flags are reset, and
        /// scanSegList and the run fields start empty.
        /// </summary>
        public ExpPSScanV_DVM(ExpPSScanV_DVM prev)
            : base(prev)
        {
            IsScanC = false;
            ShowIRange = false;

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
        #endregion
        /// <summary>
        /// Reverse Scan needs at least one vertex; with neither vertex in use, the only segment is
        /// the final one, so a reversal would just end the step.
        /// </summary>
        public override bool ExtraValidation(Object? o = null)
        {
            bool b = true;
            if ((eScanTerm)TermType.Value == eScanTerm.Reverse)
            {
                if (!Pol2Use.Value && !Pol3Use.Value)
                {
                    b = false;
                    MsgUtils.WarnBox("Reverse Scan requires a Vertex to be used.", "User Entry Validation");
                }
            }
            return b;
        }
        /// <summary>
        /// Each value is read under its NameSave key, with the current value passed in. ScanType
        /// and PolDeltaLog are not read here or written in SaveToConfig.
        /// </summary>
        public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.LoadFromConfig(aCfg, aSection);
            Pol1.Value = aCfg.Read(Pol1.Value, aSection, Pol1.NameSave);
            Pol1Type.Value = aCfg.Read((eVoltagePolType)Pol1Type.Value, aSection, Pol1Type.NameSave);
            Pol2.Value = aCfg.Read(Pol2.Value, aSection, Pol2.NameSave);
            Pol2Type.Value = aCfg.Read((eVoltagePolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
            Pol2Use.Value = aCfg.Read(Pol2Use.Value, aSection, Pol2Use.NameSave);
            Pol3.Value = aCfg.Read(Pol3.Value, aSection, Pol3.NameSave);
            Pol3Type.Value = aCfg.Read((eVoltagePolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
            Pol3Use.Value = aCfg.Read(Pol3Use.Value, aSection, Pol3Use.NameSave);
            Pol4.Value = aCfg.Read(Pol4.Value, aSection, Pol4.NameSave);
            Pol4Type.Value = aCfg.Read((eVoltagePolType)Pol4Type.Value, aSection, Pol4Type.NameSave);
            Duration.Value = aCfg.Read(Duration.Value, aSection, Duration.NameSave);
            DurationType.Value = aCfg.Read((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
            PolDeltaLinear.Value = aCfg.Read(PolDeltaLinear.Value, aSection, PolDeltaLinear.NameSave);
            SlopeDeltaPol.Value = aCfg.Read(SlopeDeltaPol.Value, aSection, SlopeDeltaPol.NameSave);
            SlopeDeltaTime.Value = aCfg.Read(SlopeDeltaTime.Value, aSection, SlopeDeltaTime.NameSave);
            SlopeDeltaUse.Value = aCfg.Read(SlopeDeltaUse.Value, aSection, SlopeDeltaUse.NameSave);
            EType.Value = aCfg.Read((eVoltageEType)EType.Value, aSection, EType.NameSave);
            TermType.Value = aCfg.Read((eScanTerm)TermType.Value, aSection, TermType.NameSave);
            TermPol.Value = aCfg.Read(TermPol.Value, aSection, TermPol.NameSave);
            RangeI.Value = aCfg.Read((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
        }
        public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
        {
            base.SaveToConfig(aCfg, aSection);
            aCfg.Write(Pol1.Value, aSection, Pol1.NameSave);
            aCfg.Write((eVoltagePolType)Pol1Type.Value, aSection, Pol1Type.NameSave);
            aCfg.Write(Pol2.Value, aSection, Pol2.NameSave);
            aCfg.Write((eVoltagePolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
            aCfg.Write(Pol2Use.Value, aSection, Pol2Use.NameSave);
            aCfg.Write(Pol3.Value, aSection, Pol3.NameSave);
            aCfg.Write((eVoltagePolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
            aCfg.Write(Pol3Use.Value, aSection, Pol3Use.NameSave);
            aCfg.Write(Pol4.Value, aSection, Pol4.NameSave);
            aCfg.Write((eVoltagePolType)Pol4Type.Value, aSection, Pol4Type.NameSave);
            aCfg.Write(Duration.Value, aSection, Duration.NameSave);
            aCfg.Write((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
            aCfg.Write(PolDeltaLinear.Value, aSection, PolDeltaLinear.NameSave);
            aCfg.Write(SlopeDeltaPol.Value, aSection, SlopeDeltaPol.NameSave);
            aCfg.Write(SlopeDeltaTime.Value, aSection, SlopeDeltaTime.NameSave);
            aCfg.Write(SlopeDeltaUse.Value, aSection, SlopeDeltaUse.NameSave);
            aCfg.Write((eVoltageEType)EType.Value, aSection, EType.NameSave);
            aCfg.Write((eScanTerm)TermType.Value, aSection, TermType.NameSave);
            aCfg.Write(TermPol.Value, aSection, TermPol.NameSave);
            aCfg.Write((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
        }
        /// <summary>
        /// Lists Pol1, each vertex that is in use, and Pol4, then the duration, step size, the
        /// termination text (only when it is not None), the current range and the data file.
        /// </summary>
        public override string GetDescription
        {
            get
            {
                string s1 = "; " + this.PolDeltaLinear.Text + " " + this.PolDeltaLinear.NameLong;
                string s2 = "";
                if ((eScanTerm)TermType.Value == eScanTerm.Reverse) s2 = "; " + TermType.Text + " " + TermPol.Text + " A";
                else if ((eScanTerm)TermType.Value == eScanTerm.Terminate) s2 = "; " + TermType.Text + " " + TermPol.Text + " A";
                string s3 = "; " + Pol1.NameShort + " " + Pol1.Text + " " + Pol1Type.Text;
                if (Pol2Use.Value)
                    s3 += "; " + Pol2.NameShort + " " + Pol2.Text + " " + Pol2Type.Text;
                if (Pol3Use.Value)
                    s3 += "; " + Pol3.NameShort + " " + Pol3.Text + " " + Pol3Type.Text;
                s3 += "; " + Pol4.NameShort + " " + Pol4.Text + " " + Pol4Type.Text;
                return base.GetDescription + s3 + "; " + this.Duration.Text + " " + this.DurationType.Text + s1 + s2 + "; " + this.RangeI.NameShort + ": " + this.RangeI.Text + "; " + this.DataFileH.GetDescription();
            }
        }
        /// <summary>
        /// If the base estimate is positive it is used as is. Otherwise the estimate is per-point
        /// seconds times total potential travel divided by the step size.
        /// </summary>
        public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
        {
            long sec = base.DurationEstimateS(aPrevE, expFRA);
            if (sec > 0) return sec;

            switch (DurationType.Value)
            {
                // The cast binds to Duration.Value before the multiply, so 1.5 minutes gives
                // (int)1.5*60 = 60 s.
                case eDurationUnits.Seconds: sec = (int)Duration.Value; break;
                case eDurationUnits.Minutes: sec = (int)Duration.Value * 60; break;
                case eDurationUnits.Hours: sec = (int)Duration.Value * 3600; break;
            }

            double pol1 = Pol1.Value;
            // e starts at Pol1, so dE starts at 0. Pol1Type is not applied, and the first leg is
            // measured from aPrevE.
            double e = pol1;
            double dE = Math.Abs(e - pol1);
            double prevE = aPrevE;

            if (Pol2Use.Value)
            {
                switch (Pol2Type.Value)
                {
                    case eVoltagePolType.Prev: e = prevE; break;
                    case eVoltagePolType.Initial: e = pol1; break;
                    case eVoltagePolType.Ref: e = 0; break;
                    // Open circuit is taken as 0.5 V for the estimate, because the measured OCP is
                    // not available here.
                    case eVoltagePolType.OC: e = .5; break;
                }
                e += Pol2.Value;
                dE += Math.Abs(e - prevE);
                prevE = e;
            }

            if (Pol3Use.Value)
            {
                switch (Pol3Type.Value)
                {
                    case eVoltagePolType.Prev: e = prevE; break;
                    case eVoltagePolType.Initial: e = pol1; break;
                    case eVoltagePolType.Ref: e = 0; break;
                    case eVoltagePolType.OC: e = .5; break;
                }
                e += Pol3.Value;

                dE += Math.Abs(e - prevE);
                prevE = e;
            }

            switch (Pol4Type.Value)
            {
                case eVoltagePolType.Prev: e = prevE; break;
                case eVoltagePolType.Initial: e = pol1; break;
                case eVoltagePolType.Ref: e = 0; break;
                case eVoltagePolType.OC: e = .5; break;
            }
            e += Pol4.Value;

            dE += Math.Abs(e - prevE);
            // Example: Pol1 0 and aPrevE 0, Pol2 Ref 0.5, Pol4 Initial 0 gives dE 0.5+0.5 = 1.0,
            // so 60 s per point at 0.1 V/point gives 60*1.0/0.1 = 600 s.
            return (long)(sec * dE / PolDeltaLinear.Value);
        }
        public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
        {
            eGoto eg = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
            // Turns the potentiostat mode off and the PS mode on before any range or setpoint is
            // applied.
            RunPstatOn(aStatus, aRunState, false);
            RunPSOn(aStatus, aRunState, true);

            // BackGround picks the stored background range. Any choice whose integer value is -2
            // or more is applied directly; otherwise the run state keeps its current range.
            if ((eRangeI)RangeI.Value == eRangeI.BackGround) aRunState.RangeI = aRunState.RangeIBackground;
            if ((int)(eRangeI)RangeI.Value >= -2) aRunState.RangeI = (eRangeI)RangeI.Value;
            aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

            // Clearing drops segments left from an earlier run of this step, so the list holds
            // only this run's segments.
            scanSegList.Clear();

            switch (DurationType.Value)
            {
                case eDurationUnits.Seconds: nextTimeMS = (long)(Duration.Value * 1000); break;
                case eDurationUnits.Minutes: nextTimeMS = (long)(Duration.Value * 60 * 1000); break;
                case eDurationUnits.Hours: nextTimeMS = (long)(Duration.Value * 60 * 60 * 1000); break;
            }

            // Relative potentials are measured from the present setpoint, which is EiR when the
            // compensated voltage is controlled.
            double e = aRunState.E;
            if ((eVoltageEType)EType.Value == eVoltageEType.Comp) e = aRunState.EiR;


            double endPol = 0;
            switch (Pol1Type.Value)
            {
                case eVoltagePolType.Ref: endPol = Pol1.Value; break;
                case eVoltagePolType.Prev:
                // Prev and Initial give the same result for Pol1, because at this point the
                // present setpoint is both the previous and the initial value.
                case eVoltagePolType.Initial: endPol = e + Pol1.Value; break;
                case eVoltagePolType.OC: endPol = aRunState.OCP + Pol1.Value; break;
            }

            // prevPol keeps the resolved initial potential for the whole method. Every
            // Initial-type vertex adds its offset to it.
            double prevPol = endPol;
            double startPol = endPol;

            e = prevPol;
            if (Pol2Use.Value)
            {
                switch (Pol2Type.Value)
                {
                    case eVoltagePolType.Ref: endPol = Pol2.Value; break;
                    case eVoltagePolType.Prev: endPol = e + Pol2.Value; break;
                    // Example: present E 0.2, Pol1 Initial 0 gives 0.2; Pol2 Ref 0.8 adds the
                    // segment (0.2, 0.8, +0.1), and Pol4 Initial 0 adds (0.8, 0.2, -0.1).
                    case eVoltagePolType.Initial: endPol = prevPol + Pol2.Value; break;
                    case eVoltagePolType.OC: endPol = aRunState.OCP + Pol2.Value; break;
                }

                e = endPol;
                double step = PolDeltaLinear.Value;
                // The sign of the step comes from the direction of the segment; its size is always
                // PolDeltaLinear.
                if (endPol < startPol) step = -step;
                scanSegList.Add(new RunScanSeg(startPol, endPol, step));
            }

            if (Pol3Use.Value)
            {
                // If Pol2 is not used, endPol still holds the initial potential, so this segment
                // starts there.
                startPol = endPol;
                switch (Pol3Type.Value)
                {
                    case eVoltagePolType.Ref: endPol = Pol3.Value; break;
                    case eVoltagePolType.Prev: endPol = e + Pol3.Value; break;
                    case eVoltagePolType.Initial: endPol = prevPol + Pol3.Value; break;
                    case eVoltagePolType.OC: endPol = aRunState.OCP + Pol3.Value; break;
                }

                e = endPol;
                double step = PolDeltaLinear.Value;
                if (endPol < startPol) step = -step;
                scanSegList.Add(new RunScanSeg(startPol, endPol, step));
            }

            // The final segment always exists, so scanSegList is never empty when index 0 is read.
            startPol = endPol;
            switch (Pol4Type.Value)
            {
                case eVoltagePolType.Ref: endPol = Pol4.Value; break;
                case eVoltagePolType.Prev: endPol = e + Pol4.Value; break;
                case eVoltagePolType.Initial: endPol = prevPol + Pol4.Value; break;
                case eVoltagePolType.OC: endPol = aRunState.OCP + Pol4.Value; break;
            }
            double stepPol = PolDeltaLinear.Value;
            if (endPol < startPol) stepPol = -stepPol;
            scanSegList.Add(new RunScanSeg(startPol, endPol, stepPol));

            RunScanSeg seg = scanSegList[0];

            // The first setpoint is the start of the first segment, applied in plain or
            // iR-compensated potential mode to match EType.
            if ((eVoltageEType)EType.Value == eVoltageEType.Ref)
            {
                aRunState.E = seg.StartPol;
                aRunState.ControlMode = JalteMex.E_ControlMode.Potential;
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.E);
            }
            else
            {
                aRunState.EiR = seg.StartPol;
                aRunState.ControlMode = JalteMex.E_ControlMode.PotentialIR;
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.EiR);
            }

            double seconds;
            switch (DurationType.Value)
            {
                case eDurationUnits.Minutes: seconds = Duration.Value * 60; break;
                case eDurationUnits.Hours: seconds = Duration.Value * 3600; break;
                default: seconds = Duration.Value; break;  //seconds
            }
            // With di/dt on, measurements are paced by the check window instead of the hold time.
            double deltaT = seconds;
            if (SlopeDeltaUse.Value) deltaT = SlopeDeltaTime.Value;

            // Five readings per second of deltaT, clamped to 1..50. For example, 60 s gives 300,
            // clamped to 50, and 0.1 s gives 0, raised to 1.
            int nAvg = (int)(deltaT * 5);  //50, .1S
            if (nAvg < 1) nAvg = 1;
            if (nAvg > 50) nAvg = 50;

            double measStep = deltaT;
            // The measurement interval is at most 0.1 s, so short holds still get several
            // readings.
            if (measStep > 10d / 100) measStep = 10d / 100;
            aRunState.torvavo890.SetMeasRate(measStep, measStep, 0, 0, false, false, nAvg);

            // deltaT_MS uses the same conversion as nextTimeMS above, so the first point falls one
            // hold time after the start.
            deltaT_MS = (long)(seconds * 1000);
            avgCount = 0;
            prevI = 0;
            avgSamples = 0;
            checkMS = (long)(SlopeDeltaTime.Value * 1000);

            return eg;
        }
        /// <summary>
        /// Returns eGoto.NextStep once the final segment is finished or a Terminate condition is
        /// met. Otherwise it returns the base result, with the setpoint stepped whenever a point
        /// was recorded.
        /// </summary>
        public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
        {
            eGoto eg = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

            bool saveData = false;
            bool stepPol = false;

            // The di/dt test runs only when the new batch has points, and it closes a window once
            // the last point's elapsed time reaches checkMS.
            if (SlopeDeltaUse.Value && aDataList.Count > 0)
            {
                long tMS = 0;
                foreach (DataPoint p in aDataList)
                {
                    tMS = p.TimeMS - runStartMS;
                    avgCount += p.DataArray[1];
                    avgSamples++;
                }
                if (tMS >= checkMS)
                {
                    avgCount /= avgSamples;
                    // The floor of 1e-7 keeps the divisor nonzero and turns zero or negative
                    // averages into 1e-7.
                    if (avgCount < 1e-7) avgCount = 1e-7;
                    // Example: prevI 1.00e-3 and an average of 1.01e-3 give about 0.99%, which is
                    // below the default of 2, so the point is recorded and the hold timer restarts
                    // from now.
                    if (Math.Abs(100 * (avgCount - prevI) / avgCount) < SlopeDeltaPol.Value)
                    {
                        saveData = true;
                        nextTimeMS = tMS + deltaT_MS;
                    }
                    prevI = avgCount;
                    avgCount = 0;
                    avgSamples = 0;
                    checkMS += (long)(SlopeDeltaTime.Value * 1000);
                }
            }
            // The 10 ms slack lets a point that arrives just before the deadline count. Advancing
            // by deltaT_MS, rather than from now, keeps the schedule from drifting.
            if (!saveData && aDataList.Count > 0 && aDataList.Last().TimeMS - runStartMS + 10 > nextTimeMS)
            {
                saveData = true;
                nextTimeMS += deltaT_MS;
            }
            if (!saveData) return eg;

            aSaveList.Add(aDataList.Last());
            // The run point counter grows by the number of entries now in aSaveList.
            runPointNo += aSaveList.Count;

            double e = aRunState.E;
            if ((eVoltageEType)EType.Value == eVoltageEType.Comp) e = aRunState.EiR;
            RunScanSeg seg = scanSegList[0];

            // A segment ends when one more half step would pass its end. Example: with a step of
            // +0.1 and an end of 0.8, a setpoint of 0.7 moves on to 0.8, and then 0.8 ends the
            // segment. This also absorbs floating-point rounding.
            if (seg.StepPol > 0)
                stepPol = e + seg.StepPol / 2 > seg.EndPol;
            else
                stepPol = e + seg.StepPol / 2 < seg.EndPol;

            if ((eScanTerm)TermType.Value == eScanTerm.Reverse)
                if (aDataList.Last().DataArray[1] > TermPol.Value) stepPol = true;
            if ((eScanTerm)TermType.Value == eScanTerm.Terminate)
                if (aDataList.Last().DataArray[1] > TermPol.Value)
                {
                    stepPol = true;
                    // Clearing the list makes the count check below end the step at once.
                    scanSegList.Clear();
                }


            if (stepPol)
            {
                // On the last segment, or after Terminate, the step ends without another setpoint
                // change.
                if (scanSegList.Count <= 1)
                {
                    eg = eGoto.NextStep;
                    return eg;
                }

                scanSegList.RemoveAt(0);
            }

            // After a segment change, the setpoint moves from its present value by the new
            // segment's step; it does not jump to that segment's StartPol.
            if ((eVoltageEType)EType.Value == eVoltageEType.Ref)
            {
                aRunState.E += scanSegList[0].StepPol;
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.E);
            }
            else
            {
                aRunState.EiR += scanSegList[0].StepPol;
                aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.EiR);
            }

            return eg;
        }
    }
}
