/*
 * Holds the cathode gas settings as observable parameter objects and moves them to and from a
 * TORVAVOConfigIni, in the same way as the anode class but with Cathode key names. The constructor
 * sets the cathode-only parameters and relabels the inherited pump channel choices. GetIni assigns
 * every setting from the ini, using current values as fallbacks. SetIni writes the core settings
 * and adds the pump or multi-range keys only when the fuel type calls for them. StoicTypeSelChng
 * fills in stoichiometry and pure fraction presets for O2 and Air selections. Unlike the anode
 * class, there is no flow-ramp setting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.Models;

public partial class FuelCfgCathode : FuelCfgACBase
{
    /// <summary>
    /// These fields become notifying properties through ObservableProperty, and the methods below
    /// go through those generated properties.
    /// </summary>
    [ObservableProperty] private ParamC fuelStoichType;
    [ObservableProperty] private ParamB fuelTemp;
    [ObservableProperty] private ParamB fuelRH;

    public FuelCfgCathode() : base()
    {
        // Labels and enum values are paired by position, so "O2" maps to PureFuel, "Air" to Air
        // and "O2/Air Manual Switch" to O2AirSwitch. Both arrays must stay aligned.
        FuelStoichType = new ParamC(eStoichType.None, "", "", "Stoichiometric Type", "", new[] { "None", "O2", "Air", "O2/Air Manual Switch", "Custom" }, [eStoichType.None, eStoichType.PureFuel, eStoichType.Air,eStoichType.O2AirSwitch, eStoichType.Custom]);
        FuelTemp = new ParamB(false, "", "", "Use Cathode Temperature Controller", "");
        FuelRH = new ParamB(false, "", "", "Display Calculated Cathode RH %", "");
        // The base channel list is replaced here so that eCtrlCh.None is labelled "Cathode" and
        // the five mix channels follow it.
        FuelPumpChannel = new ParamC(eCtrlCh.None, "", "", "Controller Channel", "", new[] { "Cathode", "Mix Ch1", "Mix Ch2", "Mix Ch3", "Mix Ch4", "Mix Ch5" }, [eCtrlCh.None, eCtrlCh.Ch1, eCtrlCh.Ch2, eCtrlCh.Ch3, eCtrlCh.Ch4, eCtrlCh.Ch5]);

    }
    /// <summary>
    /// The generated StoicTypeSelChngCommand is bound to the stoich type selector and acts on its
    /// selected label text.
    /// </summary>
    [RelayCommand]
    private void StoicTypeSelChng(object o)
    {
        // The branches match on display labels from the constructor's list. "O2/Air Manual
        // Switch", "Custom" and "None" fall through and leave the values alone.
        if (FuelStoichType.SItem.Val == "H2")
        {
            FuelStoich.Value = 7;
            FuelPureFraction.Value = 1;
            OnPropertyChanged(nameof(FuelStoich));
            OnPropertyChanged(nameof(FuelPureFraction));
        }
        else if (FuelStoichType.SItem.Val == "O2")
        {
            // Pure O2 gets stoichiometry 3.5 and a fraction of 1, meaning the gas is all oxidant.
            FuelStoich.Value = 3.5;
            FuelPureFraction.Value = 1;
            OnPropertyChanged(nameof(FuelStoich));
            OnPropertyChanged(nameof(FuelPureFraction));
        }
        else if (FuelStoichType.SItem.Val == "Air")
        {
            // Air keeps the same 3.5 stoichiometry but a 0.21 fraction, so only 21% of the gas
            // counts as oxygen.
            FuelStoich.Value = 3.5;
            FuelPureFraction.Value = 0.21;
            // The Param objects were changed in place, so notifications for the containing
            // properties are raised to refresh the bindings.
            OnPropertyChanged(nameof(FuelStoich));
            OnPropertyChanged(nameof(FuelPureFraction));
        }

    }

    /// <summary>
    /// Each Read gets the current value, cast to the target type, as its fallback, so the
    /// constructor defaults apply to any key that is missing.
    /// </summary>
    public void GetIni(TORVAVOConfigIni aIni)
    {
        FuelAorC.Value = aIni.Read<eFuelType>((eFuelType)FuelAorC.Value, "System", "EnableCathodeGas");
        FuelUnits.Value = aIni.Read<eFlowUnits>((eFlowUnits)FuelUnits.Value, "GasInfo", "CathodeUnits");
        FuelStoichType.Value = aIni.Read<eStoichType>((eStoichType)FuelStoichType.Value, "GasInfo", "CathodeStoichType");
        // The maximum is kept in the ini multiplied by 200. For example, a stored 300 becomes 1.5
        // here, and the fallback is scaled up to match.
        FuelMax.Value = aIni.Read<double>(FuelMax.Value * 200, "ScaleInfo", "ScaleGasCathode") / 200;
        FuelStoich.Value = aIni.Read<double>(FuelStoich.Value, "GasInfo", "CathodeStoich");
        FuelPureFraction.Value = aIni.Read<double>(FuelPureFraction.Value, "GasInfo", "CathodePureFraction");
        FuelPurge.Value = aIni.Read<bool>(FuelPurge.Value, "System", "EnableCathodePurge");
        FuelTemp.Value = aIni.Read<bool>(FuelTemp.Value, "System", "EnableCathodeTemp");
        FuelBurp.Value = aIni.Read<bool>(FuelBurp.Value, "System", "EnableCathodeBurp");
        FuelWetDry.Value = aIni.Read<bool>(FuelWetDry.Value, "System", "EnableCathodeWetDry");
        FuelAuxOutput.Value = aIni.Read<bool>(FuelAuxOutput.Value, "System", "EnableCathodeAuxOutput");
        FuelRH.Value = aIni.Read<bool>(FuelRH.Value, "System", "EnableCathodeRH");
        FuelPumpMax.Value = aIni.Read<double>(FuelPumpMax.Value, "ScaleInfo", "ScalePumpCathode");
        FuelPumpOffsetV.Value = aIni.Read<double>(FuelPumpOffsetV.Value, "ScaleInfo", "ScalePumpCathodeOffsetV");
        // The minimum voltage is read as an int, unlike the double offset.
        FuelPumpMinV.Value = aIni.Read<int>(FuelPumpMinV.Value, "ScaleInfo", "ScalePumpCathodeMinV");
        FuelPumpChannel.Value = aIni.Read<eCtrlCh>((eCtrlCh)FuelPumpChannel.Value, "ScaleInfo", "ScalePumpCathodeChannel");
        // Range 2 and range 3 values are read unconditionally, even though SetIni writes them only
        // in MultiRangeGas mode.
        FuelMax2.Value = aIni.Read<double>(FuelMax2.Value * 200, "ScaleInfo", "ScaleGasCathode2") / 200;
        FuelChannel2.Value = aIni.Read<eCtrlCh>((eCtrlCh)FuelChannel2.Value, "ScaleInfo", "ScaleGasCathode2Channel");
        FuelMax3.Value = aIni.Read<double>(FuelMax3.Value * 200, "ScaleInfo", "ScaleGasCathode3") / 200;
        FuelChannel3.Value = aIni.Read<eCtrlCh>((eCtrlCh)FuelChannel3.Value, "ScaleInfo", "ScaleGasCathode3Channel");
    }
    /// <summary>
    /// This must use the same keys and ×200 factor as GetIni so that a save and a reload give back
    /// the same values.
    /// </summary>
    public void SetIni(TORVAVOConfigIni aIni)
    {
        aIni.Write((eFuelType)FuelAorC.Value, "System", "EnableCathodeGas");
        aIni.Write((eFlowUnits)FuelUnits.Value, "GasInfo", "CathodeUnits");
        aIni.Write((eStoichType)FuelStoichType.Value, "GasInfo", "CathodeStoichType");
        // The maximum is multiplied by 200 to undo the division in GetIni.
        aIni.Write(FuelMax.Value * 200, "ScaleInfo", "ScaleGasCathode");
        aIni.Write(FuelStoich.Value, "GasInfo", "CathodeStoich");
        aIni.Write(FuelPureFraction.Value, "GasInfo", "CathodePureFraction");
        aIni.Write(FuelPurge.Value, "System", "EnableCathodePurge");
        aIni.Write(FuelTemp.Value, "System", "EnableCathodeTemp");
        aIni.Write(FuelBurp.Value, "System", "EnableCathodeBurp");
        aIni.Write(FuelWetDry.Value, "System", "EnableCathodeWetDry");
        aIni.Write(FuelAuxOutput.Value, "System", "EnableCathodeAuxOutput");
        aIni.Write(FuelRH.Value, "System", "EnableCathodeRH");
        // Pump scaling keys are written only when the fuel type is Pump, so in other modes
        // whatever those keys held before is left in place.
        if ((eFuelType)FuelAorC.Value == eFuelType.Pump)
        {
            aIni.Write(FuelPumpMax.Value, "ScaleInfo", "ScalePumpCathode");
            aIni.Write(FuelPumpOffsetV.Value, "ScaleInfo", "ScalePumpCathodeOffsetV");
            aIni.Write(FuelPumpMinV.Value, "ScaleInfo", "ScalePumpCathodeMinV");
            aIni.Write((eCtrlCh)FuelPumpChannel.Value, "ScaleInfo", "ScalePumpCathodeChannel");
        }
        // Extra ranges are saved only in MultiRangeGas mode, with each maximum scaled by 200 like
        // the primary one.
        if ((eFuelType)FuelAorC.Value == eFuelType.MultiRangeGas)
        {
            aIni.Write(FuelMax2.Value * 200, "ScaleInfo", "ScaleGasCathode2");
            aIni.Write((eCtrlCh)FuelChannel2.Value, "ScaleInfo", "ScaleGasCathode2Channel");
            aIni.Write(FuelMax3.Value * 200, "ScaleInfo", "ScaleGasCathode3");
            aIni.Write((eCtrlCh)FuelChannel3.Value, "ScaleInfo", "ScaleGasCathode3Channel");
        }
    }
}
