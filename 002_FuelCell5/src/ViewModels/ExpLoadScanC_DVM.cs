/*
 * Runs one load-scan step: the instrument is held in constant-current mode and stepped through a
 * staircase of currents, from a start value through up to two optional vertices to a final value,
 * in linear or per-decade logarithmic steps. The constructor and copy constructor build the
 * bindable parameter objects, LoadFromConfig and SaveToConfig persist them under their NameSave
 * keys, and GetDescription and DurationEstimateS summarize them. At run time RunStart must be
 * called first: it turns the parameters into a list of RunScanSeg segments, sets the current
 * range, control mode and measurement rate, and resets the timing and slope state. RunSave then
 * takes each batch of acquired points, decides when to save one, steps the current, drops finished
 * segments and returns NextStep when the last segment ends or the termination condition fires.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using FuelCell5.Models;

using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

using ParamF = JalteMex.Param.ParamF;
using ParamC = JalteMex.Param.ParamC;
using ParamS = JalteMex.Param.ParamS;
using ParamI = JalteMex.Param.ParamI;
using ParamB = JalteMex.Param.ParamB;

namespace FuelCell5.ViewModels;

public partial class ExpLoadScanC_DVM : ExpItem
{
    //Parameter fields, settable by binding.
    [ObservableProperty]
    private ParamF pol1;
    /// <summary>
    /// Chooses how Pol1 becomes a current: RunStart uses Pol1 directly for Absolute and adds it to
    /// the run's present current otherwise.
    /// </summary>
    [ObservableProperty]
    private ParamC pol1Type;
    [ObservableProperty]
    private ParamF pol2;
    [ObservableProperty]
    private ParamC pol2Type;
    /// <summary>
    /// When false, Pol2 and Pol2Type are skipped by RunStart, DurationEstimateS and GetDescription,
    /// and no segment is built for this vertex.
    /// </summary>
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

    /// <summary>
    /// Selected current range; RunStart applies it to the run state before any current is set.
    /// </summary>
    [ObservableProperty]
    private ParamC rangeI;
    [ObservableProperty]
    private ParamF duration;
    [ObservableProperty]
    private ParamC durationType;

    [ObservableProperty]
    private ParamC scanType;
    /// <summary>
    /// Step size in amps for a linear scan; it is also the divisor in the linear duration estimate.
    /// </summary>
    [ObservableProperty]
    private ParamF polDeltaLinear;
    /// <summary>
    /// Points per decade for a logarithmic scan: each step multiplies or divides the current by
    /// 10^(1/PolDeltaLog), so 5 gives a factor of about 1.585.
    /// </summary>
    [ObservableProperty]
    private ParamI polDeltaLog;
    [ObservableProperty]
    private ParamF slopeDeltaPol;
    [ObservableProperty]
    private ParamF slopeDeltaTime;
    /// <summary>
    /// Enables dV/dt tracking in RunSave, which can save a point before the fixed per-step time has
    /// run out.
    /// </summary>
    [ObservableProperty]
    private ParamB slopeDeltaUse;

    /// <summary>
    /// None, Reverse or Terminate; the last two compare DataArray element 11 of the newest point
    /// with TermPol in RunSave.
    /// </summary>
    [ObservableProperty]
    private ParamC termType;
    [ObservableProperty]
    private ParamF termPol;

    [ObservableProperty]
    private ParamC eType;

    //additional properties for UI control
    [ObservableProperty]
    private bool isScanC;
    [ObservableProperty]
    private bool showIRange;

    /// <summary>
    /// Segments still to run, in order; the head is the active segment. RunStart always adds at
    /// least the final segment, so the list is never empty when RunSave first reads polRun[0].
    /// </summary>
    private List<RunScanSeg> polRun = [];
    /// <summary>
    /// Deadline in ms, measured from runStartMS, at which the next fixed-time point is saved;
    /// RunSave moves it on by segmentTimeMS after each save.
    /// </summary>
    private long savePtsMS = 0L;
    /// <summary>
    /// Per-step duration converted to milliseconds.
    /// </summary>
    private long segmentTimeMS = 0L;
    /// <summary>
    /// Average of DataArray element 11 over the previous dt window, used as the reference for the
    /// next window.
    /// </summary>
    private double slopeStdPrev = 0;
    /// <summary>
    /// Running sum of DataArray element 11 during a window; it holds the average only briefly at
    /// the window's end.
    /// </summary>
    private double slopeDelta = 0;
    /// <summary>
    /// Number of samples added to slopeDelta in the current window.
    /// </summary>
    private int slopePts = 0;
    /// <summary>
    /// End of the current dV/dt window in ms from runStartMS; it advances by SlopeDeltaTime seconds
    /// at each window end.
    /// </summary>
    private long slopeShiftMS = 0L;

    /// <summary>
    /// Builds a fresh step with defaults: start at 0 A, vertices off, 60 s per step, linear 0.1 A
    /// steps, no termination.
    /// </summary>
    public ExpLoadScanC_DVM() : base("Scan C")
    {
        IsScanC = true;
        ShowIRange = true;

        ExpType = eExpType.ScanC;

        // Limits come from the InstrInfo singleton; the current limits are shared by all four Pol
        // parameters and the voltage limits by TermPol.
        ParamLimits<double>
            limitsCurrent = InstrInfo.GetInstance.LoadRateINeg,
            limitsVoltage = InstrInfo.GetInstance.LoadRateE;

        string[]
            pNames = ["Absolute", "vs. Previous", "vs. Initial"];

        Enum[]
            pEnums = [eCurrentOrPowerPolType.Abs, eCurrentOrPowerPolType.Prev,
            eCurrentOrPowerPolType.Initial
            ];

        Pol1 = new ParamF(0.0, nameof(Pol1), "Amps", "Initial Current (Amps)",
            "Current to be applied", limitsCurrent);
        // The range [0..2] takes only the first two entries, so Pol1 offers Absolute and vs.
        // Previous but not vs. Initial.
        Pol1Type = new ParamC(eCurrentOrPowerPolType.Abs,
            "Pol1 type", "", "",
            "Selects how the applied current is calculated",
            pNames[0..2], pEnums[0..2]);

        Pol2 = new ParamF(0.5, nameof(Pol2), "Amps", "Vertex Current #1 (Amps)",
            "Current to be applied", limitsCurrent);
        Pol2Type = new ParamC(eCurrentOrPowerPolType.Abs,
            "Pol2 type", "", "",
            "Selects how the applied current is calculated",
            pNames, pEnums);
        Pol2Use = new ParamB(false,
            "Pol2 Use", "", "Use",
            "Include this vertex in the scan waveform");

        Pol3 = new ParamF(0.0, nameof(Pol3), "Amps", "Vertex Current #2 (Amps)",
            "Current to be applied", limitsCurrent);
        // Pol3 and Pol4 default to vs. Initial with 0, which sends the scan back to the start
        // current.
        Pol3Type = new ParamC(eCurrentOrPowerPolType.Initial,
            "Pol3 type", "", "",
            "Selects how the applied current is calculated",
            pNames, pEnums);
        Pol3Use = new ParamB(false,
            "Pol3 Use", "", "Use",
            "Include this vertex in the scan waveform");

        Pol4 = new ParamF(0.0, nameof(Pol4), "Amps", "Final Current (Amps)",
            "Current to be applied", limitsCurrent);
        Pol4Type = new ParamC(eCurrentOrPowerPolType.Initial,
            "Pol4 type", "", "",
            "Selects how the applied current is calculated",
            pNames, pEnums);

        // Time spent at each current level, in the units chosen by DurationType, limited to
        // 0.001..1e6.
        Duration = new ParamF(60.0, nameof(Duration), "Duration", "Duration",
            "Time per step", 0.001, ">=", 1e6, "<=");
        DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type",
            "", "", "", ["Seconds", "Minutes", "Hours"],
            [eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours]);

        ScanType = new ParamC(eScanLinLog.Lin, "Scan Type",
            "", "Scan Type",
            "Selects linear or logarithmic step spacing",
            ["Linear", "Logarithmic"],
            [eScanLinLog.Lin, eScanLinLog.Log]);
        PolDeltaLinear = new ParamF(0.1, "Pol Delta Linear",
            "", "Amps/Point", "Current step size", 0.001, ">=", 100.0, "<=");
        PolDeltaLog = new ParamI(5, "Pol Delta Log",
            "", "Points/Decade", "Selects number of steps per decade of current",
            1, ">=", 100, "<=");
        SlopeDeltaPol = new ParamF(0.005, "Slope Delta Pol",
            "", "dV (Volts)", "Record point if change is less than dV over a period of dt",
            0.001, ">=", 100.0, "<=");
        // The lower limit makes the dV/dt window at least 10 seconds long.
        SlopeDeltaTime = new ParamF(10.0, "Slope Delta Time",
            "", "dt (Sec)", "Record point if change is less than dV over a period of dt",
            10.0, ">=", 1e6, "<=");
        SlopeDeltaUse = new ParamB(false, "Slope Delta Use",
            "", "Use dV/dt", "Take point if voltage change is slower than specified rate");

        EType = new ParamC(eVoltageEType.Ref, "E type",
            "", "", "", ["E", "E Comp."], [eVoltageEType.Ref, eVoltageEType.Comp]);

        TermType = new ParamC(eScanTerm.None, "Terminate Type", "", "Termination Type", "",
            ["None", "Reverse Scan", "Terminate Scan"], [eScanTerm.None, eScanTerm.Reverse, eScanTerm.Terminate]);
        TermPol = new ParamF(0.3, "Terminate Pol", "", "when Potential < (Volts)", "", limitsVoltage);

        // The range choices and their enums both come from IIO so the combo text and values stay
        // paired by index.
        RangeI = new ParamC(eRangeI.NoChange, "Current Range", "Range", "I Range",
            "Select the current range for this experiment", IIO.LoadRateIAutoComboText(),
            IIO.LoadRateIAutoComboEnum());
    }

    /// <summary>
    /// Copies settings from another step by building new parameter objects from prev's, so the two
    /// steps do not share Param instances; run-time fields keep their defaults until RunStart.
    /// </summary>
    public ExpLoadScanC_DVM(ExpLoadScanC_DVM prev) : base(prev)
    {
        IsScanC = prev.IsScanC;
        // ShowIRange is always set true here rather than copied.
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
    /// Rejects a Reverse termination with no vertex in use, warning the user and returning false;
    /// every other combination passes.
    /// </summary>
    public override bool ExtraValidation(object? o = null)
    {
        bool res = true;
        if ((eScanTerm)TermType.Value == eScanTerm.Reverse
            && !Pol2Use.Value && !Pol3Use.Value)
        {
            res = false;
            MsgUtils.WarnBox("Reverse Scan requires a Vertex to be used.", "User Entry Validation");
        }
        return res;
    }

    /// <summary>
    /// The base section is read first; each value passes its current setting as the default, so a
    /// missing key keeps what the constructor or a prior load set.
    /// </summary>
    public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
    {
        base.LoadFromConfig(aCfg, aSection);

        //read from passed config file to override defaults,
        //if there is nothing in file then default provided in constructor is maintained
        Pol1.Value = aCfg.Read<double>(Pol1.Value, aSection, Pol1.NameSave);
        // Enum parameters hold a boxed Enum, so they are cast to their concrete type for the
        // generic read.
        Pol1Type.Value = aCfg.Read<eCurrentOrPowerPolType>((eCurrentOrPowerPolType)Pol1Type.Value, aSection, Pol1Type.NameSave);

        Pol2.Value = aCfg.Read<double>(Pol2.Value, aSection, Pol2.NameSave);
        Pol2Type.Value = aCfg.Read<eCurrentOrPowerPolType>((eCurrentOrPowerPolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
        Pol2Use.Value = aCfg.Read<bool>(Pol2Use.Value, aSection, Pol2Use.NameSave);

        Pol3.Value = aCfg.Read<double>(Pol3.Value, aSection, Pol3.NameSave);
        Pol3Type.Value = aCfg.Read<eCurrentOrPowerPolType>((eCurrentOrPowerPolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
        Pol3Use.Value = aCfg.Read<bool>(Pol3Use.Value, aSection, Pol3Use.NameSave);

        Pol4.Value = aCfg.Read<double>(Pol4.Value, aSection, Pol4.NameSave);
        Pol4Type.Value = aCfg.Read<eCurrentOrPowerPolType>((eCurrentOrPowerPolType)Pol4Type.Value, aSection, Pol4Type.NameSave);

        Duration.Value = aCfg.Read<double>(Duration.Value, aSection, Duration.NameSave);
        DurationType.Value = aCfg.Read<eDurationUnits>((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);

        ScanType.Value = aCfg.Read<eScanLinLog>((eScanLinLog)ScanType.Value, aSection, ScanType.NameSave);
        PolDeltaLinear.Value = aCfg.Read<double>(PolDeltaLinear.Value, aSection, PolDeltaLinear.NameSave);
        PolDeltaLog.Value = aCfg.Read<int>(PolDeltaLog.Value, aSection, PolDeltaLog.NameSave);
        SlopeDeltaPol.Value = aCfg.Read<double>(SlopeDeltaPol.Value, aSection, SlopeDeltaPol.NameSave);
        SlopeDeltaTime.Value = aCfg.Read<double>(SlopeDeltaTime.Value, aSection, SlopeDeltaTime.NameSave);
        SlopeDeltaUse.Value = aCfg.Read<bool>(SlopeDeltaUse.Value, aSection, SlopeDeltaUse.NameSave);

        TermType.Value = aCfg.Read<eScanTerm>((eScanTerm)TermType.Value, aSection, TermType.NameSave);
        TermPol.Value = aCfg.Read<double>(TermPol.Value, aSection, TermPol.NameSave);

        RangeI.Value = aCfg.Read<eRangeI>((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
    }

    /// <summary>
    /// Writes the same keys LoadFromConfig reads, in the same order, so a saved section
    /// round-trips.
    /// </summary>
    public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
    {
        base.SaveToConfig(aCfg, aSection);

        //save to config file is requested
        aCfg.Write(Pol1.Value, aSection, Pol1.NameSave);
        // Enum values are cast so they are written as their concrete enum type, matching the typed
        // read.
        aCfg.Write((eCurrentOrPowerPolType)Pol1Type.Value, aSection, Pol1Type.NameSave);

        aCfg.Write(Pol2.Value, aSection, Pol2.NameSave);
        aCfg.Write((eCurrentOrPowerPolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
        aCfg.Write(Pol2Use.Value, aSection, Pol2Use.NameSave);

        aCfg.Write(Pol3.Value, aSection, Pol3.NameSave);
        aCfg.Write((eCurrentOrPowerPolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
        aCfg.Write(Pol3Use.Value, aSection, Pol3Use.NameSave);

        aCfg.Write(Pol4.Value, aSection, Pol4.NameSave);
        aCfg.Write((eCurrentOrPowerPolType)Pol4Type.Value, aSection, Pol4Type.NameSave);

        aCfg.Write(Duration.Value, aSection, Duration.NameSave);
        aCfg.Write((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);

        aCfg.Write((eScanLinLog)ScanType.Value, aSection, ScanType.NameSave);
        aCfg.Write(PolDeltaLinear.Value, aSection, PolDeltaLinear.NameSave);
        aCfg.Write(PolDeltaLog.Value, aSection, PolDeltaLog.NameSave);
        aCfg.Write(SlopeDeltaPol.Value, aSection, SlopeDeltaPol.NameSave);
        aCfg.Write(SlopeDeltaTime.Value, aSection, SlopeDeltaTime.NameSave);
        aCfg.Write(SlopeDeltaUse.Value, aSection, SlopeDeltaUse.NameSave);

        aCfg.Write((eScanTerm)TermType.Value, aSection, TermType.NameSave);
        aCfg.Write(TermPol.Value, aSection, TermPol.NameSave);

        aCfg.Write((eRangeI)RangeI.Value, aSection, RangeI.NameSave);
    }

    /// <summary>
    /// Builds a semicolon-separated summary: base text, the used currents, duration, step spacing,
    /// termination, range and data-file description.
    /// </summary>
    public override string GetDescription
    {
        get
        {
            string scanstr = "";
            // Enum value 0 is the linear choice; any other value describes the log
            // points-per-decade instead.
            if ((int)(eScanLinLog)ScanType.Value == 0) //"Lin"
                scanstr = "; " + PolDeltaLinear.Text + " " + PolDeltaLinear.NameLong;
            else
                scanstr = "; " + PolDeltaLog.Text + " " + PolDeltaLog.NameLong;

            string termstr = "";
            // Reverse and Terminate share one format; None adds nothing.
            if ((eScanTerm)TermType.Value == eScanTerm.Reverse)
                termstr = $"; {TermType.Text} {TermPol.Text} V";
            else if ((eScanTerm)TermType.Value == eScanTerm.Terminate)
                termstr = $"; {TermType.Text} {TermPol.Text} V";

            // Start and final currents always appear; vertices only when their Use flag is set.
            string polstr = $"; {Pol1.NameShort} {Pol1.Text} {Pol1Type.Text}";
            if (Pol2Use.Value)
                polstr += $"; {Pol2.NameShort} {Pol2.Text} {Pol2Type.Text}";
            if (Pol3Use.Value)
                polstr += $"; {Pol3.NameShort} {Pol3.Text} {Pol3Type.Text}";
            polstr += $"; {Pol4.NameShort} {Pol4.Text} {Pol4Type.Text}";

            return base.GetDescription + polstr + "; " + Duration.Text + " "
                 + DurationType.Text + scanstr + termstr + "; " + RangeI.NameShort + ": " + RangeI.Text
                 + "; " + DataFileH.GetDescription();
        }
    }

    /// <summary>
    /// Estimate of how long it will take to complete point
    /// </summary>
    /// <returns>Duration in seconds</returns>
    public override long DurationEstimateS(double aPrevE, ExpFRA_DVM? expFRA)
    {
        // A positive estimate from the base class takes precedence over the scan estimate.
        long dur = base.DurationEstimateS(aPrevE, expFRA);
        if (dur > 0)
            return dur;

        // Duration is truncated to whole units before scaling, so 1.5 minutes counts as 60 s.
        switch ((Enum)DurationType.Value)
        {
            case eDurationUnits.Seconds:
                dur = (int)Duration.Value;
                break;
            case eDurationUnits.Minutes:
                dur = (int)Duration.Value * 60;
                break;
            case eDurationUnits.Hours:
                dur = (int)Duration.Value * 60 * 60;
                break;
        }

        // Linear case: total current travel divided by the step size gives the step count, times
        // the per-step time.
        if ((int)(eScanLinLog)ScanType.Value == 0) //"Lin"
        {
            double polPrev, polNext, iSum, iPrev;
            // polPrev keeps Pol1 as the reference for vs. Initial and iPrev tracks the last target
            // for vs. Previous; iSum starts at 0.
            iPrev = polNext = polPrev = Pol1.Value;
            iSum = Math.Abs(polNext - polPrev);
            if (Pol2Use.Value)
            {
                // Absolute or an unknown type starts from 0, so the offset becomes the target
                // itself.
                switch (Pol2Type.Value)
                {
                    case eCurrentOrPowerPolType.Prev: //"vs. Previous",
                        polNext = iPrev;
                        break;
                    case eCurrentOrPowerPolType.Initial: //"vs. Initial"
                        polNext = polPrev;
                        break;
                    case eCurrentOrPowerPolType.Abs: //"Absolute"
                    default:
                        polNext = 0.0;
                        break;
                }
                // Example: Pol1 0, Pol2 Absolute 0.5 used, Pol4 vs. Initial 0 gives iSum 0.5 + 0.5
                // = 1.0.
                polNext += Pol2.Value;
                iSum += Math.Abs(polNext - iPrev);
                iPrev = polNext;
            }
            if (Pol3Use.Value)
            {
                switch (Pol3Type.Value)
                {
                    case eCurrentOrPowerPolType.Prev: //"vs. Previous",
                        polNext = iPrev;
                        break;
                    case eCurrentOrPowerPolType.Initial: //"vs. Initial"
                        polNext = polPrev;
                        break;
                    case eCurrentOrPowerPolType.Abs: //"Absolute"
                    default:
                        polNext = 0.0;
                        break;
                }
                polNext += Pol3.Value;
                iSum += Math.Abs(polNext - iPrev);
                iPrev = polNext;
            }
            switch (Pol4Type.Value)
            {
                case eCurrentOrPowerPolType.Prev: //"vs. Previous",
                    polNext = iPrev;
                    break;
                case eCurrentOrPowerPolType.Initial: //"vs. Initial"
                    polNext = polPrev;
                    break;
                case eCurrentOrPowerPolType.Abs: //"Absolute"
                default:
                    polNext = 0.0;
                    break;
            }
            polNext += Pol4.Value;
            iSum += Math.Abs(polNext - iPrev);
            // Continuing the example with 60 s per step and 0.1 A steps: 60 * 1.0 / 0.1 = 600 s.
            return (long)(dur * iSum / PolDeltaLinear.Value);
        }

        //handle case of log for count
        double npol = 1;
        // One count per leg: the final leg plus each used vertex.
        if (Pol2Use.Value) npol++;
        if (Pol3Use.Value) npol++;
        // Per-leg time is the per-step time times points per decade times three; for 60 s, one leg
        // and 5 points this is 900 s.
        return (long)(dur * npol * PolDeltaLog.Value * 3);
    }

    /// <summary>
    /// Prepares the run: switches the instrument on in current control, sets the range, builds the
    /// segment list, applies the first current and resets timing and slope state. Must precede
    /// RunSave.
    /// </summary>
    public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint,
        ref AcquireRunState aRunState, List<int> aRpList)
    {
        eGoto res = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);

        //set instrument to current control mode and standard voltage and current ranges
        RunPstatOn(aStatus, aRunState, false);
        // Both calls pass false, matching the other on-switch above.
        RunPSOn(aStatus, aRunState, false);

        // The background choice is taken from the run state; a value whose integer is -2 or more
        // then replaces the run-state range with the chosen one.
        if ((eRangeI)RangeI.Value == eRangeI.BackGround)
            aRunState.RangeI = aRunState.RangeIBackground;
        if ((int)(eRangeI)RangeI.Value >= -2)
            aRunState.RangeI = (eRangeI)RangeI.Value;
        // The same range index is sent for all three range arguments.
        aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

        //polarization
        polRun.Clear();

        // First save deadline is one step duration after the run start, in ms; 60 s gives 60000.
        switch ((eDurationUnits)DurationType.Value)
        {
            case eDurationUnits.Seconds:
                savePtsMS = (long)(Duration.Value * 1000.0);
                break;
            case eDurationUnits.Minutes:
                savePtsMS = (long)(Duration.Value * 60.0 * 1000.0);
                break;
            case eDurationUnits.Hours:
                savePtsMS = (long)(Duration.Value * 60.0 * 60.0 * 1000.0);
                break;
        }

        double initalPol, prevPol, startPol, toPol;
        // Both relative choices add Pol1 to the run's present current; a non-enum or unknown type
        // starts at 0.
        if (Pol1Type.Value is eCurrentOrPowerPolType)
            switch ((eCurrentOrPowerPolType)Pol1Type.Value)
            {
                case eCurrentOrPowerPolType.Prev: //"vs. Previous",
                    initalPol = aRunState.I + Pol1.Value;
                    break;
                case eCurrentOrPowerPolType.Initial: //"vs. Initial"
                    initalPol = aRunState.I + Pol1.Value;
                    break;
                case eCurrentOrPowerPolType.Abs: //"Absolute"
                    initalPol = Pol1.Value;
                    break;
                default:
                    initalPol = 0.0;
                    break;
            }
        else initalPol = 0.0;
        // initalPol keeps the unclamped start value for vs. Initial targets, while startPol may be
        // clamped below.
        startPol = initalPol;

        // A log scan cannot start at or near zero, so anything below 0.0001 A starts at 0.01 A
        // instead.
        if ((eScanLinLog)ScanType.Value == eScanLinLog.Log)
            if (startPol < 0.0001)
                startPol = 0.01;

        //compute segments
        toPol = startPol;
        // prevPol holds the last target so vs. Previous vertices chain from it.
        prevPol = toPol;

        // Each used vertex adds one segment from the last target to its own target.
        if (Pol2Use.Value)
        {
            startPol = toPol;
            // If the type is not a known choice, toPol keeps the previous target and the segment
            // has zero length.
            if (Pol2Type.Value is eCurrentOrPowerPolType)
                switch ((eCurrentOrPowerPolType)Pol2Type.Value)
                {
                    case eCurrentOrPowerPolType.Prev: //"vs. Previous",
                        toPol = prevPol + Pol2.Value;
                        break;
                    case eCurrentOrPowerPolType.Initial: //"vs. Initial"
                        toPol = initalPol + Pol2.Value;
                        break;
                    case eCurrentOrPowerPolType.Abs: //"Absolute"
                        toPol = Pol2.Value;
                        break;
                }
            // The same clamp keeps each log target positive for the Log10 calls in RunSave.
            if ((eScanLinLog)ScanType.Value == eScanLinLog.Log)
                if (toPol < 0.0001)
                    toPol = 0.01;
            prevPol = toPol;
            // In log mode only the sign of the step is used, so its size stays 1.0.
            double pstep = 1.0;
            if ((int)(eScanLinLog)ScanType.Value == 0) //"Lin"
                pstep = PolDeltaLinear.Value;
            // The step sign follows the direction of travel; for 0.5 down to 0 with 0.1 steps the
            // step is -0.1.
            if (toPol < startPol) pstep = -pstep;
            // Example with Pol1 0, Pol2 Absolute 0.5 used and Pol4 vs. Initial 0: segments are 0
            // to 0.5 by +0.1, then 0.5 to 0 by -0.1.
            polRun.Add(new RunScanSeg(startPol, toPol, pstep));
        }
        if (Pol3Use.Value)
        {
            startPol = toPol;
            if (Pol3Type.Value is eCurrentOrPowerPolType)
                switch ((eCurrentOrPowerPolType)Pol3Type.Value)
                {
                    case eCurrentOrPowerPolType.Prev: //"vs. Previous",
                        toPol = prevPol + Pol3.Value;
                        break;
                    case eCurrentOrPowerPolType.Initial: //"vs. Initial"
                        toPol = initalPol + Pol3.Value;
                        break;
                    case eCurrentOrPowerPolType.Abs: //"Absolute"
                        toPol = Pol3.Value;
                        break;
                }
            if ((eScanLinLog)ScanType.Value == eScanLinLog.Log)
                if (toPol < 0.0001)
                    toPol = 0.01;
            prevPol = toPol;
            double pstep = 1.0;
            if ((int)(eScanLinLog)ScanType.Value == 0) //"Lin"
                pstep = PolDeltaLinear.Value;
            if (toPol < startPol) pstep = -pstep;
            polRun.Add(new RunScanSeg(startPol, toPol, pstep));
        }
        // The final segment always runs from the last target to the Pol4 target.
        startPol = toPol;
        if (Pol4Type.Value is eCurrentOrPowerPolType)
            switch ((eCurrentOrPowerPolType)Pol4Type.Value)
            {
                case eCurrentOrPowerPolType.Prev: //"vs. Previous",
                    toPol = prevPol + Pol4.Value;
                    break;
                case eCurrentOrPowerPolType.Initial: //"vs. Initial"
                    toPol = initalPol + Pol4.Value;
                    break;
                case eCurrentOrPowerPolType.Abs: //"Absolute"
                    toPol = Pol4.Value;
                    break;
            }
        if ((eScanLinLog)ScanType.Value == eScanLinLog.Log)
            if (toPol < 0.0001)
                toPol = 0.01;
        double mstep = 1.0;
        if ((int)(eScanLinLog)ScanType.Value == 0) //"Lin"
            mstep = PolDeltaLinear.Value;
        if (toPol < startPol) mstep = -mstep;
        polRun.Add(new RunScanSeg(startPol, toPol, mstep));

        //select constant current on instrument
        aRunState.ControlMode = E_ControlMode.Current;
        // The first segment's start is the first current applied; later segments continue from
        // whatever current the scan has reached.
        RunScanSeg temp = polRun[0];
        aRunState.I = temp.StartPol;

        aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I);

        //set measurement rate based on experiment duration unit;
        double dur;
        // Per-step duration in seconds; unlike the switch above, an unknown unit falls back to
        // seconds.
        switch ((eDurationUnits)DurationType.Value)
        {
            case eDurationUnits.Minutes:
                dur = Duration.Value * 60.0;
                break;
            case eDurationUnits.Hours:
                dur = Duration.Value * 60.0 * 60.0;
                break;
            case eDurationUnits.Seconds:
            default:
                dur = Duration.Value;
                break;
        }
        // With dV/dt tracking the window length sets the rate instead of the step duration.
        double rate = dur;
        if (SlopeDeltaUse.Value)
            rate = SlopeDeltaTime.Value;
        // Sample count is five per second of rate, clamped to 1..50; 60 s gives 50, 0.1 s gives 1.
        int cnt = (int)(rate * 5);
        if (cnt < 1) cnt = 1;
        if (cnt > 50) cnt = 50;
        // The measurement interval is capped at 0.1 s, so longer steps still sample at 0.1 s.
        double measRate = rate;
        if (measRate > 0.1) measRate = 0.1;
        aRunState.torvavo890.SetMeasRate(measRate, measRate, 0.0, 0.0, false, false, cnt);

        //save points at fixed rate:
        segmentTimeMS = (long)(dur * 1000);

        //if we are monitoring slope, setup for that
        slopeStdPrev = 0;
        slopeDelta = 0;
        slopePts = 0;
        // The first dV/dt window ends SlopeDeltaTime seconds after the run start, with an empty
        // sum and no previous average.
        slopeShiftMS = (long)(SlopeDeltaTime.Value * 1000.0);

        return res;
    }

    /// <summary>
    /// Called with each batch of new points: saves the newest point when the dV/dt test or the
    /// fixed-time test passes, then steps the current, moving to the next segment or returning
    /// NextStep when the scan is done.
    /// </summary>
    public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint,
        ref AcquireRunState aRunState, ref List<DataPoint> aDataList,
        ref List<DataPoint> aSaveList)
    {
        eGoto res = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

        // test means a point is due now; save means the active segment is finished.
        bool save = false;
        bool test = false;

        //do adjustments for Slope Tracking
        //if slope rate isn't within dV/dt limits save and clear
        if (SlopeDeltaUse.Value && aDataList.Count > 0)
        {
            // ts ends as the elapsed time of the last point in the batch; every point's element 11
            // is added to the window sum.
            long ts = 0;
            int i;
            for (i = 0; i < aDataList.Count; i++)
            {
                DataPoint dpt = aDataList[i];
                ts = dpt.TimeMS - runStartMS;
                //and the point to the average
                slopeDelta += dpt.DataArray[11];
                slopePts++;
            }
            // The window is only judged once the batch reaches its end time; earlier batches keep
            // adding to the same sum.
            if (ts >= slopeShiftMS)
            {
                //compute average delta voltge of last dt
                slopeDelta /= slopePts;
                //test if it is within dV
                if (Math.Abs(slopeDelta - slopeStdPrev) < SlopeDeltaPol.Value)
                {
                    //Save and go next if we have gone no faster than
                    test = true;
                    // Example: dV 0.005 with window averages 0.700 then 0.703 gives a difference
                    // of 0.003, so a point is saved early and the fixed deadline is pushed a full
                    // step past this time.
                    savePtsMS = ts + segmentTimeMS;
                }
                // The window average always becomes the new reference, whether or not it passed.
                slopeStdPrev = slopeDelta;
                slopeDelta = 0;
                slopePts = 0;
                // Windows advance in fixed steps of dt from the run start, not from ts, so 10 s
                // windows end at 10, 20, 30 s.
                slopeShiftMS += (long)(SlopeDeltaTime.Value * 1000.0);
            }

        }
        //Same second test as Constant I
        if (!test)
            if (aDataList.Count > 0)
                if (aDataList.Last<DataPoint>().TimeMS - runStartMS + 10 > savePtsMS)
                {
                    test = true;
                    savePtsMS += segmentTimeMS;
                }

        // The 10 ms slack lets a point just before the deadline count: with a 60000 ms deadline a
        // point at 59995 ms saves.
        if (!test) return res;

        // Only the newest point of the batch is saved.
        aSaveList.Add(aDataList.Last<DataPoint>());
        // The point number grows by the size of the save list, including any points the base class
        // added.
        runPointNo += aSaveList.Count;

        // Segment-end tests use a half-step margin so rounding drift is not mistaken for an
        // unreached end.
        RunScanSeg seg = polRun[0];
        //Proceed to next scan, here we consider entering deltas too small as being equal
        if ((int)(eScanLinLog)ScanType.Value == 0) //"Lin"
        {
            // Linear example: stepping +0.1 toward 0.5, at 0.45 the test gives 0.5, not past 0.5,
            // so scanning goes on; at 0.5 it gives 0.55 and the segment ends.
            if ((seg.StepPol > 0) && (aRunState.I + seg.StepPol / 2.0 > seg.EndPol))
                save = true;
            if ((seg.StepPol < 0) && (aRunState.I + seg.StepPol / 2.0 < seg.EndPol))
                save = true;
        }
        else
        {
            // Log version of the same test in decades: with 5 points per decade at 1 A the
            // half-step value is 10^0.1 ≈ 1.259, so an end of 1.2 counts as reached.
            if ((seg.StepPol > 0) && (Math.Pow(10.0, Math.Log10(aRunState.I) + 1.0 / PolDeltaLog.Value / 2.0) > seg.EndPol))
                save = true;
            if ((seg.StepPol < 0) && (Math.Pow(10.0, Math.Log10(aRunState.I) - 1.0 / PolDeltaLog.Value / 2.0) < seg.EndPol))
                save = true;
        }

        //decide to terminate
        if ((eScanTerm)TermType.Value == eScanTerm.Reverse
            && aDataList.Last<DataPoint>().DataArray[11] < TermPol.Value)
            save = true;
        // Reverse only ends the active segment; Terminate also empties the list so the step ends
        // below.
        if ((eScanTerm)TermType.Value == eScanTerm.Terminate
            && aDataList.Last<DataPoint>().DataArray[11] < TermPol.Value)
        {
            save = true;
            polRun.Clear();
        }

        // At the last segment, or after Terminate, the step finishes without changing the current.
        if (save)
        {
            if (polRun.Count <= 1)
            {
                //final point, go next
                res = eGoto.NextStep;
                return res;
            }
            //done current potential
            polRun.RemoveAt(0);
        }

        //advance the polarization
        if ((int)(eScanLinLog)ScanType.Value == 0) //"Lin"
            aRunState.I += polRun[0].StepPol;
        else
        if (polRun[0].StepPol > 0)
            aRunState.I = Math.Pow(10.0, Math.Log10(aRunState.I) + 1.0 / PolDeltaLog.Value);
        else
            aRunState.I = Math.Pow(10.0, Math.Log10(aRunState.I) - 1.0 / PolDeltaLog.Value);
        // The current is advanced after every save, by StepPol in a linear scan or by the
        // per-decade factor in a log scan, and sent to the instrument at once.
        aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, aRunState.I);

        // Returns the base result unless the scan ended above.
        return res;
    }
}
