using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

namespace FuelCell5.Models;

/// <summary>
/// Helper class to manage parameters for DAQ (Data Acquisition)
/// </summary>
public partial class DAQHelper : ObservableValidator
{
    // parameters
    [ObservableProperty] private ParamB? rateTypeFixed;
    /// <summary>
    /// Exactly one of RateTypeFixed and RateTypeDelta is expected to be true; the config stores
    /// them together as a single Rate Type of 1 or 2.
    /// </summary>
    [ObservableProperty] private ParamB? rateTypeDelta;
    [ObservableProperty] private ParamF? rateSlow;
    [ObservableProperty] private ParamF? rateFast;
    [ObservableProperty] private ParamF? rateDelta;

    private char mode; // 'E' = electrode potential, 'I' = current

    /// <summary>
    /// Constructor with initial values
    /// </summary>
    public DAQHelper(char mode)
    {
        // Mode picks which DataArray slot RunSave watches and the unit shown for RateDelta, so it
        // must be 'E' or 'I'.
        this.mode = mode;
        if (this.mode == 'E')
        {
            RateTypeDelta = new ParamB(false, "delta-E", "Delta-E", "delta-E", "Record data when the signal changes");
            RateDelta = new ParamF(0.005, "Rate Delta", "Rate Delta", "Delta-E (Volts)",
                "Data point is saved if the signal changes by this amount",
                new ParamLimits<double>(0.001, ">=", +1000000, "<="));
        }
        else if (this.mode == 'I')
        {
            RateTypeDelta = new ParamB(false, "delta-I", "Delta-I", "delta-I", "Record data when the signal changes");
            RateDelta = new ParamF(0.005, "Rate Delta", "Rate Delta", "Delta-I (Amps)",
                "Data point is saved if the signal changes by this amount",
                new ParamLimits<double>(0.001, ">=", +1000000, "<="));
        }
        else
        {
            // Any other mode is rejected here, so the 0.0 fallback in RunSave is only reached by
            // an instance built with 'E' or 'I'.
            throw new Exception("Unsupported DAQ mode: " + mode);
        }

        RateTypeFixed = new ParamB(true, "Fixed", "Fixed", "Fixed Rate", "Record data at a fixed rate");
        RateSlow = new ParamF(10.0, "Rate Slow", "Rate Slow", "Time/Point (Sec)", "",
            InstrInfo.GetInstance.LoadRateInterval);
        RateFast = new ParamF(1.0, "Rate Fast", "Rate Fast", "Time/Point (Sec)", "",
            InstrInfo.GetInstance.LoadRateInterval);
    }

    /// <summary>
    /// Constructor copy from another DAQHelper object
    /// </summary>
    public DAQHelper(DAQHelper prev)
    {
        // Each parameter is rebuilt through its copy constructor, so edits to the copy go to its
        // own parameter objects rather than to prev's.
        mode = prev.mode;
        RateTypeFixed = new ParamB(prev.RateTypeFixed!);
        RateTypeDelta = new ParamB(prev.RateTypeDelta!);
        RateSlow = new ParamF(prev.RateSlow!);
        RateFast = new ParamF(prev.RateFast!);
        RateDelta = new ParamF(prev.RateDelta!);
    }

    /// <summary>
    /// Extra validation for the form to enable "OK" button.
    /// </summary>
    /// <returns>true if form should be accepted</returns>
    public bool ExtraValidation() {
        var ret = true;
        // Only checked in delta mode, because fixed mode never uses RateFast to decide what is
        // saved.
        if (RateTypeDelta!.Value && RateSlow!.Value < RateFast!.Value)
        {
            MsgUtils.WarnBox("Max. Time/Point must be greater than Min. Time/Point", "Data Acquisition");
            ret = false;
        }
        return ret;
    }
    
    /// <summary>
    /// Save parameter values to the Config.
    /// </summary>
    public void SaveToConfig(TORVAVOConfig cfg, string sec)
    {
        // Rate Type is 1 for fixed and 2 for delta; LoadFromConfig relies on these exact values.
        var rateType = 1;
        if (RateTypeDelta!.Value) rateType = 2;
        cfg.Write(rateType, sec, "Rate Type");
        cfg.Write(RateDelta!.Value, sec, RateDelta.NameSave);
        cfg.Write(RateSlow!.Value, sec, RateSlow.NameSave);
        cfg.Write(RateFast!.Value, sec, RateFast.NameSave);
    }

    /// <summary>
    /// Load parameter values from the Config file.
    /// </summary>
    public void LoadFromConfig(TORVAVOConfig cfg, string sec)
    {
        // rate
        var rateType = 1;
        // A stored value other than 1 or 2 leaves both rate flags false.
        rateType = cfg.Read(rateType, sec, "Rate Type");
        RateTypeFixed!.Value = rateType == 1;
        RateTypeDelta!.Value = rateType == 2;

        // Passing the current value as the default keeps the constructor value when the key is
        // absent.
        RateDelta!.Value = cfg.Read(RateDelta.Value, sec, RateDelta.NameSave);
        RateSlow!.Value = cfg.Read(RateSlow.Value, sec, RateSlow.NameSave);
        RateFast!.Value = cfg.Read(RateFast.Value, sec, RateFast.NameSave);
    }

    /// <summary>
    /// Get text display for the DAQ parameters
    /// </summary>
    public string GetDescription()
    {
        var s = "";
        if (RateTypeFixed!.Value)
        {
            s += RateTypeFixed.NameShort;
            s += " " + RateSlow!.Text + " Sec/Pt";
        }
        else
        {
            s += RateTypeDelta!.NameShort;
            // In delta mode RateSlow is the maximum time between points and RateFast the minimum.
            s += " " + RateSlow!.Text + " Sec/Pt";
            s += " " + RateFast!.Text + " Sec/Pt";
            s += " " + RateDelta!.Text + " /Pt";
        }

        return s;
    }

    // start of run
    private long mTimePrev; // time of previous point
    /// <summary>
    /// RunInit overwrites this value on every run start.
    /// </summary>
    private double mDataPrev = 9999;  // datapoint of previous point

    /// <summary>
    /// Initialization when starting a new run.
    /// </summary>
    /// <param name="aRunStartMS">Time when run start (milliseconds)</param>
    /// <param name="aRunState">The SAI Run state has the instrument</param>
    public void RunInit(long aRunStartMS, AcquireRunState aRunState)
    {
        if (RateTypeFixed!.Value)
        {
            // The filter is five counts per second of point time, clamped to 1..50; for example 10
            // s gives 50 and 0.1 s gives 1.
            var filter = (int)(RateSlow!.Value * 5);
            if (filter < 1) filter = 1;
            if (filter > 50) filter = 50;
            var brate = RateSlow.Value;
            // The instrument is never asked to measure slower than every 0.1 s, so there are
            // enough readings for RunSave to choose from.
            if (brate > 0.1) brate = 0.1; // Max rate for running analog outputs (SACV sequences)
            aRunState.torvavo890.SetMeasRate(brate, brate, 0.0, 0.0, false, false, filter);
        }
        else
        {
            // In delta mode the instrument rate follows RateFast, since signal changes have to be
            // checked that often.
            var filter = (int)(RateFast!.Value * 5);
            if (filter < 1) filter = 1;
            if (filter > 50) filter = 50;
            var brate = RateFast.Value;
            if (brate > 0.1) brate = 0.1; // Max rate for running analog outputs (SACV sequences)
            aRunState.torvavo890.SetMeasRate(brate, brate, 0.0, 0.0, false, false, filter);
        }

        // The event times are offsets from aRunStartMS in milliseconds, to match dataTime in
        // RunSave; for example 10 s gives 10000.
        mEventTimeSlow = (long)(RateSlow!.Value * 1000);
        mEventTimeFast = (long)(RateFast!.Value * 1000);
        mTimePrev = aRunStartMS;
        // Any real first reading differs from MaxValue by more than RateDelta, so the first check
        // after the fast time passes.
        mDataPrev = double.MaxValue; // forces the first point to be saved
    }

    /// <summary>
    /// Decide whether the data point should be saved.
    /// </summary>
    public bool RunSave(DataPoint aDataPoint)
    {
        var saveDataPoint = false;
        // The 10 ms slack lets a point that arrives just before its event time still count for it;
        // with mEventTimeSlow at 10000, a point at 9992 ms already qualifies.
        var dataTime = aDataPoint.TimeMS - mTimePrev + 10; // add 10 ms to compensate time for display window
        // Index 11 holds Vf and index 1 holds If in the DataArray.
        var dataVal = mode == 'E' ? aDataPoint.DataArray[11] : // return Vf
            mode == 'I' ? aDataPoint.DataArray[1] : // return If
            0.0;

        // Fixed time - decide whether to save data using time, fixed period
        if (RateTypeFixed!.Value && dataTime >= mEventTimeSlow)
        {
            while (dataTime >= mEventTimeSlow) mEventTimeSlow += (long)(RateSlow!.Value * 1000);
            // The loop moves the next event past the current time in whole periods, so a late
            // point causes one save and no burst of catch-up saves.
            saveDataPoint = true;
        }

        //Adaptive time - decide whether to save data using adaptive time and signal change
        if (RateTypeDelta!.Value)
            if (dataTime >= mEventTimeSlow)
            { // pass maximum time for reporting
                // When the maximum interval has passed, the point is saved whether or not the
                // signal changed.
                saveDataPoint = true;
                while (dataTime >= mEventTimeSlow)
                {
                    // The fast deadline is RateFast after the slow deadline just passed, so change
                    // checks start again before the next forced save.
                    mEventTimeFast = mEventTimeSlow + (long)(RateFast!.Value * 1000);
                    mEventTimeSlow += (long)(RateSlow!.Value * 1000); // do not check too frequently
                }

                // The saved value becomes the reference for the next change test.
                mDataPrev = dataVal;
            }
            else if (dataTime >= mEventTimeFast) // do not check too frequently
                if (Math.Abs(dataVal - mDataPrev) > RateDelta!.Value)
                {
                    // pass minimum time for reporting
                    saveDataPoint = true;
                    // A change-triggered save also pushes the forced save RateSlow past the new
                    // fast deadline, so a save is forced only after a quiet stretch.
                    while (dataTime >= mEventTimeFast)
                    {
                        mEventTimeSlow = mEventTimeFast + (long)(RateSlow!.Value * 1000);
                        mEventTimeFast += (long)(RateFast!.Value * 1000);
                    }

                    mDataPrev = dataVal;
                }

        return saveDataPoint;
    }

    // Event checking (ms)
    long mEventTimeSlow; // time to check points (slow rate)
    /// <summary>
    /// Both times are reset in RunInit and then only move forward during a run.
    /// </summary>
    long mEventTimeFast; // time to check signal change (fast rate)
    
    /// <summary>
    /// When delta mode is chosen, the RateSlow label changes to show that it is now a maximum
    /// interval.
    /// </summary>
    [RelayCommand]
    private void DeltaChecked() => RateSlow!.NameLong = "Max. Time/Point (Sec)";

    [RelayCommand]
    private void FixedChecked() => RateSlow!.NameLong = "Time/Point (Sec)";
}
