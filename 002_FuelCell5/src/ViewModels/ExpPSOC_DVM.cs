/*
 * Runs a timed step that calls RunPstatOn with false and RunPSOn with true, sets zero current in
 * current-control mode, and arms the Daq and Term helpers. RunStart converts Duration and
 * DurationType to milliseconds in durationMS. RunSave then walks the acquired points, keeps those
 * the helpers select, and ends the step when the time runs out or a termination test fires.
 * LoadFromConfig, SaveToConfig and the copy constructor all handle the same four settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;
using JalteMex.Param;
using FuelCell5.Models;

namespace FuelCell5.ViewModels;

/// <summary>
/// Run PS open circuit experiment
/// </summary>
public partial class ExpPSOC_DVM: ExpItem
{
  #region Public fields

  [ObservableProperty]
  [NotNull]
  private ParamF duration;

  [ObservableProperty]
  [NotNull]
  private ParamC durationType;

  [ObservableProperty]
  [NotNull]
  protected DAQHelper? daq;

  [ObservableProperty]
  [NotNull]
  protected TermHelper? term;

  #endregion

  /// <summary>
  /// This is set only by RunStart and read by RunSave, so RunStart must run first; until then it is
  /// 0.
  /// </summary>
  private long durationMS;

  #region Constructor

  public ExpPSOC_DVM(): base("PS Open Circuit")
  {
    ExpType= eExpType.PsOCP;
    Daq= new DAQHelper('E');
    Term= new TermHelper('E');

    // The default is 60, and the accepted range is 0.001 to 1,000,000 in whatever unit
    // DurationType selects.
    Duration=  new ParamF(60, "Duration", "Duration", 
                              "Duration", "Total time for this experiment", 
                              0.001, ">=", 
                              1000*1000, "<=");

    DurationType= new ParamC(eDurationUnits.Seconds, "Duration Type", "", "",  
                              "", new [] {"Seconds", "Minutes", "Hours"}, 
                                          new Enum[] {eDurationUnits.Seconds, eDurationUnits.Minutes, eDurationUnits.Hours});
  }

  public ExpPSOC_DVM(ExpPSOC_DVM prev): base(prev)
  {
    // Each helper and parameter is a new object built from prev's, so the two steps do not hold
    // the same instances.
    Daq= new DAQHelper(prev.Daq!);
    Term= new TermHelper(prev.Term!);
    Duration= new ParamF(prev.Duration);
    DurationType= new ParamC(prev.DurationType);
  }
  #endregion

  #region Public methods

  public override bool ExtraValidation(object? o= null)
  {
    bool rc= true;

    rc= rc && Daq!.ExtraValidation();

    return rc;
  }

  public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
  {
    base.LoadFromConfig(aCfg, aSection);

    Daq!.LoadFromConfig(aCfg, aSection);
    Term!.LoadFromConfig(aCfg, aSection);
    Duration.Value= aCfg.Read(Duration.Value, aSection, Duration.NameSave);
    DurationType.Value= (eDurationUnits)aCfg.Read((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
  }

  public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
  {
    base.SaveToConfig(aCfg, aSection);

    Daq!.SaveToConfig(aCfg, aSection);
    Term!.SaveToConfig(aCfg, aSection);
    aCfg.Write(Duration.Value, aSection, Duration.NameSave);
    aCfg.Write((eDurationUnits)DurationType.Value, aSection, DurationType.NameSave);
  }

  public override string GetDescription
  {
    get => $"{base.GetDescription}; {Duration.Text} {DurationType.Text}; {Daq!.GetDescription()}; {Term!.GetDescription()}; {DataFileH!.GetDescription()}";
  }

  public override long  DurationEstimateS(double aPrevE, ExpFRA_DVM? expFRA)
  {
    // A positive base estimate wins. Otherwise seconds come from Duration, so 1.5 Hours gives
    // 5400. The Seconds case casts to int, so 2.7 gives 2.
    long rc= base.DurationEstimateS(aPrevE, expFRA);

    if(rc > 0)
      return rc;

    switch((eDurationUnits)DurationType.Value)
    {
      case eDurationUnits.Seconds:
        rc= (int)Duration.Value;
        break;

      case eDurationUnits.Minutes:
        rc= (long)(Duration.Value*60);
        break;

      case eDurationUnits.Hours:
        rc= (long)(Duration.Value*60*60);
        break;
    }

    return rc;
  }

  public override eGoto  RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
  {
    eGoto rc= base.RunStart(aStatus, aPoint, ref aRunState, aRpList);

    RunPstatOn(aStatus, aRunState, false);
    RunPSOn(aStatus, aRunState, true);

    switch((eDurationUnits)DurationType.Value)
    {
      case eDurationUnits.Seconds:
        // A fractional millisecond is truncated; for example, 2.5 Minutes gives 150000.
        durationMS= (long)(Duration.Value*1000); 
        break;

      case eDurationUnits.Minutes:
        durationMS= (long)(Duration.Value*60*1000); 
        break;

      case eDurationUnits.Hours:
        durationMS= (long)(Duration.Value*60*60*1000); 
        break;
    }

    // Zero current in current-control mode means no load is drawn.
    aRunState.I= 0;
    aRunState.ControlMode= E_ControlMode.Current;
    aRunState.torvavo890!.SetLoadControl((int)aRunState.ControlMode, aRunState.I);
    // Both helpers take runStartMS as their time origin, which is the same origin the duration
    // test in RunSave uses.
    Daq!.RunInit(runStartMS, aRunState);
    Term!.RunTermInit(runStartMS);
    Term.RunDeltaTempInit();

    return rc;
  }

  public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
  {
    eGoto rc= base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);

    // This test runs once per call on aPoint, and a hit marks every point in the batch for
    // termination.
    bool isTerminate= Term!.RunDeltaTempTest(aPoint, aRunState);

    for(int i= 0; i < aDataList.Count; i++)
    {
      DataPoint dp= aDataList[i];

      if(Term!.RunTermTest(dp))
        isTerminate= true;

      bool isSave= Daq!.RunSave(dp);

      // The 10 ms slack ends the step slightly early: with durationMS at 60000, a point 59990 ms
      // after the start already qualifies.
      if((dp.TimeMS-runStartMS+10) >= durationMS)
      {
        rc= eGoto.NextStep;
        isSave= true;
      }

      if(isTerminate)
      {
        // Termination overrides the duration result and jumps to the step that GotoCB holds.
        rc= (eGoto)Term.GotoCB.Value;
        isSave= true;
      }

      if(isSave)
        aSaveList.Add(dp);

      // Clearing the list also ends the loop, so no later point in this batch is tested or saved.
      if(rc != eGoto.Continue)  // We're terminating this expriment
        aDataList.Clear();
    }

    // This adds the whole count of aSaveList, including any entries that were already there before
    // this call.
    runPointNo+= aSaveList.Count;

    return rc;
  }

  #endregion
}
