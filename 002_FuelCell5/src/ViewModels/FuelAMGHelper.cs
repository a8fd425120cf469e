/*
 * Holds the gas selection for one side, anode or cathode, as a choice parameter. The constructor
 * builds the parameter's choices from the used entries of that side's gas array in
 * InstrInfo.GetOptions. The config methods save and restore the chosen value, and GetDescription
 * reports it. RunStart writes the choice into the run state, along with its flow correction and
 * pure fraction, and sends both sides' choices to torvavo890.
 */
using System;
using System.Collections.Generic;

using JalteMex;
using JalteMex.Param;
using CommunityToolkit.Mvvm.ComponentModel;
using FuelCell5.Models;

namespace FuelCell5.ViewModels
{
  public partial class FuelAMGHelper : ObservableValidator
  {
    [ObservableProperty]
    private ParamC channel;

    /// <summary>
    /// This is set only by the constructors. It decides which side's arrays, enable flags and
    /// fractions every method reads.
    /// </summary>
    private eSideAC activeSide;

    [ObservableProperty]
    private bool enabled;

    [ObservableProperty]
    private string header;

    public FuelAMGHelper(eSideAC mode)
    {
      InstrInfoOptions lOpt = InstrInfo.GetOptions;
      activeSide = mode;

      String lAN = mode == eSideAC.A ? "Anode" : "Cathode";
      Header = lOpt.EnableAMG ? "Auto Multi Gas Switch" : "Gas Selection";

      string[] sl;
      Enum[] en;
      List<int> lUsedChannels = new List<int>();

      if (activeSide == eSideAC.A)
      {
        for (int ii = 0; ii < lOpt.AnodeAMGArray.Length; ii++)
          if (lOpt.AnodeAMGArray[ii].Used) lUsedChannels.Add(ii);
        // When no entry is marked used, index 1 is offered as the only choice, so en[0] below
        // always exists. For example, if every anode entry is unused, the one choice is
        // AnodeAMGArray[1].Name with value (eAMGType)1.
        if (lUsedChannels.Count == 0) lUsedChannels.Add(1);

        sl = new string[lUsedChannels.Count];
        en = new Enum[lUsedChannels.Count];

        for (int ii = 0; ii < lUsedChannels.Count; ii++)
        {
          sl[ii] = lOpt.AnodeAMGArray[lUsedChannels[ii]].Name;
          // Each enum value equals its array index, and RunStart depends on this when it casts
          // Channel.Value back to index AMGArray.
          en[ii] = (eAMGType)lUsedChannels[ii];
        }
        Enabled = en.Length > 0;
        if (!lOpt.EnableAnodeAMG) Enabled = false;
      }
      else
      {
        for (int ii = 0; ii < lOpt.CathodeAMGArray.Length; ii++)
          if (lOpt.CathodeAMGArray[ii].Used) lUsedChannels.Add(ii);
        if (lUsedChannels.Count == 0) lUsedChannels.Add(1);

        sl = new string[lUsedChannels.Count];
        en = new Enum[lUsedChannels.Count];
        for (int ii = 0; ii < lUsedChannels.Count; ii++)
        {
          sl[ii] = lOpt.CathodeAMGArray[lUsedChannels[ii]].Name;
          en[ii] = (eAMGType)lUsedChannels[ii];
        }
        Enabled = en.Length > 0;
        if (!lOpt.EnableCathodeAMG) Enabled = false;
      }
      // The first used channel becomes the initial value. Adding the side word to the name gives
      // the anode and cathode parameters different names.
      Channel = new ParamC(en[0], "Aux893" + lAN, "AMG Type", "", "", sl, en);
    }
    /// <summary>
    /// Copy constructor
    /// </summary>
    public FuelAMGHelper(FuelAMGHelper prev)
    {
      activeSide = prev.activeSide;
      Channel = new ParamC(prev.Channel);
      Enabled = prev.Enabled;
    }

    public void SaveToConfig(JalteMex.TORVAVOConfig cfg, string sec)
    {
      cfg.Write((eAMGType)Channel.Value, sec, Channel.NameSave);
    }
    
    public void LoadFromConfig(JalteMex.TORVAVOConfig cfg, string sec)
    {
      Channel.Value=cfg.Read((eAMGType)Channel.Value, sec, Channel.NameSave);
    }
    
  public string GetDescription()
    {
      if (!Enabled) return "";

      InstrInfoOptions aOpt = InstrInfo.GetOptions;
      string ss = "";
      // Each side checks its own gas switch flag, so a helper shows its gas only when that side's
      // switch is enabled.
      if (activeSide == eSideAC.A ? aOpt.EnableAnodeAMG : aOpt.EnableCathodeAMG) ss = "; AMG: " + Channel.SItem.Val;
      return ss;
    }

    public void RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
    {
      InstrInfoOptions aOpt = InstrInfo.GetOptions;
      AcquireRunFuel rs;
      bool EnableAMG;
      bool EnableMainGas;
      Aux893Class[] AMGArray;
      double MainFraction;

      if (activeSide == eSideAC.A)
      {
        rs = aRunState.Anode;
        EnableAMG = aOpt.EnableAnodeAMG;
        EnableMainGas = aOpt.EnableAnodeMainGas;
        AMGArray = aOpt.AnodeAMGArray;
        MainFraction = aOpt.AnodeFraction;
      }
      else
      {
        rs = aRunState.Cathode;
        EnableAMG = aOpt.EnableCathodeAMG;
        EnableMainGas = aOpt.EnableCathodeMainGas;
        AMGArray = aOpt.CathodeAMGArray;
        MainFraction = aOpt.CathodeFraction;
      }
      // Correction is reset on every call. When neither the gas switch nor dual purge on an st890g
      // station applies, nothing else in the run state is changed.
      rs.Correction = 1.0d;
      if (aOpt.EnableAMG || (aOpt.EnableDualPurge && aOpt.StationType == eStationType.st890g))
      {
        rs.Multigas = (eAMGType)(Channel.Value);
        if (!EnableAMG)
        {
          // With this side's switch disabled, the run falls back to the main gas: no multigas, no
          // correction, and the side's configured fraction.
          rs.Multigas = eAMGType.None;
          rs.Correction = 1.0d;
          rs.PureFraction = MainFraction;
        }
        else
        {
          rs.Correction = AMGArray[(int)rs.Multigas].FlowCorrection;
          // A correction configured as zero or negative is treated as 1.0. For example, 0 becomes
          // 1.0, and so does -0.5.
          if (rs.Correction <= 0.0d) rs.Correction = 1.0d;

          rs.PureFraction = AMGArray[(int)rs.Multigas].PureFraction;
        }
        // This sends the Multigas values held in aRunState for both sides, not only the side this
        // helper handles.
        aRunState.torvavo890.SetMultiGas((int)aRunState.Anode.Multigas, (int)aRunState.Cathode.Multigas);
      }
    }

  }
}
