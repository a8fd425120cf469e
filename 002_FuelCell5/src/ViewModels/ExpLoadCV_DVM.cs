/*
 * Implements a constant-voltage load experiment step. It holds settings for the applied potential
 * and its reference, duration, current range, iR compensation and bandwidth, and persists the
 * potential, duration, range and E-type settings to a config section. RunStart sets the current
 * range, turns the chosen potential into an absolute setpoint, sends it to the instrument, and
 * prepares the acquisition and termination helpers. RunSave then scans incoming points and ends
 * the step when the duration runs out or a termination test fires. RunStart must run first because
 * it sets DurationMS and the run start time.
 */
using System;
using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.ViewModels;

public partial class ExpLoadCV_DVM : ExpItem {

    [ObservableProperty]
    ParamF pol;
    [ObservableProperty]
    ParamC polType;

    [ObservableProperty]
    ParamC rangeI;

    [ObservableProperty]
    ParamC bandwidth;

    [ObservableProperty]
    ParamF duration;
    [ObservableProperty]
    ParamC durationType;

    [ObservableProperty]
    DAQHelper daq;
    [ObservableProperty]
    TermHelper term;

    [ObservableProperty]
    ParamC eType;

    [ObservableProperty]
    bool showControl;
    [ObservableProperty]
    bool showBandwidth;
    [ObservableProperty]
    bool showIRange;

    /// <summary>
    /// The defaults are 0 V relative to open circuit, 60 seconds, an unchanged current range,
    /// uncompensated E and low bandwidth, with the termination and acquisition helpers keyed on
    /// 'I'.
    /// </summary>
    public ExpLoadCV_DVM() : base("Constant V") {
        this.ExpType = eExpType.ConstV;
        this.Term = new TermHelper('I');
        this.Daq = new DAQHelper('I');
        this.ShowControl = true;
        this.ShowBandwidth = false;
        this.ShowIRange = true;

        this.Pol = new ParamF(0, "Pol", "Volts", "Applied Potential (Volts)", "Voltage to be applied", InstrInfo.GetInstance.LoadRateENeg );
        this.PolType = new ParamC(eVoltagePolType.OC, "Pol type", "", "", "Selects how the applied potential is calculated",
            new string[] { "Absolute", "vs. Open Circuit", "vs. Previous" },
            new Enum[] { eVoltagePolType.Ref, eVoltagePolType.OC, eVoltagePolType.Prev });
        // Duration is bounded from 1e-3 to 1e6 with inclusive comparisons, in whichever unit
        // DurationType selects.
        this.Duration = new ParamF(60, "Duration", "Duration", "Duration", "Total time for this experiment", 1e-3, ">=", 1e6, "<=");
        this.DurationType = new ParamC(eDurationUnits.Seconds, "Duration Type", "", "", "",
            new string[] { "Seconds", "Minutes", "Hours" },
            new Enum[] { eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours });
        this.RangeI = new ParamC(eRangeI.NoChange, "Current Range", "Range", "I Range", "Select the current range for this experiment", IIO.LoadRateIComboText(), IIO.LoadRateIComboEnum());
        this.EType = new ParamC(eVoltageEType.Ref, "E type", "", "", "Selects if iR compensated voltage is controlled",
            new string[] { "E", "E Comp." },
            new Enum[] { eVoltageEType.Ref, eVoltageEType.Comp });
        this.Bandwidth = new ParamC(ePstatBandwidth.Low, "Bandwidth", "", "", "",
            new string[] { "High", "Low" },
            new Enum[] { ePstatBandwidth.High, ePstatBandwidth.Low });
    }
    /// <summary>
    /// Each parameter and helper is rebuilt from prev through its own copy constructor, while the
    /// Show flags are reset to fixed values rather than taken from prev.
    /// </summary>
    public ExpLoadCV_DVM(ExpLoadCV_DVM prev) : base(prev) {
        this.Daq = new DAQHelper(prev.Daq);
        this.Term = new TermHelper(prev.Term);
        this.ShowControl = true;
        this.ShowBandwidth = false;
        this.ShowIRange = true;

        this.Pol = new ParamF(prev.Pol);
        this.PolType = new ParamC(prev.PolType);
        this.Duration = new ParamF(prev.Duration);
        this.DurationType = new ParamC(prev.DurationType);
        this.RangeI = new ParamC(prev.RangeI);
        this.EType = new ParamC(prev.EType);
        this.Bandwidth = new ParamC(prev.Bandwidth);
    }

    /// <summary>
    /// Only the acquisition helper is checked, and valid is ANDed so any added check can only turn
    /// the result false.
    /// </summary>
    public override bool ExtraValidation(object o = null) {
        bool valid = true;
        valid &= this.Daq.ExtraValidation();
        return valid;
    }
    /// <summary>
    /// Each enum parameter is cast to its enum type for the typed Read overload, and every key is
    /// the parameter's NameSave.
    /// </summary>
    public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection) {
        base.LoadFromConfig(aCfg, aSection);
        this.Daq.LoadFromConfig(aCfg, aSection);
        this.Term.LoadFromConfig(aCfg, aSection);
        this.Pol.Value = aCfg.Read(this.Pol.Value, aSection, this.Pol.NameSave);
        this.PolType.Value = aCfg.Read((eVoltagePolType)this.PolType.Value, aSection, this.PolType.NameSave);
        this.Duration.Value = aCfg.Read(this.Duration.Value, aSection, this.Duration.NameSave);
        this.DurationType.Value = aCfg.Read((eDurationUnits)this.DurationType.Value, aSection, this.DurationType.NameSave);
        this.RangeI.Value = aCfg.Read((eRangeI)this.RangeI.Value, aSection, this.RangeI.NameSave);
        this.EType.Value = aCfg.Read((eVoltageEType)this.EType.Value, aSection, this.EType.NameSave);
    }
    /// <summary>
    /// Writes the same keys in the same order that LoadFromConfig reads.
    /// </summary>
    public override void SaveToConfig(TORVAVOConfig aCfg, string aSection) {
        base.SaveToConfig(aCfg, aSection);
        this.Daq.SaveToConfig(aCfg, aSection);
        this.Term.SaveToConfig(aCfg, aSection);
        aCfg.Write(this.Pol.Value, aSection, this.Pol.NameSave);
        aCfg.Write((eVoltagePolType)this.PolType.Value, aSection, this.PolType.NameSave);
        aCfg.Write(this.Duration.Value, aSection, this.Duration.NameSave);
        aCfg.Write((eDurationUnits)this.DurationType.Value, aSection, this.DurationType.NameSave);
        aCfg.Write((eRangeI)this.RangeI.Value, aSection, this.RangeI.NameSave);
        aCfg.Write((eVoltageEType)this.EType.Value, aSection, this.EType.NameSave);
    }
    public override string GetDescription =>
        $"{base.GetDescription}; {this.Pol.NameShort} {this.Pol.Text} {this.PolType.Text}; {this.Duration.Text} {this.DurationType.Text}; {this.Daq.GetDescription()}; {this.RangeI.NameShort}: {this.RangeI.Text}; {this.Term.GetDescription()}; {this.DataFileH.GetDescription()}";

    /// <summary>
    /// A positive estimate from the base class wins, and an unmatched DurationType returns the base
    /// value unchanged.
    /// </summary>
    public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA) {
        long t = base.DurationEstimateS(aPrevE, expFRA);
        if (t > 0)
            return t;
        switch ((eDurationUnits)this.DurationType.Value) {
        case eDurationUnits.Seconds:
            // The cast truncates before scaling, so 1.5 minutes gives (int)1.5 * 60 = 60 seconds.
            t = (int)this.Duration.Value; break;
        case eDurationUnits.Minutes:
            t = (int)this.Duration.Value * 60; break;
        case eDurationUnits.Hours:
            t = (int)this.Duration.Value * 3600; break;
        }
        return t;
    }

    /// <summary>
    /// Set in RunStart and read in RunSave; while it is still 0, the first point tested in RunSave
    /// ends the step.
    /// </summary>
    private long DurationMS = 0;
    public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList) {
        eGoto b = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);
        ExpItem.RunPstatOn(aStatus, aRunState, false);
        ExpItem.RunPSOn(aStatus, aRunState, false);

        // BackGround selects the stored background range, and any value whose integer is at least
        // -2 is applied directly. Other values leave aRunState.RangeI unchanged.
        if ((eRangeI)this.RangeI.Value == eRangeI.BackGround)
            aRunState.RangeI = aRunState.RangeIBackground;
        if ((int)(eRangeI)this.RangeI.Value >= -2)
            aRunState.RangeI = (eRangeI)this.RangeI.Value;
        // The one selected range is passed for all three range arguments.
        aRunState.torvavo890.Set890eCurrentRange((int)aRunState.RangeI, (int)aRunState.RangeI, (int)aRunState.RangeI);

        // Unlike DurationEstimateS, fractions are kept here, so 1.5 minutes gives 90000 ms.
        switch ((eDurationUnits)this.DurationType.Value) {
        case eDurationUnits.Seconds:
            DurationMS = (long)(this.Duration.Value * 1000);
            break;
        case eDurationUnits.Minutes:
            DurationMS = (long)(this.Duration.Value * 60 * 1000);
            break;
        case eDurationUnits.Hours:
            DurationMS = (long)(this.Duration.Value * 60 * 60 * 1000);
            break;
        }

        // Absolute (Ref) uses Pol as given. For example, Pol 0.1 with OC and an OCP of 0.9 gives a
        // setpoint of 1.0 V.
        double pol = this.Pol.Value;
        switch ((eVoltagePolType)this.PolType.Value) {
        case eVoltagePolType.OC:
            pol += aRunState.OCP; // open circuit potential
            break;
        case eVoltagePolType.Prev:
            // In Prev mode the offset is taken from the same quantity, EiR or E, that this step
            // will control.
            if ((eVoltageEType)this.EType.Value == eVoltageEType.Comp)
                pol += aRunState.EiR;
            else
                pol += aRunState.E;
            break;
        }

        // Storing the setpoint in EiR or E makes it the previous value that a later step in Prev
        // mode adds to.
        if ((eVoltageEType)this.EType.Value == eVoltageEType.Comp) {
            aRunState.EiR = pol;
            aRunState.ControlMode = E_ControlMode.PotentialIR;
        }
        else {
            aRunState.E = pol;
            aRunState.ControlMode = E_ControlMode.Potential;
        }
        // The setpoint passed here is the one just stored, EiR in compensated mode and E otherwise.
        aRunState.torvavo890.SetLoadControl((int)aRunState.ControlMode, pol);

        // runStartMS comes from base.RunStart, so the helpers and the duration check share one
        // time origin.
        this.Daq.RunInit(this.runStartMS, aRunState);
        this.Term.RunTermInit(this.runStartMS);
        this.Term.RunDeltaTempInit();

        return b;
    }
    public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList) {
        eGoto b = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

        // The temperature-change test looks at aPoint once, before the list is scanned.
        bool anEndPoint = Term.RunDeltaTempTest(aPoint, aRunState);
        for (int i = 0; i < aDataList.Count; i += 1) {
            DataPoint iPt = aDataList[i];
            if ( Term.RunTermTest(iPt) )
                anEndPoint = true;
            bool save = false;
            if (this.Daq.RunSave(iPt))
                save = true;
            // The 10 ms allowance ends the step early; with DurationMS 60000, a point 59990 ms
            // after the start already counts.
            if (iPt.TimeMS - runStartMS + 10 >= this.DurationMS) {
                b = eGoto.NextStep;
                save = true;
            }
            if (anEndPoint) {
                // This assignment comes after the duration check, so a termination outcome
                // overrides NextStep when both apply to the same point.
                b = (eGoto)this.Term.GotoCB.Value;
                save = true;
            }
            if (save)
                aSaveList.Add(iPt);
            // Any outcome other than Continue empties the list, so i < Count fails and the loop
            // stops after this point. Points after an end condition are never tested or saved.
            if (b != eGoto.Continue)
                aDataList.Clear();
        }

        // The count covers everything in aSaveList, including any points base.RunSave added.
        this.runPointNo += aSaveList.Count;
        return b;
    }
}
