/*
 * Holds the anode gas settings as observable parameter objects and moves them to and from a
 * TORVAVOConfigIni. The constructor fills the anode-only parameters and relabels the pump channel
 * choices on the inherited FuelPumpChannel. GetIni assigns every setting from the ini, passing the
 * current value as the fallback. SetIni writes them back under the same section and key names, but
 * only for the options the current fuel type uses. The StoicTypeSelChng command fills in
 * stoichiometry and pure fraction when the H2 stoich type is picked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex;
using JalteMex.Param;

namespace FuelCell5.Models;

public partial class FuelCfgAnode : FuelCfgACBase
{
    /// <summary>
    /// The ObservableProperty attribute generates public notifying properties from these fields,
    /// such as FuelStoichType; the code below uses those properties, not the fields.
    /// </summary>
    [ObservableProperty] private ParamC fuelStoichType;
    [ObservableProperty] private ParamB fuelTemp;
    [ObservableProperty] private ParamB fuelRH;
    [ObservableProperty] private ParamB fuelFlowRamp;

    public FuelCfgAnode() : base()
    {
        // Labels and enum values are paired by position, so "H2" stands for eStoichType.PureFuel.
        // Both arrays must stay the same length and in the same order.
        FuelStoichType = new ParamC(eStoichType.None, "", "", "Stoichiometric Type", "", new[] { "None", "H2", "Custom" }, [eStoichType.None, eStoichType.PureFuel, eStoichType.Custom]);
        FuelTemp = new ParamB(false, "", "", "Use Anode Temperature Controller", "");
        FuelRH = new ParamB(false, "", "", "Display Calculated Anode RH %", "");
        FuelFlowRamp = new ParamB(false, "", "", "Ramp Flow Rate Changes", "");
        // This replaces the base class's channel choices so that eCtrlCh.None is shown as "Anode",
        // meaning the anode's own controller.
        FuelPumpChannel = new ParamC(eCtrlCh.None, "", "", "Controller Channel", "", new[] { "Anode", "Mix Ch1", "Mix Ch2", "Mix Ch3", "Mix Ch4", "Mix Ch5" }, [eCtrlCh.None, eCtrlCh.Ch1, eCtrlCh.Ch2, eCtrlCh.Ch3, eCtrlCh.Ch4, eCtrlCh.Ch5]);
    }

    /// <summary>
    /// The RelayCommand attribute generates StoicTypeSelChngCommand, which the view calls when the
    /// stoich type selection changes.
    /// </summary>
    [RelayCommand]
    private void StoicTypeSelChng(object o)
    {
        // This compares the selected item's display text, so it depends on the "H2" label used in
        // the constructor. Any other selection leaves FuelStoich and FuelPureFraction unchanged.
        if (FuelStoichType.SItem.Val == "H2")
        {
            FuelStoich.Value = 7;
            FuelPureFraction.Value = 1;
            // Only the inner Value objects changed, so change notifications for the containing
            // properties are raised explicitly to refresh anything bound to them.
            OnPropertyChanged(nameof(FuelStoich));
            OnPropertyChanged(nameof(FuelPureFraction));
        }
    }
    /// <summary>
    /// Each read passes the current value, cast to the key's type, as the fallback. The values set
    /// by the constructor therefore act as the defaults.
    /// </summary>
    public void GetIni(TORVAVOConfigIni aIni)
    {
        FuelAorC.Value = aIni.Read<eFuelType>((eFuelType)FuelAorC.Value, "System", "EnableAnodeGas");
        FuelUnits.Value = aIni.Read<eFlowUnits>((eFlowUnits)FuelUnits.Value, "GasInfo", "AnodeUnits");
        FuelStoichType.Value = aIni.Read<eStoichType>((eStoichType)FuelStoichType.Value, "GasInfo", "AnodeStoichType");
        // The ini stores this maximum scaled by 200, so the fallback is scaled up and the result
        // scaled back. For example, 2.5 is stored as 500 and read back as 2.5.
        FuelMax.Value = aIni.Read<double>(FuelMax.Value * 200, "ScaleInfo", "ScaleGasAnode") / 200;
        FuelStoich.Value = aIni.Read<double>(FuelStoich.Value, "GasInfo", "AnodeStoich");
        FuelPureFraction.Value = aIni.Read<double>(FuelPureFraction.Value, "GasInfo", "AnodePureFraction");
        FuelPurge.Value = aIni.Read<bool>(FuelPurge.Value, "System", "EnableAnodePurge");
        FuelTemp.Value = aIni.Read<bool>(FuelTemp.Value, "System", "EnableAnodeTemp");
        FuelBurp.Value = aIni.Read<bool>(FuelBurp.Value, "System", "EnableAnodeBurp");
        FuelWetDry.Value = aIni.Read<bool>(FuelWetDry.Value, "System", "EnableAnodeWetDry");
        FuelAuxOutput.Value = aIni.Read<bool>(FuelAuxOutput.Value, "System", "EnableAnodeAuxOutput");
        FuelRH.Value = aIni.Read<bool>(FuelRH.Value, "System", "EnableAnodeRH");
        FuelFlowRamp.Value = aIni.Read<bool>(FuelFlowRamp.Value, "System", "EnableGasFlowRamp");
        FuelPumpMax.Value = aIni.Read<double>(FuelPumpMax.Value, "ScaleInfo", "ScalePumpAnode");
        FuelPumpOffsetV.Value = aIni.Read<double>(FuelPumpOffsetV.Value, "ScaleInfo", "ScalePumpAnodeOffsetV");
        // This key is read as an int, while the offset above it is read as a double.
        FuelPumpMinV.Value = aIni.Read<int>(FuelPumpMinV.Value, "ScaleInfo", "ScalePumpAnodeMinV");
        FuelPumpChannel.Value = aIni.Read<eCtrlCh>((eCtrlCh)FuelPumpChannel.Value, "ScaleInfo", "ScalePumpAnodeChannel");
        // The multi-range and pump keys are read whatever the fuel type is, even though SetIni
        // writes them only for their own fuel type.
        FuelMax2.Value = aIni.Read<double>(FuelMax2.Value * 200, "ScaleInfo", "ScaleGasAnode2") / 200;
        FuelChannel2.Value = aIni.Read<eCtrlCh>((eCtrlCh)FuelChannel2.Value, "ScaleInfo", "ScaleGasAnode2Channel");
        FuelMax3.Value = aIni.Read<double>(FuelMax3.Value * 200, "ScaleInfo", "ScaleGasAnode3") / 200;
        FuelChannel3.Value = aIni.Read<eCtrlCh>((eCtrlCh)FuelChannel3.Value, "ScaleInfo", "ScaleGasAnode3Channel");
    }
    /// <summary>
    /// The key names and the ×200 scaling must mirror GetIni, or saved values will not round-trip.
    /// </summary>
    public void SetIni(TORVAVOConfigIni aIni)
    {
        aIni.Write((eFuelType)FuelAorC.Value, "System", "EnableAnodeGas");
        aIni.Write((eFlowUnits)FuelUnits.Value, "GasInfo", "AnodeUnits");
        aIni.Write((eStoichType)FuelStoichType.Value, "GasInfo", "AnodeStoichType");
        // This writes the maximum scaled back up by 200, matching the division in GetIni.
        aIni.Write(FuelMax.Value * 200, "ScaleInfo", "ScaleGasAnode");
        aIni.Write(FuelStoich.Value, "GasInfo", "AnodeStoich");
        aIni.Write(FuelPureFraction.Value, "GasInfo", "AnodePureFraction");
        aIni.Write(FuelPurge.Value, "System", "EnableAnodePurge");
        aIni.Write(FuelTemp.Value, "System", "EnableAnodeTemp");
        aIni.Write(FuelBurp.Value, "System", "EnableAnodeBurp");
        aIni.Write(FuelWetDry.Value, "System", "EnableAnodeWetDry");
        aIni.Write(FuelAuxOutput.Value, "System", "EnableAnodeAuxOutput");
        aIni.Write(FuelRH.Value, "System", "EnableAnodeRH");
        aIni.Write(FuelFlowRamp.Value, "System", "EnableGasFlowRamp");
        // Pump scaling is written only in Pump mode, so these keys in the file are left as they
        // were for other fuel types.
        if ((eFuelType)FuelAorC.Value == eFuelType.Pump)
        {
            aIni.Write(FuelPumpMax.Value, "ScaleInfo", "ScalePumpAnode");
            aIni.Write(FuelPumpOffsetV.Value, "ScaleInfo", "ScalePumpAnodeOffsetV");
            aIni.Write(FuelPumpMinV.Value, "ScaleInfo", "ScalePumpAnodeMinV");
            aIni.Write((eCtrlCh)FuelPumpChannel.Value, "ScaleInfo", "ScalePumpAnodeChannel");
        }
        // Range 2 and range 3 settings are written only in MultiRangeGas mode, and their maxima
        // get the same ×200 scaling.
        if ((eFuelType)FuelAorC.Value == eFuelType.MultiRangeGas)
        {
            aIni.Write(FuelMax2.Value * 200, "ScaleInfo", "ScaleGasAnode2");
            aIni.Write((eCtrlCh)FuelChannel2.Value, "ScaleInfo", "ScaleGasAnode2Channel");
            aIni.Write(FuelMax3.Value * 200, "ScaleInfo", "ScaleGasAnode3");
            aIni.Write((eCtrlCh)FuelChannel3.Value, "ScaleInfo", "ScaleGasAnode3Channel");
        }
    }
}
