/*
 * Configures and runs a potentiostat voltage-scan step built from up to four vertex potentials.
 * Each vertex has a use flag and a type: vs. reference, vs. open circuit or vs. previous. The
 * constructor or copy constructor sets up the parameter objects, and LoadFromConfig and
 * SaveToConfig move their values to and from a config section under each parameter's NameSave key.
 * Before a run, ExtraValidation checks vertex use against the cycle count and termination mode,
 * and DurationEstimateS estimates the run time in seconds. RunStart packs the used vertices and
 * programs the instrument, and it also resets vertPrev and cycleNo. RunSave then drains acquired
 * points on each call and uses those two fields to count cycles.
 */
using FuelCell5.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FuelCell5.ViewModels;
public partial class ExpPstatScanV_DVM : ExpItem
{

  #region Private

  /// <summary>
  /// Each vertex is a potential, a reference type and a use flag, and the generated properties
  /// (Pol1, Pol1Type, Pol1Use and so on) are what the methods read.
  /// </summary>
  [ObservableProperty] private ParamF _pol1;
  [ObservableProperty] private ParamC _pol1Type;
  [ObservableProperty] private ParamB _pol1Use;

  [ObservableProperty] private ParamF _pol2;
  [ObservableProperty] private ParamC _pol2Type;
  [ObservableProperty] private ParamB _pol2Use;
  /// <summary>
  /// Set to true only by ExtraValidation when vertex #1 is unused with more than one cycle, and
  /// cleared again at the start of every validation.
  /// </summary>
  [ObservableProperty] private bool _pol2UseNF;

  [ObservableProperty] private ParamF _pol3;
  [ObservableProperty] private ParamC _pol3Type;
  [ObservableProperty] private ParamB _pol3Use;
  [ObservableProperty] private bool _pol3UseNF;

  [ObservableProperty] private ParamF _pol4;
  [ObservableProperty] private ParamC _pol4Type;
  [ObservableProperty] private ParamB _pol4Use;

  [ObservableProperty] private ParamI _cycleNo;
  [ObservableProperty] private ParamC _rangeI;
  [ObservableProperty] private ParamC _bandwidth;
  [ObservableProperty] private ParamC _scanType;

  /// <summary>
  /// The two flags are kept complementary by LoadFromConfig; only DataRateFixed decides the mode.
  /// </summary>
  [ObservableProperty] private ParamB _dataRateFixed;
  [ObservableProperty] private ParamB _dataRateDelta;
  /// <summary>
  /// Derived from DataRateFixed (true gives 0, false gives 1) in the constructor, LoadFromConfig
  /// and the GetDescription getter; RunStart reads it without recomputing, so it holds whatever the
  /// last of those left.
  /// </summary>
  private ePstatDataRate DataRateType;

  [ObservableProperty] private ParamF _scanRate;
  [ObservableProperty] private ParamF _stepSize;
  [ObservableProperty] private ParamF _stepTime;

  [ObservableProperty] private ParamF _rateSlow;
  [ObservableProperty] private ParamF _rateAvg;

  [ObservableProperty] private ParamI _ratePoints;
  [ObservableProperty] private ParamF _ratemV;

  [ObservableProperty] private ParamC _termType;
  [ObservableProperty] private ParamF _termPol1;
  [ObservableProperty] private ParamF _termPol2;

  /// <summary>
  /// Run-time state: RunStart sets vertPrev to 0 and cycleNo to 1, and RunSave updates both as
  /// points arrive.
  /// </summary>
  private int vertPrev;
  private int cycleNo;

  #endregion

  public ExpPstatScanV_DVM() : base("PSTAT: Scan V")
  {
    ExpType = eExpType.PstatScanV;
    // These instrument limits bound every vertex potential (E) and both termination currents (I).
    var limitIsaI = InstrInfo.GetInstance.PstatRateI;
    var limitIsaE = InstrInfo.GetInstance.PstatRateE;
    // The display strings and enum values are parallel arrays, so index 1 "vs. Open Circuit" maps
    // to OC; all four vertex type parameters share them.
    string[] str = ["vs. Reference", "vs. Open Circuit", "vs. Previous"];
    Enum[] enu = [ePstatVoltagePolType.Ref, ePstatVoltagePolType.OC, ePstatVoltagePolType.Prev];

    Pol1 = new(0.0, "Pol1", "Volts", "Initial Potential (Volts)", "Potential to be applied", limitIsaE);
    Pol1Type = new(ePstatVoltagePolType.OC, "Pol1 type", "", "", "Selects how the applied potential is calculated", str, enu);
    Pol1Use = new(true, "Pol1 Use", "", "Use", "Include this vertex in the scan waveform");

    Pol2 = new(0.2, "Pol2", "Volts", "Vertex Potential #1 (Volts)", "Potential to be applied", limitIsaE);
    Pol2Type = new(ePstatVoltagePolType.OC, "Pol2 type", "", "", "Selects how the applied potential is calculated", str, enu);
    Pol2Use = new(true, "Pol2 Use", "", "Use", "Include this vertex in the scan waveform");
    Pol2UseNF = false;

    Pol3 = new(-0.2, "Pol3", "Volts", "Vertex Potential #2 (Volts)", "Potential to be applied", limitIsaE);
    Pol3Type = new(ePstatVoltagePolType.OC, "Pol3 type", "", "", "Selects how the applied potential is calculated", str, enu);
    Pol3Use = new(true, "Pol3 Use", "", "Use", "Include this vertex in the scan waveform");
    Pol3UseNF = false;

    Pol4 = new(0.0, "Pol4", "Volts", "Final Potential (Volts)", "Potential to be applied", limitIsaE);
    Pol4Type = new(ePstatVoltagePolType.OC, "Pol4 type", "", "", "Selects how the applied potential is calculated", str, enu);
    Pol4Use = new(true, "Pol4 Use", "", "Use", "Include this vertex in the scan waveform");

    // The cycle count is limited to 1 through 1000000, and values above 1 switch validation,
    // duration and RunStart to their multi-cycle rules.
    CycleNo = new(1, "Cycle", "", "Cycle No", "Number of times to repeat the cycle", 1, ">=", 1000000, "<=");
    string[] strs = ["Linear Sweep", "Stair-Step"];
    Enum[] enus = [ePstatScanType.Linear, ePstatScanType.Step];
    // RunStart, DurationEstimateS and GetDescription all branch on this parameter's value, while
    // DataRateChangeItemText compares its display text.
    ScanType = new(ePstatScanType.Linear, "Scan Type", "", "Scan Type", "Controls spacing of frequency points", strs, enus);

    DataRateFixed = new(true, "Fixed", "Fixed", "Fixed Rate", "Controls spacing of frequency points");
    DataRateDelta = new(false, "Delta", "Delta", "Delta-E", "Controls spacing of frequency points");
    // Replaces the data-file save option with a three-way choice; the per-cycle choice is what
    // RunSave checks before marking cycles.
    DataFileH.DataSaveMultiple = new(eSaveType.Single, "Save Multiple", "Save", "Save in", "Save each repeat in a seperate file",
                                    ["Single File", "Separate Files", "Separate Cycles"],
                                    [eSaveType.Single, eSaveType.Separate, eSaveType.Cycle]);
    DataRateType = (ePstatDataRate)(DataRateFixed.Value ? 0 : 1);

    ScanRate = new(10.0, "Scan Rate", "mV/S", "Scan Rate (mV/Sec)", "", 0.0, ">", 1000.0, "<=");
    StepSize = new(10.0, "Step Size", "mV", "Step Size (mV)", "", 0.0, ">", 1000.0, "<=");
    StepTime = new(10.0, "Step Time", "Sec", "Step Time (Sec)", "", 0.0, ">", 150.0, "<=");

    // The lower limit of 0.01 s matters in RunStart: 0.01 × 5 rounds to 0 and is then clamped up
    // to 1.
    RateSlow = new(1.0, "Rate Slow", "Sec", "Time/Point (Sec)", "", 0.01, ">=", 1e6, "<=");
    RateAvg = new(10.0, "Rate Avg", "Avg%", "Average %", "", 0.0, ">", 100.0, "<=");
    RatePoints = new(1, "Rate Points", "Points", "Points/Step", "", 1, ">=", 1000, "<=");
    RatemV = new(1.0, "Rate mV", "mV/Point", "mV/Point", "", 0.1, ">=", 1000.0, "<=");

    TermType = new(eScanTerm.None, "Terminate Type", "", "Termination Type", "",
                    ["None", "Reverse Scan", "Terminate Scan"], [eScanTerm.None, eScanTerm.Reverse, eScanTerm.Terminate]);
    TermPol1 = new(1.0, "Terminate Pol1", "", "when Current > (Amps)", "", limitIsaI);
    TermPol2 = new(-1.0, "Terminate Pol2", "", "when Current < (Amps)", "", limitIsaI);

    RangeI = new(ePstatRangeI.High, "Current Range", "Range", "I Range", "Select the current range for this experiment", IIO.PstatRateIComboText(), IIO.PstatRateIComboEnum());
    Bandwidth = new(ePstatBandwidth.Low, "Bandwidth", "", "", "", ["High", "Low"], [ePstatBandwidth.High, ePstatBandwidth.Low]);
  }

  #region Command

  /// <summary>
  /// When a use box is unchecked, this re-checks its partner if that is also off, so each pair
  /// (Pol1/Pol2, Pol3/Pol4) keeps at least one used vertex; for example, Pol1 off and then Pol2 off
  /// turns Pol1 back on.
  /// </summary>
  [RelayCommand]
  void IsCheckedChanged(object o)
  {
    var b = (ParamB)o;

    if (b.Value == false)
    {
      if (b == Pol1Use)
      {
        if (Pol2Use.Value == false) Pol2Use.Value = true;
      }
      else if (b == Pol2Use)
      {
        if (Pol1Use.Value == false) Pol1Use.Value = true;
      }
      else if (b == Pol3Use)
      {
        if (Pol4Use.Value == false) Pol4Use.Value = true;
      }
      else if (b == Pol4Use)
      {
        if (Pol3Use.Value == false) Pol3Use.Value = true;
      }
    }
  }

  /// <summary>
  /// Relabels the Delta option to match the scan type, and the match depends on the text being
  /// exactly "Stair-Step" as set in the constructor.
  /// </summary>
  [RelayCommand]
  void DataRateChangeItemText(object o)
  {
    DataRateDelta.NameLong = ScanType.SItem.Val == "Stair-Step" ? "Points/Step" : "Delta-E";
    // Raises change notification for the whole DataRateDelta property so that bindings re-read the
    // label changed on the inner object.
    OnPropertyChanged("DataRateDelta");
  }

  #endregion

  #region Methods
  /// <summary>
  /// Copy constructor: builds new parameter objects from prev's, so editing this step's parameters
  /// does not replace prev's.
  /// </summary>
  public ExpPstatScanV_DVM(ExpPstatScanV_DVM prev) : base(prev)
  {
    Pol1 = new(prev.Pol1);
    Pol1Type = new(prev.Pol1Type);
    Pol1Use = new(prev.Pol1Use);

    Pol2 = new(prev.Pol2);
    Pol2Type = new(prev.Pol2Type);
    Pol2Use = new(prev.Pol2Use);
    Pol2UseNF = prev.Pol2UseNF;

    Pol3 = new(prev.Pol3);
    Pol3Type = new(prev.Pol3Type);
    Pol3Use = new(prev.Pol3Use);
    Pol3UseNF = prev.Pol3UseNF;

    Pol4 = new(prev.Pol4);
    Pol4Type = new(prev.Pol4Type);
    Pol4Use = new(prev.Pol4Use);

    CycleNo = new(prev.CycleNo);
    ScanType = new(prev.ScanType);

    DataRateFixed = new(prev.DataRateFixed);
    DataRateDelta = new(prev.DataRateDelta);
    DataRateType = prev.DataRateType;

    ScanRate = new(prev.ScanRate);
    StepSize = new(prev.StepSize);
    StepTime = new(prev.StepTime);

    RateSlow = new(prev.RateSlow);
    RateAvg = new(prev.RateAvg);
    RatePoints = new(prev.RatePoints);
    RatemV = new(prev.RatemV);

    TermType = new(prev.TermType);
    TermPol1 = new(prev.TermPol1);
    TermPol2 = new(prev.TermPol2);

    RangeI = new(prev.RangeI);
    Bandwidth = new(prev.Bandwidth);
  }

  public override bool ExtraValidation(object o = null)
  {
    bool ans = true;
    // Both flags are cleared first so that a marker from an earlier failed validation does not
    // linger.
    Pol2UseNF = Pol3UseNF = false;

    // With more than one cycle, both middle vertices form the repeated leg; the method returns at
    // the first missing one, so only one flag is ever set.
    if (CycleNo.Value > 1)
    {
      if (Pol2Use.Value == false)
      {
        MsgUtils.WarnBox("Both Vertex #1 and Vertex#2 must be used when # Cycles > 1", "Validation");
        Pol2UseNF = true;
        return false;
      }
      if (Pol3Use.Value == false)
      {
        MsgUtils.WarnBox("Both Vertex #1 and Vertex#2 must be used when # Cycles > 1", "Validation");
        Pol3UseNF = true;
        return false;
      }
    }

    // A reverse termination needs at least one middle vertex to reverse toward; unlike the checks
    // above, this one does not return early.
    if ((eScanTerm)TermType.Value == eScanTerm.Reverse && Pol2Use.Value == false && Pol3Use.Value==false)
    {
      ans = false;
      MsgUtils.WarnBox("Reverse Scan requires a Vertex to be used.", "User Entry Validation");
    }

    return ans;
  }

  public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
  {
    // The base settings are read first; each Read call below receives the parameter's current
    // value together with its NameSave key.
    base.LoadFromConfig(aCfg, aSection);

    Pol1.Value = aCfg.Read<double>(Pol1.Value, aSection, Pol1.NameSave);
    Pol1Type.Value = aCfg.Read((ePstatVoltagePolType)Pol1Type.Value, aSection, Pol1Type.NameSave);
    Pol1Use.Value = aCfg.Read<bool>(Pol1Use.Value, aSection, Pol1Use.NameSave);
    Pol2.Value = aCfg.Read<double>(Pol2.Value, aSection, Pol2.NameSave);
    Pol2Type.Value = aCfg.Read((ePstatVoltagePolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
    Pol2Use.Value = aCfg.Read<bool>(Pol2Use.Value, aSection, Pol2Use.NameSave);
    Pol3.Value = aCfg.Read<double>(Pol3.Value, aSection, Pol3.NameSave);
    Pol3Type.Value = aCfg.Read((ePstatVoltagePolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
    Pol3Use.Value = aCfg.Read<bool>(Pol3Use.Value, aSection, Pol3Use.NameSave);
    Pol4.Value = aCfg.Read<double>(Pol4.Value, aSection, Pol4.NameSave);
    Pol4Type.Value = aCfg.Read((ePstatVoltagePolType)Pol4Type.Value, aSection, Pol4Type.NameSave);
    Pol4Use.Value = aCfg.Read<bool>(Pol4Use.Value, aSection, Pol4Use.NameSave);

    CycleNo.Value = aCfg.Read<int>(CycleNo.Value, aSection, CycleNo.NameSave);
    ScanType.Value = aCfg.Read((ePstatScanType)ScanType.Value, aSection, ScanType.NameSave);

    // The data-rate mode is stored as one integer under "Data Rate": 0 selects Fixed and any other
    // value selects Delta, so a stored 1 gives Fixed false, Delta true and type 1.
    int d = 0;
    d = aCfg.Read(d, aSection, "Data Rate");
    DataRateFixed.Value = d == 0;
    DataRateDelta.Value = !DataRateFixed.Value;
    DataRateType = (ePstatDataRate)(DataRateFixed.Value ? 0 : 1);

    ScanRate.Value = aCfg.Read<double>(ScanRate.Value, aSection, ScanRate.NameSave);
    StepSize.Value = aCfg.Read<double>(StepSize.Value, aSection, StepSize.NameSave);
    StepTime.Value = aCfg.Read<double>(StepTime.Value, aSection, StepTime.NameSave);

    RateSlow.Value = aCfg.Read<double>(RateSlow.Value, aSection, RateSlow.NameSave);
    RateAvg.Value = aCfg.Read<double>(RateAvg.Value, aSection, RateAvg.NameSave);
    RatePoints.Value = aCfg.Read<int>(RatePoints.Value, aSection, RatePoints.NameSave);
    RatemV.Value = aCfg.Read<double>(RatemV.Value, aSection, RatemV.NameSave);

    TermType.Value = aCfg.Read((eScanTerm)TermType.Value, aSection, TermType.NameSave);
    TermPol1.Value = aCfg.Read<double>(TermPol1.Value, aSection, TermPol1.NameSave);
    TermPol2.Value = aCfg.Read<double>(TermPol2.Value, aSection, TermPol2.NameSave);

    RangeI.Value = aCfg.Read((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
    Bandwidth.Value = aCfg.Read((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);
  }

  /// <summary>
  /// Writes the same keys that LoadFromConfig reads, so any key renamed in one method must be
  /// renamed in the other.
  /// </summary>
  public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
  {
    base.SaveToConfig(aCfg, aSection);

    aCfg.Write(Pol1.Value, aSection, Pol1.NameSave);
    aCfg.Write((ePstatVoltagePolType)Pol1Type.Value, aSection, Pol1Type.NameSave);
    aCfg.Write(Pol1Use.Value, aSection, Pol1Use.NameSave);
    aCfg.Write(Pol2.Value, aSection, Pol2.NameSave);
    aCfg.Write((ePstatVoltagePolType)Pol2Type.Value, aSection, Pol2Type.NameSave);
    aCfg.Write(Pol2Use.Value, aSection, Pol2Use.NameSave);
    aCfg.Write(Pol3.Value, aSection, Pol3.NameSave);
    aCfg.Write((ePstatVoltagePolType)Pol3Type.Value, aSection, Pol3Type.NameSave);
    aCfg.Write(Pol3Use.Value, aSection, Pol3Use.NameSave);
    aCfg.Write(Pol4.Value, aSection, Pol4.NameSave);
    aCfg.Write((ePstatVoltagePolType)Pol4Type.Value, aSection, Pol4Type.NameSave);
    aCfg.Write(Pol4Use.Value, aSection, Pol4Use.NameSave);

    aCfg.Write(CycleNo.Value, aSection, CycleNo.NameSave);
    aCfg.Write((ePstatScanType)ScanType.Value, aSection, ScanType.NameSave);

    // Mirrors the load: 1 is written when Fixed is off and 0 when it is on.
    aCfg.Write(!DataRateFixed.Value ? 1 : 0, aSection, "Data Rate");

    aCfg.Write(ScanRate.Value, aSection, ScanRate.NameSave);
    aCfg.Write(StepSize.Value, aSection, StepSize.NameSave);
    aCfg.Write(StepTime.Value, aSection, StepTime.NameSave);

    aCfg.Write(RateSlow.Value, aSection, RateSlow.NameSave);
    aCfg.Write(RateAvg.Value, aSection, RateAvg.NameSave);
    aCfg.Write(RatePoints.Value, aSection, RatePoints.NameSave);
    aCfg.Write(RatemV.Value, aSection, RatemV.NameSave);

    aCfg.Write((eScanTerm)TermType.Value, aSection, TermType.NameSave);
    aCfg.Write(TermPol1.Value, aSection, TermPol1.NameSave);
    aCfg.Write(TermPol2.Value, aSection, TermPol2.NameSave);

    aCfg.Write((ePstatRangeI)RangeI.Value, aSection, RangeI.NameSave);
    aCfg.Write((ePstatBandwidth)Bandwidth.Value, aSection, Bandwidth.NameSave);
  }

  public override string GetDescription
  {
    get
    {
      // The getter recomputes DataRateType as a side effect, so reading the description also
      // refreshes the value that RunStart later uses.
      DataRateType = (ePstatDataRate)(DataRateFixed.Value ? 0 : 1);
      string str = "";
      // Linear scans show the scan rate followed by either time/point and average (Fixed) or
      // mV/point (Delta). Stair-step scans show the step size and time followed by either
      // time/point or points/step, with the average added only when points/step is 1.
      if ((ePstatScanType)ScanType.Value == ePstatScanType.Linear)
      {
        str += "; " + ScanRate.NameShort + ": " + ScanRate.Text;
        if (DataRateType == ePstatDataRate.Fixed)
        {
          str += "; " + RateSlow.NameShort + ": " + RateSlow.Text;
          str += "; " + RateAvg.NameShort + ": " + RateAvg.Text;
        }
        else str += "; " + RatemV.NameShort + ": " + RatemV.Text;
      }
      else
      {
        str += "; " + StepSize.NameShort + ": " + StepSize.Text;
        str += "; " + StepTime.NameShort + ": " + StepTime.Text;
        if (DataRateType == ePstatDataRate.Fixed) str += "; " + RateSlow.NameShort + ": " + RateSlow.Text;
        else
        {
          str += "; " + RatePoints.NameShort + ": " + RatePoints.Text;
          if (RatePoints.Value == 1) str += "; " + RateAvg.NameShort + ": " + RateAvg.Text;
        }
      }

      string strT = "";
      // The termination text and both current thresholds appear only when a termination type other
      // than None is chosen.
      if ((eScanTerm)TermType.Value != eScanTerm.None)
      {
        strT += "; " + TermType.Text;
        strT += "; > " + TermPol1.Text + " A";
        strT += "; < " + TermPol2.Text + " A";
      }

      // The text starts with Pol1's short name and then adds "value type" for each used vertex, in
      // vertex order.
      string strP = "; " + Pol1.NameShort;
      strP += Pol1Use.Value ? "; " + Pol1.Text + " " + Pol1Type.Text : "";
      strP += Pol2Use.Value ? "; " + Pol2.Text + " " + Pol2Type.Text : "";
      strP += Pol3Use.Value ? "; " + Pol3.Text + " " + Pol3Type.Text : "";
      strP += Pol4Use.Value ? "; " + Pol4.Text + " " + Pol4Type.Text : "";
      if (CycleNo.Value > 1) strP += "; x" + CycleNo.Text;

      // The final order is the base text, the scan type, the vertices, the rate settings, the
      // termination, the current range and the data-file text.
      return base.GetDescription
        + "; " + ScanType.Text + strP + str + strT
        + "; " + RangeI.NameShort + ": " + RangeI.Text
        + "; " + DataFileH.GetDescription();
    }
  }

  public override long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA)
  {
    // A nonzero estimate from the base class takes precedence over the scan calculation.
    long ans = base.DurationEstimateS(aPrevE, expFRA);
    if (ans != 0) return ans;

    double V4 = 0, V3 = 0, V2 = 0, V1 = 0;
    double f;

    // aE tracks the running potential: OC and Prev add the vertex value to it, and Ref uses the
    // value as is. An unused vertex still gets a V but does not move aE. With aPrevE 0.5 and the
    // defaults, V1 = 0.5, V2 = 0.7, V3 = 0.5 and V4 = 0.5.
    double aE = aPrevE;
    switch (Pol1Type.Value)
    {
      case ePstatVoltagePolType.OC: V1 = aE + Pol1.Value; break;
      case ePstatVoltagePolType.Prev: V1 = aE + Pol1.Value; break;
      case ePstatVoltagePolType.Ref: V1 = Pol1.Value; break;
    }
    if (Pol1Use.Value) aE = V1;

    switch (Pol2Type.Value)
    {
      case ePstatVoltagePolType.OC: V2 = aE + Pol2.Value; break;
      case ePstatVoltagePolType.Prev: V2 = aE + Pol2.Value; break;
      case ePstatVoltagePolType.Ref: V2 = Pol2.Value; break;
    }
    if (Pol2Use.Value) aE = V2;

    switch (Pol3Type.Value)
    {
      case ePstatVoltagePolType.OC: V3 = aE + Pol3.Value; break;
      case ePstatVoltagePolType.Prev: V3 = aE + Pol3.Value; break;
      case ePstatVoltagePolType.Ref: V3 = Pol3.Value; break;
    }
    if (Pol3Use.Value) aE = V3;

    switch (Pol4Type.Value)
    {
      case ePstatVoltagePolType.OC: V4 = aE + Pol4.Value; break;
      case ePstatVoltagePolType.Prev: V4 = aE + Pol4.Value; break;
      case ePstatVoltagePolType.Ref: V4 = Pol4.Value; break;
    }
    if (Pol4Use.Value) aE = V4;

    // The sweep speed is in V/s: ScanRate is in mV/s, and a stair step gives StepSize / StepTime /
    // 1000, so 10 mV every 10 s is 0.001 V/s.
    f = ScanRate.Value / 1000.0;
    if ((ePstatScanType)ScanType.Value == ePstatScanType.Step) f = StepSize.Value / StepTime.Value / 1e3;

    double aDiff = 0;
    // With several cycles, each cycle runs V2→V3→V2, which gives 2·|V3−V2| per cycle, plus the
    // optional lead-in from V1 and lead-out to V4.
    if (CycleNo.Value > 1)
    {
      aDiff += Math.Abs(V3 - V2) * 2.0 * CycleNo.Value;
      if (Pol1Use.Value) aDiff += Math.Abs(V1 - V2);
      if (Pol4Use.Value) aDiff += Math.Abs(V4 - V3);
    }
    else
    {
      // For one cycle, the legs between each used vertex and the next used one are added up; the
      // defaults above give 0.2 + 0.2 + 0 = 0.4 V.
      if (Pol1Use.Value)
      {
        if (Pol2Use.Value) aDiff += Math.Abs(V1 - V2);
        else if (Pol3Use.Value) aDiff += Math.Abs(V1 - V3);
        else if (Pol4Use.Value) aDiff += Math.Abs(V1 - V4);
      }
      if (Pol2Use.Value)
      {
        if (Pol3Use.Value) aDiff += Math.Abs(V2 - V3);
        else if (Pol4Use.Value) aDiff += Math.Abs(V2 - V4);
      }
      if (Pol3Use.Value && Pol4Use.Value) aDiff += Math.Abs(V3 - V4);
    }

    // The distance is divided by the speed: 0.4 V at 0.01 V/s rounds to 40 seconds.
    return (long)Math.Round(aDiff / f);
  }

  #endregion


  public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
  {
    eGoto ans = base.RunStart(aStatus, aPoint, ref aRunState, aRpList);

    (double, int)[] aElist = new (double, int)[4]; // E, ePstatVoltagePolType
    // aNV counts the filled entries. With more than one cycle, an unused vertex is replaced by its
    // pair partner, so all four slots are filled. With one cycle, only used vertices are packed at
    // the front and the rest stay (0, 0); Pol1 and Pol4 alone give aNV = 2, which is sent as aNV −
    // 2 = 0.
    int aNV = 0;
    if (Pol1Use.Value)
      aElist[aNV++] = (Pol1.Value, Convert.ToInt32(Pol1Type.Value));
    else if (CycleNo.Value > 1)
      aElist[aNV++] = (Pol2.Value, Convert.ToInt32(Pol2Type.Value));
    if (Pol2Use.Value)
      aElist[aNV++] = (Pol2.Value, Convert.ToInt32(Pol2Type.Value));
    else if (CycleNo.Value > 1)
      aElist[aNV++] = (Pol1.Value, Convert.ToInt32(Pol1Type.Value));
    if (Pol3Use.Value)
      aElist[aNV++] = (Pol3.Value, Convert.ToInt32(Pol3Type.Value));
    else if (CycleNo.Value > 1)
      aElist[aNV++] = (Pol4.Value, Convert.ToInt32(Pol4Type.Value));
    if (Pol4Use.Value)
      aElist[aNV++] = (Pol4.Value, Convert.ToInt32(Pol4Type.Value));
    else if (CycleNo.Value > 1)
      aElist[aNV++] = (Pol3.Value, Convert.ToInt32(Pol3Type.Value));

    // The instrument set-up is cleared before the current range and bandwidth are applied and
    // before the cycle is added.
    aRunState.torvavo890.Set885Clear();
    aRunState.torvavo890.Set885Pstat(Convert.ToInt32(RangeI.Value), Convert.ToInt32(Bandwidth.Value), 0, 0);

    // Resetting the segment flag and vertPrev lets RunSave start its cycle detection from vertex
    // 0.
    RunPstatFirstSeg = 1;
    vertPrev = 0;
    double aSlow, aPoints;
    // For linear scans, aSlow is time/point when Fixed and mV/point when Delta, and RateAvg is
    // sent in both cases because it overwrites the 0 set just above it.
    if ((ePstatScanType)ScanType.Value == ePstatScanType.Linear)
    {
      aSlow = RateSlow.Value;
      aPoints = 0;
      if (DataRateType == ePstatDataRate.Delta) aSlow = RatemV.Value;
      aPoints = RateAvg.Value;
      // For a linear scan the rate pair is ScanRate and 0, and vertex potentials and types are
      // passed as separate argument groups in the packed order.
      aRunState.torvavo890.Set885AddPCycle(aElist[0].Item1, aElist[1].Item1, aElist[2].Item1, aElist[3].Item1,
                                       aElist[0].Item2, aElist[1].Item2, aElist[2].Item2, aElist[3].Item2,
                                       aNV - 2, CycleNo.Value, Convert.ToInt32(ePstatScanType.Linear),
                                       ScanRate.Value, 0, Convert.ToInt32(DataRateType), aSlow, aPoints,
                                       Convert.ToInt32(TermType.Value), TermPol1.Value, TermPol2.Value);
    }
    else
    {
      // For stair-step scans in Fixed mode, aSlow is time/point and aPoints is 0; in Delta mode
      // they are points/step and RateAvg, and the rate pair is StepSize and StepTime.
      aSlow = RateSlow.Value;
      aPoints = 0;
      if (DataRateType == ePstatDataRate.Delta)
      {
        aSlow = RatePoints.Value;
        aPoints = RateAvg.Value;
      }
      aRunState.torvavo890.Set885AddPCycle(aElist[0].Item1, aElist[1].Item1, aElist[2].Item1, aElist[3].Item1,
                                       aElist[0].Item2, aElist[1].Item2, aElist[2].Item2, aElist[3].Item2,
                                       aNV - 2, CycleNo.Value, Convert.ToInt32(ePstatScanType.Step),
                                       StepSize.Value, StepTime.Value, Convert.ToInt32(DataRateType), aSlow, aPoints,
                                       Convert.ToInt32(TermType.Value), TermPol1.Value, TermPol2.Value);
    }

    aRunState.ControlMode = JalteMex.E_ControlMode.None;
    // The measurement percentage is RateSlow × 5, rounded and clamped to 1 through 50; for
    // example, 1 s gives 5 and 20 s gives 100, which is clamped to 50.
    int aMesRatePcnt = (int)Math.Round(RateSlow.Value * 5.0);
    if (aMesRatePcnt < 1) aMesRatePcnt = 1;
    if (aMesRatePcnt > 50) aMesRatePcnt = 50;
    aRunState.torvavo890.SetMeasRate(0.1, 0.1, 0, 0, false, false, aMesRatePcnt);

    RunPSOn(aStatus, aRunState, false);
    RunPstatOn(aStatus, aRunState, true);

    cycleNo = 1;
    CycleMessage = "";
    return ans;
  }

  public override bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
  {
    // The pstat step is stopped before the base class finishes the stop.
    RunPstatStopStep(aRunState);
    return base.RunStop(aStatus, aPoint, ref aRunState);
  }

  public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState,
    ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
  {
    eGoto ans = base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

    // aDataList is emptied on each call, and the new points go only to aSaveList.
    aDataList.Clear();
    PstatPoint pp;
    // A PstatPoint is built from the run state on each pass, and the loop runs until one reports
    // that no points are available.
    do
    {
      pp = new(aRunState);
      if (RunPstatDataValid && pp.PointsAvialable > 0)
      {
        // A vertex index smaller than the previous one, such as 3 followed by 1, is counted as the
        // start of a new cycle.
        if (pp.RunVertex < vertPrev)
        {
          cycleNo++; // Seems new cycle has been added ;  next vertex number is smaller than the prev.
          // With per-cycle saving, SetCycle receives true on every DataSaveNth cycle; an Nth of 2
          // gives true on cycles 2, 4, 6 and so on.
          if ((eSaveType)DataFileH.DataSaveMultiple.Value == eSaveType.Cycle)
            aRunState.DataFileExp.SetCycle(cycleNo % DataFileH.DataSaveNth.Value == 0);
        }
        vertPrev = pp.RunVertex;

        DataPoint aDP = pp.PstatPointToDataPoint(aPoint);
        aSaveList.Add(aDP);
        CycleMessage = $"{cycleNo}";
      }
    } while (pp.PointsAvialable > 0);

    // The step moves on only once the pstat run reports that it has finished; otherwise the base
    // class's result is returned.
    if (RunPstatFinished)
      ans = eGoto.NextStep;

    // This adds the whole of aSaveList, which this method does not clear, so it counts any entries
    // the list already held when the call began.
    runPointNo += aSaveList.Count;
    return ans;
  }
}
