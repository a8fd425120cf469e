/*
 * Holds one fuel experiment step as ten helper objects, five per side, that cover gas, multigas,
 * mix, miscellaneous and pump settings. The constructors either build new helpers for anode and
 * cathode or rebuild them from a previous step's helpers. Loading and saving config pass the same
 * section to every helper, and loading then reruns the gas and pump load calculations.
 * ContentRendered records the selected main gases, and ExtraValidation compares against them to
 * detect a change before a run. RunStart hands the run to each helper in a fixed order.
 */
using System;
using System.Runtime.CompilerServices;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

using FuelCell5.Models;


namespace FuelCell5.ViewModels;

public partial class ExpFuel_DVM : ExpItem {

  /// <summary>
  /// Set from IIO.EnableFuel in a new step and copied in a copied one; the constructors keep
  /// Disabled equal to its inverse so bindings can use either.
  /// </summary>
  [ObservableProperty]
  bool enabled;

  [ObservableProperty]
  bool disabled;

  /// <summary>
  /// Each side has its own helper set; the Gas and Pump helpers are given this view model as their
  /// owner, while the others only get the side.
  /// </summary>
  [ObservableProperty]
  FuelGasHelper anodeGas;

  [ObservableProperty]
  FuelAMGHelper anodeAMG;

  [ObservableProperty]
  FuelMixHelper anodeMix;

  [ObservableProperty]
  FuelMiscHelper anodeMisc;

  [ObservableProperty]
  FuelPumpHelper anodePump;

  [ObservableProperty]
  FuelGasHelper cathodeGas;

  [ObservableProperty]
  FuelAMGHelper cathodeAMG;

  [ObservableProperty]
  FuelMixHelper cathodeMix;

  [ObservableProperty]
  FuelMiscHelper cathodeMisc;

  [ObservableProperty]
  FuelPumpHelper cathodePump;

  /// <summary>
  /// Main gas text recorded at render time or after a change warning, used as the baseline
  /// ExtraValidation compares against; empty until ContentRendered runs.
  /// </summary>
  string TankAnodeMainGas="";
  string TankCathodeMainGas="";

  /// <summary>
  /// A new step for one fuel cell; isvis controls whether the copy-to-background option is shown.
  /// </summary>
  public ExpFuel_DVM(bool isvis=true) : base("Fuel") {
    ExpType=eExpType.Fuel;
    Enabled=IIO.EnableFuel;
    Disabled=!Enabled;
    AnodeGas=new FuelGasHelper(eSideAC.A,this);
    AnodeAMG=new FuelAMGHelper(eSideAC.A);
    AnodeMix=new FuelMixHelper(eSideAC.A);
    AnodeMisc=new FuelMiscHelper(eSideAC.A);
    AnodePump=new FuelPumpHelper(eSideAC.A,this);
    CathodeGas=new FuelGasHelper(eSideAC.C,this);
    CathodeAMG=new FuelAMGHelper(eSideAC.C);
    CathodeMix=new FuelMixHelper(eSideAC.C);
    CathodeMisc=new FuelMiscHelper(eSideAC.C);
    CathodePump=new FuelPumpHelper(eSideAC.C,this);
    TankAnodeMainGas="";
    TankCathodeMainGas="";
    IsCopyToBkgndVisible=isvis;
  }
  /// <summary>
  /// Builds new helper objects from prev's helpers, so the two steps do not share helper instances,
  /// and Gas and Pump are owned by this step rather than prev; the tank gas baselines are carried
  /// over so change detection continues.
  /// </summary>
  public ExpFuel_DVM(ExpFuel_DVM prev,bool isvis=true) : base(prev) {
    ExpType=prev.ExpType;
    Enabled=prev.Enabled;
    Disabled=prev.Disabled;
    AnodeGas=new FuelGasHelper(prev.AnodeGas,this);
    AnodeAMG=new FuelAMGHelper(prev.AnodeAMG);
    AnodeMix=new FuelMixHelper(prev.AnodeMix);
    AnodeMisc=new FuelMiscHelper(prev.AnodeMisc);
    AnodePump=new FuelPumpHelper(prev.AnodePump,this);
    CathodeGas=new FuelGasHelper(prev.CathodeGas,this);
    CathodeAMG=new FuelAMGHelper(prev.CathodeAMG);
    CathodeMix=new FuelMixHelper(prev.CathodeMix);
    CathodeMisc=new FuelMiscHelper(prev.CathodeMisc);
    CathodePump=new FuelPumpHelper(prev.CathodePump,this);
    TankAnodeMainGas=prev.TankAnodeMainGas;
    TankCathodeMainGas=prev.TankCathodeMainGas;
    IsCopyToBkgndVisible=isvis;
  }

  /// <summary>
  /// Only the first failing item in the if/else chain is reported, one warning box per call. The
  /// mix checks below always run after it, so one call can show up to four boxes with the
  /// high-temperature warning. Focus flags are cleared first so that only the field failing now
  /// gets flagged.
  /// </summary>
  public override bool ExtraValidation(object o=null) {
    // Only EnablePressure is read from the instrument options, for the high-temperature warning.
    var io=InstrInfo.GetOptions;
    bool good=true;
    AnodeMisc.TempMaxNeedsFocus=false;
    AnodeMisc.BurpDurationNeedsFocus=false;
    CathodeMisc.TempMaxNeedsFocus=false;
    CathodeMisc.BurpDurationNeedsFocus=false;
    // A side is compared only when its main gas field is visible; the comparison is exact and
    // case-sensitive, so any different text counts as a change.
    if((AnodeGas.IsMainGasVisible && !string.Equals(TankAnodeMainGas,AnodeGas.MainGasType.Text))
        || (CathodeGas.IsMainGasVisible && !string.Equals(TankCathodeMainGas,CathodeGas.MainGasType.Text))
    ) {
      MsgUtils.WarnBox("Main Gas has changed, please change your valve","Main Gas Change");
      // reset
      TankAnodeMainGas=AnodeGas.MainGasType.Text;
      TankCathodeMainGas=CathodeGas.MainGasType.Text;
      good=false;
    } else if(AnodeMisc.EnableTemp && AnodeMisc.TempMax.Value<AnodeMisc.Temp.Value) {
      MsgUtils.WarnBox("Temperature Maximum must be higher than the setpoint","Anode Temperature");
      AnodeMisc.TempMaxNeedsFocus=true;
      good=false;
    } else if(CathodeMisc.EnableTemp && CathodeMisc.TempMax.Value<CathodeMisc.Temp.Value) {
      MsgUtils.WarnBox("Temperature Maximum must be higher than the setpoint","Cathode Temperature");
      CathodeMisc.TempMaxNeedsFocus=true;
      good=false;
    } else if(AnodeMisc.EnableBurp && AnodeMisc.BurpDuration.Value>0 && AnodeMisc.BurpInterval.Value<=AnodeMisc.BurpDuration.Value) {
      MsgUtils.WarnBox("Burp Duration must be less than Burp Interval","Anode Burp");
      AnodeMisc.BurpDurationNeedsFocus=true;
      good=false;
    } else if(CathodeMisc.EnableBurp && CathodeMisc.BurpDuration.Value>0 && CathodeMisc.BurpInterval.Value<=CathodeMisc.BurpDuration.Value) {
      MsgUtils.WarnBox("Burp Duration must be less than Burp Interval","Cathode Burp");
      CathodeMisc.BurpDurationNeedsFocus=true;
      good=false;
    } else {
      // This high-temperature box is only a warning and leaves good unchanged; the inert-gas
      // stoich checks still follow it.
      if(io.EnablePressure
          && ((AnodeMisc.EnableTemp && AnodeMisc.Temp.Value>95) || (CathodeMisc.EnableTemp && CathodeMisc.Temp.Value>95))) {
        MsgUtils.WarnBox("Pressurized Operation with Humidifiers >95 C can result in flash steam generation.\n\nCheck all pressure settings for compatibility with high temperature operation.","High Temperature Operation");
      }
      // then check for inert gas with stoich
      if((eGasControlMode)AnodeGas.ControlType.Value!=eGasControlMode.FixedFlow && AnodeGas.errGasStoich) {
        MsgUtils.WarnBox("Anode Stoich Control cannot be used with an Inert Gas. Use the Fixed Flow method.","Anode Gas");
        good=false;
      } else if( (eGasControlMode)CathodeGas.ControlType.Value!=eGasControlMode.FixedFlow && CathodeGas.errGasStoich) {
        MsgUtils.WarnBox("Cathode Stoich Control cannot be used with an Inert Gas. Use the Fixed Flow method.","Cathode Gas");
        good=false;
      }
    }
    // PPMn times UserToPPM turns each user value into ppm; tanktotal subtracts the fraction of
    // flow that gas needs from its tank, whose ppm is entry n of the reform array (entries 1 to
    // 5). Example: two gases each wanting 500 ppm from 1000 ppm tanks use 0.5 each and leave 0,
    // which passes; a third takes it below 0 and fails. mixtotal above 1,000,000 ppm is over 100%
    // and is reported instead of the tank error.
    if(AnodeMix.Enabled) {
      var tanktotal=1.0;
      if(AnodeMix.Enable1)
        tanktotal-=AnodeMix.PPM1.Value*AnodeMix.UserToPPM/IIO.AnodeReformArray[1].PPM;
      if(AnodeMix.Enable2)
        tanktotal-=AnodeMix.PPM2.Value*AnodeMix.UserToPPM/IIO.AnodeReformArray[2].PPM;
      if(AnodeMix.Enable3)
        tanktotal-=AnodeMix.PPM3.Value*AnodeMix.UserToPPM/IIO.AnodeReformArray[3].PPM;
      if(AnodeMix.Enable4)
        tanktotal-=AnodeMix.PPM4.Value*AnodeMix.UserToPPM/IIO.AnodeReformArray[4].PPM;
      if(AnodeMix.Enable5)
        tanktotal-=AnodeMix.PPM5.Value*AnodeMix.UserToPPM/IIO.AnodeReformArray[5].PPM;
      var mixtotal=0.0;
      if(AnodeMix.Enable1)
        mixtotal+=AnodeMix.PPM1.Value*AnodeMix.UserToPPM;
      if(AnodeMix.Enable2)
        mixtotal+=AnodeMix.PPM2.Value*AnodeMix.UserToPPM;
      if(AnodeMix.Enable3)
        mixtotal+=AnodeMix.PPM3.Value*AnodeMix.UserToPPM;
      if(AnodeMix.Enable4)
        mixtotal+=AnodeMix.PPM4.Value*AnodeMix.UserToPPM;
      if(AnodeMix.Enable5)
        mixtotal+=AnodeMix.PPM5.Value*AnodeMix.UserToPPM;
      if(mixtotal>1000000) {
        MsgUtils.WarnBox("The sum of all Anode Mix gasses exceeds 100%","Anode Mixing Gas");
        good=false;
      } else if(tanktotal<0) {
        MsgUtils.WarnBox("Invalid Anode Concentrations: The desired concentrations cannot be created with the available tank gasses.","Anode Mixing Gas");
        good=false;
      }
    }
    // Same checks for the cathode with its own reform array, run whatever the anode result was.
    if(CathodeMix.Enabled) {
      var tanktotal=1.0;
      if(CathodeMix.Enable1)
        tanktotal-=CathodeMix.PPM1.Value*CathodeMix.UserToPPM/IIO.CathodeReformArray[1].PPM;
      if(CathodeMix.Enable2)
        tanktotal-=CathodeMix.PPM2.Value*CathodeMix.UserToPPM/IIO.CathodeReformArray[2].PPM;
      if(CathodeMix.Enable3)
        tanktotal-=CathodeMix.PPM3.Value*CathodeMix.UserToPPM/IIO.CathodeReformArray[3].PPM;
      if(CathodeMix.Enable4)
        tanktotal-=CathodeMix.PPM4.Value*CathodeMix.UserToPPM/IIO.CathodeReformArray[4].PPM;
      if(CathodeMix.Enable5)
        tanktotal-=CathodeMix.PPM5.Value*CathodeMix.UserToPPM/IIO.CathodeReformArray[5].PPM;
      var mixtotal=0.0;
      if(CathodeMix.Enable1)
        mixtotal+=CathodeMix.PPM1.Value*CathodeMix.UserToPPM;
      if(CathodeMix.Enable2)
        mixtotal+=CathodeMix.PPM2.Value*CathodeMix.UserToPPM;
      if(CathodeMix.Enable3)
        mixtotal+=CathodeMix.PPM3.Value*CathodeMix.UserToPPM;
      if(CathodeMix.Enable4)
        mixtotal+=CathodeMix.PPM4.Value*CathodeMix.UserToPPM;
      if(CathodeMix.Enable5)
        mixtotal+=CathodeMix.PPM5.Value*CathodeMix.UserToPPM;
      if(mixtotal>1000000) {
        MsgUtils.WarnBox("The sum of all Cathode Mix gasses exceeds 100%","Cathode Mixing Gas");
        good=false;
      } else if(tanktotal<0) {
        MsgUtils.WarnBox("Invalid Cathode Concentrations: The desired concentrations cannot be created with the available tank gasses.","Cathode Mixing Gas");
        good=false;
      }
    }
    // False if any check failed; the high-temperature box alone leaves it true.
    return good;
  }

  /// <summary>
  /// The generated ContentRenderedCommand records the baseline, so the first validation after the
  /// view appears does not report a change.
  /// </summary>
  [RelayCommand]
  void ContentRendered() {
    TankAnodeMainGas=AnodeGas.MainGasType.Text;
    TankCathodeMainGas=CathodeGas.MainGasType.Text;
  }

  /// <summary>
  /// The base step loads first, then every helper from the same section, so helper values are all
  /// restored before the recalculations below read them.
  /// </summary>
  public override void LoadFromConfig(JalteMex.TORVAVOConfig aCfg,string aSection) {
    base.LoadFromConfig(aCfg,aSection);
    AnodeGas.LoadFromConfig(aCfg,aSection);
    AnodeAMG.LoadFromConfig(aCfg,aSection);
    AnodeMix.LoadFromConfig(aCfg,aSection);
    AnodeMisc.LoadFromConfig(aCfg,aSection);
    AnodePump.LoadFromConfig(aCfg,aSection);
    CathodeGas.LoadFromConfig(aCfg,aSection);
    CathodeAMG.LoadFromConfig(aCfg,aSection);
    CathodeMix.LoadFromConfig(aCfg,aSection);
    CathodeMisc.LoadFromConfig(aCfg,aSection);
    CathodePump.LoadFromConfig(aCfg,aSection);
    // recculate loads after restore
    AnodeGas.RedoCalculationCommand.Execute(AnodeGas.LoadMult);
    CathodeGas.RedoCalculationCommand.Execute(CathodeGas.LoadMult);
    AnodePump.RedoCalculationCommand.Execute(AnodePump.LoadMult);
    CathodePump.RedoCalculationCommand.Execute(CathodePump.LoadMult);
    // CopyBackground is read under its NameSave key, with its current value passed in, after the
    // helpers.
    CopyBackground.Value=aCfg.Read(CopyBackground.Value,aSection,CopyBackground.NameSave);
  }

  /// <summary>
  /// Mirrors LoadFromConfig's order and section; since every helper writes into the same section,
  /// their key names must stay distinct for a save and load to round-trip.
  /// </summary>
  public override void SaveToConfig(JalteMex.TORVAVOConfig aCfg,string aSection) {
    base.SaveToConfig(aCfg,aSection);
    AnodeGas.SaveToConfig(aCfg,aSection);
    AnodeAMG.SaveToConfig(aCfg,aSection);
    AnodeMix.SaveToConfig(aCfg,aSection);
    AnodeMisc.SaveToConfig(aCfg,aSection);
    AnodePump.SaveToConfig(aCfg,aSection);
    CathodeGas.SaveToConfig(aCfg,aSection);
    CathodeAMG.SaveToConfig(aCfg,aSection);
    CathodeMix.SaveToConfig(aCfg,aSection);
    CathodeMisc.SaveToConfig(aCfg,aSection);
    CathodePump.SaveToConfig(aCfg,aSection);
    aCfg.Write(CopyBackground.Value,aSection,CopyBackground.NameSave);
  }

  /// <summary>
  /// Sends both sides through the helpers and moves on without a data file of its own. The
  /// multigas helpers go first: they set the correction the gas flows are divided by. Helpers that
  /// send both sides at once send them right after the cathode's.
  /// </summary>
  public override eGoto RunStart(DataStatus aStatus,DataPoint aPoint,ref AcquireRunState aRunState,List<int> aRpList) {
    AnodeAMG.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    CathodeAMG.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    AnodeGas.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    CathodeGas.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    AnodeMix.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    CathodeMix.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    AnodeMisc.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    CathodeMisc.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    AnodePump.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    CathodePump.RunStart(aStatus,aPoint,ref aRunState,aRpList);
    // aRunState is passed by reference through each helper in turn, so later helpers see what
    // earlier ones changed; the step always returns NextStep whatever the helpers did.
    return eGoto.NextStep;
  }

  /// <summary>
  /// Concatenates the base description with the gas, multigas, mix and misc descriptions, anode
  /// then cathode; the pump helpers do not contribute text.
  /// </summary>
  public override string GetDescription => $"{base.GetDescription}" +
      $"{AnodeGas.GetDescription()}{AnodeAMG.GetDescription()}{AnodeMix.GetDescription()}{AnodeMisc.GetDescription()}" +
      $"{CathodeGas.GetDescription()}{CathodeAMG.GetDescription()}{CathodeMix.GetDescription()}{CathodeMisc.GetDescription()}";
}
