/*
 * Holds the end-of-step conditions for a run in voltage ('E') or current ('I') mode: a slope test
 * on the averaged reading, lower and upper bounds, a temperature-settle test and the goto target
 * used when one of them fires. The constructors build the parameter objects, and SaveToConfig and
 * LoadFromConfig move their values to and from one config section. At run time, RunTermInit and
 * RunDeltaTempInit reset private tracking fields. RunTermTest and RunDeltaTempTest are then fed
 * successive data points, keep window and timer state between calls, and return true once a
 * condition is met. GetDescription builds a short summary string.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.Models
{
  public partial class TermHelper : ObservableValidator
  {
    /// <summary>
    /// The mode character decides which channel the slope and bound tests read and which defaults
    /// and limits they get; any character other than 'E' or 'I' throws. The temperature and goto
    /// parameters are the same in both modes.
    /// </summary>
    public TermHelper(char mode)
    {
      mMode = mode;

      if (mMode == 'E')
      {
        UseDxDt = new ParamB(false, "Slope Delta Use", "use dE", "Use dE/dt", "End experiment if voltage change is slower than specified rate");
        // In voltage mode the slope threshold is an absolute change in volts, limited to 0.001 to
        // 100.
        DXVal = new ParamF(0.005, "Slope Delta Pol", "dE", "dE (Volts)", "End experiment if change is less than dE over a period of dt", new ParamLimits<double>(0.001, ">=", 100, "<="));
        DtXVal = new ParamF(60.0, "Slope Delta Time", "dt", "dt (Sec)", "End experiment if change is less than dE over a period of dt", new ParamLimits<double>(10, ">=", 1000 * 1000, "<="));
        UseXlt = new ParamB(false, "Term MinV use", "use E<", "Use E<", "End experiment if voltage is less than specified value");
        XltVal = new ParamF(0, "Term MinV", "E<", "E (Volts)<", "", new ParamLimits<double>(-100, ">=", 100, "<="));
        UseXgt = new ParamB(false, "Term MaxV use", "use E>", "Use E>", "End experiment if voltage is greater than specified value");
        XgtVal = new ParamF(20, "Term MaxV", "E>", "E (Volts)>", "", new ParamLimits<double>(-100, ">=", 100, "<="));
      }
      else if (mMode == 'I')
      {
        UseDxDt = new ParamB(false, "Slope Delta Use", "use dI", "Use dI/dt", "End experiment if current change is slower than specified rate");
        // In current mode the slope threshold is a percent of the window's average current, not
        // amps, limited to 0.1 to 100.
        DXVal = new ParamF(2, "Slope Delta Pol", "dI", "dI (%)", "End experiment if change is less than dI over a period of dt", new ParamLimits<double>(0.1, ">=", 100, "<="));
        DtXVal = new ParamF(60.0, "Slope Delta Time", "dt", "dt (Sec)", "End experiment if change is less than dI over a period of dt", new ParamLimits<double>(10, ">=", 1000 * 1000, "<="));
        UseXlt = new ParamB(false, "Term MinI use", "use I<", "Use I<", "End experiment if current is less than specified value");
        XltVal = new ParamF(0, "Term MinI", "I<", "I (Amps)<", "", new ParamLimits<double>(-100, ">=", 1000, "<="));
        UseXgt = new ParamB(false, "Term MaxI use", "use I>", "Use I>", "End experiment if current is greater than specified value");
        XgtVal = new ParamF(100, "Term MaxI", "I>", "I (Amps)>", "", new ParamLimits<double>(-100, ">=", 1000, "<="));
      }
      else
        throw new Exception($"Unsupported termination mode: {mode}");

      UseDTempDt = new ParamB(false, "Slope Delta TempUse", "use dTemp", "Use dTemp/dt", "End experiment if temperature is near the setpoint over a period");
      DTempVal = new ParamF(0.5, "Slope Delta Temp", "dTemp", "dTemp (C)", "End experiment if temperature is near the setpoint over a period", new ParamLimits<double>(0.1, ">=", 100, "<="));
      TempDtVal = new ParamF(60.0, "Slope Delta TempTime", "dt", "dt (Sec)", "End experiment if temperature is near the setpoint over a period", new ParamLimits<double>(10, ">=", 1000 * 1000, "<="));

      // The label array and the eGoto array are matched by index, so both must stay the same
      // length and in the same order.
      GotoCB = new ParamC(eGoto.NextStep, "Term Goto", "Goto", "Goto", "Select what happens when a termination event occurs",
        new[] { "Next Step", "End of Loop", "Exit Loop", "Exit List",  "Marker 1", "Marker 2", "Marker 3", "Marker 4", "Marker 5", "Marker 6", "Marker 7", "Marker 8" },
        new Enum[] { eGoto.NextStep, eGoto.EndLoop, eGoto.ExitLoop, eGoto.ExitList, eGoto.Marker1, eGoto.Marker2, eGoto.Marker3, eGoto.Marker4, eGoto.Marker5, eGoto.Marker6, eGoto.Marker7, eGoto.Marker8});
    }

    // copy constructor
    public TermHelper(TermHelper prev)
    {
      // New parameter objects are built from prev's. The run-time tracking fields are not taken
      // from prev and start from their field initializers, so the Init methods are still needed
      // before testing.
      mMode = prev.mMode;

      UseDxDt = new ParamB(prev.UseDxDt);
      DXVal = new ParamF(prev.DXVal);
      DtXVal = new ParamF(prev.DtXVal);

      UseXlt = new ParamB(prev.UseXlt);
      XltVal = new ParamF(prev.XltVal);
  
      UseXgt = new ParamB(prev.UseXgt);
      XgtVal = new ParamF(prev.XgtVal);
  
      UseDTempDt = new ParamB(prev.UseDTempDt);
      DTempVal = new ParamF(prev.DTempVal);
      TempDtVal = new ParamF(prev.TempDtVal);
  
      GotoCB = new ParamC(prev.GotoCB);
    }

    /// <summary>
    /// Each value is written under its parameter's NameSave key in section sec. The goto value is
    /// cast to eGoto, so it goes out as the enum.
    /// </summary>
    public void SaveToConfig(TORVAVOConfig cfg, string sec)
    {
      cfg.Write(UseDxDt.Value, sec, UseDxDt.NameSave);
      cfg.Write(DXVal.Value, sec, DXVal.NameSave);
      cfg.Write(DtXVal.Value, sec, DtXVal.NameSave);

      cfg.Write(UseDTempDt.Value, sec, UseDTempDt.NameSave);
      cfg.Write(DTempVal.Value, sec, DTempVal.NameSave);
      cfg.Write(TempDtVal.Value, sec, TempDtVal.NameSave);
  
      cfg.Write(UseXlt.Value, sec, UseXlt.NameSave);
      cfg.Write(XltVal.Value, sec, XltVal.NameSave);

      cfg.Write(UseXgt.Value, sec, UseXgt.NameSave);
      cfg.Write(XgtVal.Value, sec, XgtVal.NameSave);

      cfg.Write((eGoto)GotoCB.Value, sec, GotoCB.NameSave);
    }

    /// <summary>
    /// Reads the same keys, in the same section, that SaveToConfig writes. The parameter's current
    /// value is passed into each Read call.
    /// </summary>
    public void LoadFromConfig(TORVAVOConfig cfg, string sec)
    {
      UseDxDt.Value = cfg.Read(UseDxDt.Value, sec, UseDxDt.NameSave);
      DXVal.Value = cfg.Read(DXVal.Value, sec, DXVal.NameSave);
      DtXVal.Value = cfg.Read(DtXVal.Value, sec, DtXVal.NameSave);

      UseDTempDt.Value = cfg.Read(UseDTempDt.Value, sec, UseDTempDt.NameSave);
      DTempVal.Value = cfg.Read(DTempVal.Value, sec, DTempVal.NameSave);
      TempDtVal.Value = cfg.Read(TempDtVal.Value, sec, TempDtVal.NameSave);
  
      UseXlt.Value = cfg.Read(UseXlt.Value, sec, UseXlt.NameSave);
      XltVal.Value = cfg.Read(XltVal.Value, sec, XltVal.NameSave);

      UseXgt.Value = cfg.Read(UseXgt.Value, sec, UseXgt.NameSave);
      XgtVal.Value = cfg.Read(XgtVal.Value, sec, XgtVal.NameSave);

      GotoCB.Value = cfg.Read((eGoto)GotoCB.Value, sec, GotoCB.NameSave);
    }

    /// <summary>
    /// Parts appear in a fixed order: lower bound, upper bound, slope, temperature. For example,
    /// mode 'E' with only the lower bound on, Text "0.5" and goto ExitLoop gives "Term:E&lt;0.5
    /// ExitLoop". With nothing enabled the result is an empty string, even if a goto is set.
    /// </summary>
    public string GetDescription()
    {
      string sDesc = "";

      if (UseXlt.Value)
        sDesc += $"{mMode}<{XltVal.Text}";
      if (UseXgt.Value)
      {
        if (sDesc.Length > 0)
          sDesc += " ";
        sDesc += $"{mMode}>{XgtVal.Text}";
      }
      if (UseDxDt.Value)
      {
        if (sDesc.Length > 0)
          sDesc += " ";
        // Here '<' means a change smaller than dX over dt seconds, not a bound on the value
        // itself.
        sDesc += $"{mMode}<{DXVal.Text}/{DtXVal.Text} sec";
      }
      if (UseDTempDt.Value)
      {
        if (sDesc.Length > 0)
          sDesc += " ";
        sDesc += $"T<{DTempVal.Text}/{TempDtVal.Text} sec";
      }
      if (sDesc.Length > 0 && (eGoto)GotoCB.Value != eGoto.NextStep)
        sDesc += $" {(eGoto)GotoCB.Value}";
      if (sDesc.Length > 0)
        sDesc = "Term:" + sDesc;

      return sDesc;
    }

    /// <summary>
    /// Copies the band, turns dt from seconds into milliseconds and clears the in-band timer. This
    /// must run before RunDeltaTempTest. It returns true in every case.
    /// </summary>
    public bool RunDeltaTempInit()
    {
      mDeltaTempLevel = DTempVal.Value;
      mDeltaTempWaitMS = (long)(TempDtVal.Value * 1000);
      mDeltaTempTimer = 0;

      return true;
    }

    public bool RunDeltaTempTest(DataPoint aPoint, AcquireRunState aState)
    {
      if (!UseDTempDt.Value)
        return false;

      bool bDone = false;

      int i = 0;
      // Each pass flag starts true so that inactive channels never block the result. i counts the
      // channels that are active.
      bool bCell = true;
      double dCell = 0;
      bool bUseCell = false;
      bool bAux = true;
      double dAux = 0;
      bool bUseAux = false;
      bool bAnode = true;
      double dAnode = 0;
      bool bUseAnode = false;
      bool bCathode = true;
      double dCathode = 0;
      bool bUseCathode = false;

      // A channel takes part only when the instrument options enable it and the run state has its
      // temperature mode on.
      InstrInfoOptions opt = InstrInfo.GetOptions;

      if (opt.EnableCellTemp && aState.TempCellMode)
      {
        // Worked example: a reading of 80.3 with a setpoint of 80.0 gives 0.3 - 0.01 = 0.29, which
        // is at or below the default band of 0.5, so the channel passes.
        dCell = Math.Abs(aPoint.DataArray[(int)cAI.CellTemp]
          - aPoint.DataArray[(int)cAI.CellTemp_SetPt])
          - 0.01; // allow for rounding and dead band for heater on/off
        bUseCell = true;
        bCell = (dCell <= mDeltaTempLevel);
        i++;
      }
      if (opt.EnableAuxTemp && aState.TempAuxMode)
      {
        dAux = Math.Abs(aPoint.DataArray[(int)cAI.AuxTemp]
          - aPoint.DataArray[(int)cAI.AuxTemp_SetPt])
          - 0.01; // allow for rounding and dead band for heater on/off
        bUseAux = true;
        bAux = (dAux <= mDeltaTempLevel);
        i++;
      }
      if (opt.EnableAnodeTemp && aState.TempAnodeMode)
      {
        dAnode = Math.Abs(aPoint.DataArray[(int)cAI.AnodeTemp]
          - aPoint.DataArray[(int)cAI.AnodeTemp_SetPt])
          - 0.01; // allow for rounding and dead band for heater on/off
        bUseAnode = true;
        bAnode = (dAnode <= mDeltaTempLevel);
        i++;
      }
      if (opt.EnableCathodeTemp && aState.TempCathodeMode)
      {
        dCathode = Math.Abs(aPoint.DataArray[(int)cAI.CathodeTemp]
          - aPoint.DataArray[(int)cAI.CathodeTemp_SetPt])
          - 0.01; // allow for rounding and dead band for heater on/off
        bUseCathode = true;
        bCathode = (dCathode <= mDeltaTempLevel);
        i++;
      }

      // Once every active channel is in band, the timer holds the time of the first in-band point,
      // and the test succeeds when more than the wait has passed. For example, with a 60000 ms
      // wait and in-band from 10000 ms, it succeeds at the first point after 70000. Any channel
      // out of band, or no active channel, resets the timer, and the wait starts over.
      if (i > 0 && bCell && bAux && bAnode && bCathode)
      {
        if (mDeltaTempTimer == 0)
          mDeltaTempTimer = aPoint.TimeMS;
        if (aPoint.TimeMS - mDeltaTempTimer > mDeltaTempWaitMS)
        {
          if (bUseCell)
            FC5Utils.LogMessage($"term: deltaCell {dCell} <= {mDeltaTempLevel}");
          if (bUseAux)
            FC5Utils.LogMessage($"term: deltaAux {dAux} <= {mDeltaTempLevel}");
          if (bUseAnode)
            FC5Utils.LogMessage($"term: deltaAnode {dAnode} <= {mDeltaTempLevel}");
          if (bUseCathode)
            FC5Utils.LogMessage($"term: deltaCathode {dCathode} <= {mDeltaTempLevel}");
          bDone = true;
        }
      }
      else
        mDeltaTempTimer = 0;

      return bDone;
    }

    public void RunTermInit(long aRunStartMS)
    {
      mLastCount = 0;
      // The first slope check falls dt after run start. mLastValue starts at double.MaxValue, so
      // the first window can't pass the voltage test; in current mode it passes only if that
      // window's average is zero.
      mLastTime = aRunStartMS + (long)(DtXVal.Value * 1000.0);
      mLastValue = double.MaxValue;
      mLastSum = 0;
    }

    public bool RunTermTest(DataPoint aDataPoint)
    {
      bool bDone = false;
      double dVal;

      long time = aDataPoint.TimeMS;
      // The mode decides whether the Volts or the Amps channel is tested.
      if (mMode == 'E')
        dVal = aDataPoint.DataArray[(int)cAI.Volts];
      else if (mMode == 'I')
        dVal = aDataPoint.DataArray[(int)cAI.Amps];
      else
        dVal = 0;
      
      // Samples add up until the window deadline is reached. The window is then averaged and
      // compared with the previous window's average.
      if (UseDxDt.Value)
      {
        mLastSum += dVal;
        mLastCount++;
        if (time >= mLastTime)
        {
          mLastSum /= mLastCount;
          if (mMode == 'E')
          {
            // Example: a previous average of 1.200 V and a new one of 1.203 V differ by 0.003,
            // which is below 0.005, so the step ends.
            if (Math.Abs(mLastSum - mLastValue) < DXVal.Value)
            {
              FC5Utils.LogMessage($"term: dE {mLastSum - mLastValue} < {DXVal.Value}");
              bDone = true;
            }
          }
          else if (mMode == 'I')
          {
            // The change is a percent of the new average. A zero average ends the step at once,
            // before the division is made. Example: 10.0 A then 10.1 A gives about 0.99%, below 2,
            // so the step ends.
            if (mLastSum == 0 || Math.Abs((mLastSum - mLastValue) / mLastSum * 100) < DXVal.Value)
            {
              FC5Utils.LogMessage($"term: dI {(mLastSum - mLastValue) / mLastSum * 100} < {DXVal.Value}");
              bDone = true;
            }
          }
          mLastValue = mLastSum;
          mLastSum = 0;
          mLastCount = 0;
          // The deadline moves on by dt from the previous deadline, not from this point's time, so
          // the windows stay on a fixed grid from run start.
          mLastTime += (long)(DtXVal.Value * 1000.0);
        }
      }
      // The bound tests check every point, whether or not the slope test runs. All the tests are
      // evaluated, so more than one can log on the same point.
      if (UseXlt.Value && dVal < XltVal.Value)
      {
        FC5Utils.LogMessage($"term: {mMode} {dVal} < {XltVal.Value}");
        bDone = true;
      }
      if (UseXgt.Value && dVal > XgtVal.Value)
      {
        FC5Utils.LogMessage($"term: {mMode}> {dVal} < {XgtVal.Value}");
        bDone = true;
      }
      return bDone;
    }

    // member data
    [ObservableProperty]
    private ParamB useDxDt;
    /// <summary>
    /// The toolkit source generator turns each of these fields into a public property with change
    /// notification, such as UseDxDt and DXVal, which the methods above use.
    /// </summary>
    [ObservableProperty]
    private ParamF dXVal;
    [ObservableProperty]
    private ParamF dtXVal;

    [ObservableProperty]
    private ParamB useDTempDt;
    [ObservableProperty]
    private ParamF dTempVal;
    [ObservableProperty]
    private ParamF tempDtVal;

    [ObservableProperty]
    private ParamB useXlt;
    [ObservableProperty]
    private ParamF xltVal;

    [ObservableProperty]
    private ParamB useXgt;
    [ObservableProperty]
    private ParamF xgtVal;

    [ObservableProperty]
    private ParamC gotoCB;

    char mMode;
    int mLastCount = 0;
    /// <summary>
    /// Timestamp in milliseconds of the end of the current slope window.
    /// </summary>
    long mLastTime;
    /// <summary>
    /// This initializer is replaced by double.MaxValue in RunTermInit.
    /// </summary>
    double mLastValue = 9999;
    double mLastSum;

    double mDeltaTempLevel;
    double mDeltaTempWaitMS;   // wait time from when in band
    /// <summary>
    /// Zero means no in-band start has been recorded.
    /// </summary>
    double mDeltaTempTimer;
  }
}
