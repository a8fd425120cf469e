/*
 * Defines one potentiostatic constant-voltage experiment step. It holds the editable settings:
 * applied potential and what it is measured against, duration and its unit, current range,
 * bandwidth and E type, along with acquisition and termination helpers. The constructors either
 * build defaults or rebuild every setting from another step. LoadFromConfig and SaveToConfig
 * handle the same keys after the base class does its part. RunStart programs the instrument and
 * switches outputs on, RunSave drains pending points on each call until the run finishes, and
 * RunStop stops the step before the base stop.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.ViewModels;

public partial class ExpPstatCV_DVM : ExpItem
{
    /// <summary>
    /// Applied potential in volts; PolType picks its reference: reference, open circuit or
    /// previous.
    /// </summary>
    [ObservableProperty] private ParamF pol;
    [ObservableProperty] private ParamC polType;

    [ObservableProperty] private ParamC rangeI;
    [ObservableProperty] private ParamC bandwidth;

    [ObservableProperty] private ParamF duration;
    [ObservableProperty] private ParamC durationType;

    /// <summary>
    /// Acquisition rates and termination tests; both are built with 'I' by default and rebuilt from
    /// the source step when copying.
    /// </summary>
    [ObservableProperty] private DAQHelper daq;
    [ObservableProperty] private TermHelper term;

    /// <summary>
    /// These display flags get the same fixed values in both constructors: ShowControl false, the
    /// other two true.
    /// </summary>
    [ObservableProperty] private bool showControl;
    [ObservableProperty] private ParamC eType;

    [ObservableProperty] private bool showBandwidth;
    [ObservableProperty] private bool showIRange;

    public ExpPstatCV_DVM() : base("PSTAT: Constant V")
    {
        ExpType = eExpType.PstatConstV;

        Term = new TermHelper('I');
        Daq = new DAQHelper('I');

        // Slow and fast rates are both limited to the pstat rate interval from the InstrInfo
        // singleton.
        Daq.RateSlow.Limits(InstrInfo.GetInstance.PstatRateInterval);
        Daq.RateFast.Limits(InstrInfo.GetInstance.PstatRateInterval);

        ShowControl = false;
        ShowBandwidth = true;
        ShowIRange = true;

        Pol = new ParamF(0, "Pol", "Volts",
            "Applied Potential (Volts)", "Voltage to be applied", InstrInfo.GetInstance.PstatRateE);
        PolType = new ParamC(ePstatVoltagePolType.OC, "Pol type", "", "",
            "Selects how the applied potential is calculated",
            new[] { "vs. Reference", "vs. Open Circuit", "vs. Previous" },
            new Enum[] { ePstatVoltagePolType.Ref, ePstatVoltagePolType.OC, ePstatVoltagePolType.Prev });
        // Defaults to 60, allowed range 0.001 to 1000000 inclusive, in the unit chosen by
        // DurationType.
        Duration = new ParamF(60, "Duration", "Duration", "Duration", "Total time for this experiment", 0.001, ">=",
            1000000, "<=");
        DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "",
            new[] { "Seconds", "Minutes", "Hours" },
            new Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });
        // Both the choice texts and their enum values come from IIO.
        RangeI = new ParamC(ePstatRangeI.High, "Current Range", "Range", "I Range",
            "Select the current range for this experiment", IIO.PstatRateIComboText(), IIO.PstatRateIComboEnum());
        Bandwidth = new ParamC(ePstatBandwidth.Low, "Bandwidth", "", "", "", new[] { "High", "Low" },
            new Enum[] { ePstatBandwidth.High, ePstatBandwidth.Low });
        EType = new ParamC(eVoltageEType.Ref, "E type", "", "", "", new[] { "E", "E Comp." },
            new Enum[] { eVoltageEType.Ref, eVoltageEType.Comp });
    }

    /// <summary>
    /// Only the acquisition helper contributes checks here; further checks could be combined with
    /// the same &amp;= pattern.
    /// </summary>
    public override bool ExtraValidation(object? o = null)
    {
        var valid = true;
        valid &= Daq.ExtraValidation();
        return valid;
    }

    /// <summary>
    /// Each parameter and helper gets a new object constructed from the matching member of prev.
    /// </summary>
    public ExpPstatCV_DVM(ExpPstatCV_DVM prev) : base(prev)
    {
        Daq = new DAQHelper(prev.Daq);
        Term = new TermHelper(prev.Term);

        ShowControl = false;
        ShowBandwidth = true;
        ShowIRange = true;

        Pol = new ParamF(prev.Pol);
        PolType = new ParamC(prev.PolType);

        Duration = new ParamF(prev.Duration);
        DurationType = new ParamC(prev.DurationType);

        RangeI = new ParamC(prev.RangeI);
        Bandwidth = new ParamC(prev.Bandwidth);

        EType = new ParamC(prev.EType);
    }

    /// <summary>
    /// The base section is read first, then the helpers, then each field by its NameSave key. The
    /// current value is passed in and the result replaces it; choice parameters are cast to their
    /// enum so Read receives the enum type.
    /// </summary>
    public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
    {
        base.LoadFromConfig(aCfg, aSection);

        Daq.LoadFromConfig(aCfg, aSection);
        Term.LoadFromConfig(aCfg, aSection);

        Pol.Value = aCfg.Read(Pol.Value, aSection, Pol.NameSave);
        PolType.Value = aCfg.Read((ePstatVoltagePolType)PolType.Value, aSection,
            PolType.NameSave);

        Duration.Value = aCfg.Read(Duration.Value, aSection, Duration.NameSave);
        DurationType.Value =
            aCfg.Read((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);

        RangeI.Value = aCfg.Read((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
        Bandwidth.Value = aCfg.Read((ePstatBandwidth)Bandwidth.Value, aSection,
            Bandwidth.NameSave);

        EType.Value = aCfg.Read((eVoltageEType)EType.Value, aSection, EType.NameSave);
    }

    /// <summary>
    /// Writes the same keys as LoadFromConfig, in the same order and with the same enum casts.
    /// </summary>
    public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
    {
        base.SaveToConfig(aCfg, aSection);

        Daq.SaveToConfig(aCfg, aSection);
        Term.SaveToConfig(aCfg, aSection);

        aCfg.Write(Pol.Value, aSection, Pol.NameSave);
        aCfg.Write((ePstatVoltagePolType)PolType.Value, aSection, PolType.NameSave);

        aCfg.Write(Duration.Value, aSection, Duration.NameSave);
        aCfg.Write((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);

        aCfg.Write((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
        aCfg.Write((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);

        aCfg.Write((eVoltageEType)EType.Value, aSection, EType.NameSave);
    }

    /// <summary>
    /// Bandwidth and E type are left out of this semicolon-separated summary.
    /// </summary>
    public override string GetDescription =>
        $"{base.GetDescription}; "
        + $"{Pol.NameShort} {Pol.Text} {PolType.Text}; "
        + $"{Duration.Text} {DurationType.Text}; "
        + $"{Daq.GetDescription()}; "
        + $"{RangeI.NameShort}: {RangeI.Text}; "
        + $"{Term.GetDescription()}; "
        + $"{DataFileH.GetDescription()}";

    /// <summary>
    /// A positive base estimate wins. Otherwise Duration is converted to seconds, e.g. 2 hours
    /// gives 2*60*60 = 7200. An unmatched unit leaves the base value.
    /// </summary>
    public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
    {
        var duration = base.DurationEstimateS(aPrevE, expFRA);
        if (duration > 0) return duration;

        switch (DurationType.Value)
        {
            case eDurationUnits.Seconds:
                duration = (int)Duration.Value;
                break;
            case eDurationUnits.Minutes:
                duration = (int)Duration.Value * 60;
                break;
            case eDurationUnits.Hours:
                duration = (int)Duration.Value * 60 * 60;
                break;
        }

        return duration;
    }

    public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState,
        List<int> aRpList)
    {
        var voltageNextStep = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);

        // Clears the instrument and then sets range and bandwidth as integer enum values; the last
        // two arguments are zero.
        aRunState.torvavo890.Set885Clear();
        aRunState.torvavo890.Set885Pstat((int)(ePstatRangeI)RangeI.Value, (int)(ePstatBandwidth)Bandwidth.Value, 0, 0);

        // The interval is kept as a double in seconds, so 1.5 minutes gives 90.0; if no unit
        // matches it stays 0.
        var interval = 0.0;
        switch (DurationType.Value)
        {
            case eDurationUnits.Seconds:
                interval = Duration.Value;
                break;
            case eDurationUnits.Minutes:
                interval = Duration.Value * 60.0;
                break;
            case eDurationUnits.Hours:
                interval = Duration.Value * 60.0 * 60.0;
                break;
        }

        // Only the slow rate is passed as the sampling rate.
        var rate = Daq.RateSlow.Value;

        // Termination switches are converted to 0/1 integers for Set885AddPStatic.
        var xltuse = 0;
        if (Term.UseXlt.Value) xltuse = 1;
        var xgtuse = 0;
        if (Term.UseXgt.Value) xgtuse = 1;
        var dxuse = 0;
        if (Term.UseDxDt.Value) dxuse = 1;

        // Resets the current and selects potential control before the static step is added.
        aRunState.I = 0.0;
        aRunState.ControlMode = E_ControlMode.Potential;
        aRunState.torvavo890.Set885AddPStatic(Pol.Value, (int)(ePstatVoltagePolType)PolType.Value, interval, rate,
            xltuse, Term.XltVal.Value, xgtuse, Term.XgtVal.Value, dxuse, Term.DXVal.Value, Term.DtXVal.Value);

        // Acquisition and temperature-change termination are both initialised from runStartMS
        // before the outputs change.
        Daq.RunInit(runStartMS, aRunState);
        Term.RunDeltaTempInit();

        // The power supply is switched off and the potentiostat on; the simulation then gets the
        // same interval and rate as the instrument.
        RunPSOn(aStatus, aRunState, false);
        RunPstatOn(aStatus, aRunState, true);
        RunPstatSim(interval, rate, runStartMS);

        return voltageNextStep;
    }

    public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
    {
        // The pstat step is stopped before the base stop logic runs.
        RunPstatStopStep(aRunState);
        return base.RunStop(aStatus, aPoint, ref aRunState);
    }

    public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState,
        ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
    {
        var goTo = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

        // The temperature-change termination is tested on every save pass.
        Term.RunDeltaTempTest(aPoint, aRunState);

        // aDataList is emptied here; converted points go only to aSaveList.
        aDataList.Clear();
        PstatPoint pstatPoint;

        // Reads points from the run state until none remain. A point is saved only while
        // RunPstatDataValid holds and points are available.
        do
        {
            pstatPoint = new PstatPoint(aRunState);
            if (RunPstatDataValid && pstatPoint.PointsAvialable > 0)
            {
                var point = pstatPoint.PstatPointToDataPoint(aPoint);
                aSaveList.Add(point);
                if (pstatPoint.Terminated)
                {
                    // User terminated expt manually but we did save acquired data
                }
            }
        } while (pstatPoint.PointsAvialable > 0);

        // A finished run overrides the base result with NextStep; otherwise the base result is
        // returned.
        if (RunPstatFinished)
            goTo = eGoto.NextStep;

        // Advances by the size of aSaveList after this pass, including anything the base call
        // added.
        runPointNo += aSaveList.Count;

        return goTo;
    }
}
