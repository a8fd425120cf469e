/*
 * Holds one fuel-supply configuration as a set of parameter objects, each exposed as an observable
 * property so views can bind to it. The constructor fills every property with its default value,
 * label and either a list of choices or a numeric range. The MutexSelect command keeps the Burp,
 * Wet/Dry and Aux Relay options mutually exclusive whenever one of them is switched on.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalteMex.Param;

namespace FuelCell5.Models;
public partial class FuelCfgACBase : ObservableValidator
{
    /// <summary>
    /// The CommunityToolkit source generator implements each partial property and raises change
    /// notification when the whole parameter object is replaced.
    /// </summary>
    [ObservableProperty]
    public partial ParamC FuelAorC { get; set; }
    [ObservableProperty]
    public partial ParamF FuelMax { get; set; }
    [ObservableProperty]
    public partial ParamC FuelUnits { get; set; }
    [ObservableProperty]
    public partial ParamF FuelStoich { get; set; }
    [ObservableProperty]
    public partial ParamF FuelPureFraction { get; set; }
    [ObservableProperty]
    public partial ParamB FuelPurge { get; set; }
    [ObservableProperty]
    public partial ParamB FuelBurp { get; set; }
    [ObservableProperty]
    public partial ParamB FuelWetDry { get; set; }
    [ObservableProperty]
    public partial ParamB FuelAuxOutput { get; set; }
    [ObservableProperty]
    public partial ParamF FuelMax2 { get; set; }
    [ObservableProperty]
    public partial ParamF FuelMax3 { get; set; }
    [ObservableProperty]
    public partial ParamC FuelChannel2 { get; set; }
    [ObservableProperty]
    public partial ParamC FuelChannel3 { get; set; }
    [ObservableProperty]
    public partial ParamF FuelPumpMax { get; set; }
    [ObservableProperty]
    public partial ParamF FuelPumpOffsetV { get; set; }
    [ObservableProperty]
    public partial ParamI FuelPumpMinV { get; set; }
    [ObservableProperty]
    public partial ParamC FuelPumpChannel { get; set; }

    /// <summary>
    /// The toolkit generates a MutexSelectCommand from this method, and the view passes in the
    /// toggled parameter as the argument.
    /// </summary>
    [RelayCommand]
    private void MutexSelect(object o)
    {
        // If the argument is not a ParamB, p is null and matches none of the three
        // constructor-created options, so nothing changes.
        ParamB? p = o as ParamB;
        if( p == FuelBurp)
        {
            // Only switching an option on clears the other two. Switching one off leaves the
            // others alone, so all three may be off at once.
            if(p.Value == true)
            {
                FuelWetDry.Value = false;
                FuelAuxOutput.Value = false;
            }
        }
        else if( p == FuelWetDry )
        {
            if( p.Value == true)
            {
                FuelBurp.Value = false;
                FuelAuxOutput.Value = false;
            }
        }
        else if ( p == FuelAuxOutput )
        {
            if( p.Value == true)
            {
                FuelBurp.Value = false;
                FuelWetDry.Value = false;
            }
        }
    }
    public FuelCfgACBase()
    {
        // The display strings and the Enum values are parallel arrays matched by position, so any
        // added or reordered choice must change both arrays the same way.
        FuelAorC = new(eFuelType.None, "", "", "Fuel Flow Control Type", "Aux1 action",
            new string[] { "None", "Gas / Mass Flow Controller", "Gas / Multi Range MFC", "Liquid Pump" },
            new Enum[] { eFuelType.None, eFuelType.Gas, eFuelType.MultiRangeGas, eFuelType.Pump });
        FuelUnits = new(eFlowUnits.lpm,"", "", "Flow Display Units", "",
            new string[] { "Liters/Minute", "cc/Minute" },
            new Enum[] { eFlowUnits.lpm, eFlowUnits.ccpm });
        // The arguments give a default of 1 and limits of .001 with ">=" and 1000 with "<=", which
        // is the same pattern the other numeric parameters follow.
        FuelMax = new(1, "", "", "Full Flow of Controller (Liters/Minute)", "", .001, ">=", 1000, "<=");
        FuelStoich = new(7, "", "", "Pure Fuel Stoich. (cc/min/Amp)", "", 0, ">", 1000, "<=");
        FuelPureFraction = new(1, "", "", "Pure Fuel Fraction", "", 0, ">", 2, "<=");
        FuelPurge = new(true, "", "", "Purge Gas flows through Mass Flow Controller", "");
        FuelBurp = new(false, "", "", "Use Burp Value", "");
        FuelWetDry = new(false, "", "", "Use Wet/Dry Solenoid", "");
        FuelAuxOutput = new(false, "", "", "Aux Relay Output", "");
        FuelMax2 = new(1, "", "", "Controller #2 (Liters/Minute)", "", .001, ">=", 1000, "<=");
        FuelMax3 = new(1, "", "", "Controller #3 (Liters/Minute)", "", .001, ">=", 1000, "<=");
        // FuelChannel2 and FuelChannel3 offer identical channel lists and both start at None.
        FuelChannel2 = new(eCtrlCh.None, "", "", "", "",
            new string[] { "None", "Ch1", "Ch2", "Ch3", "Ch4", "Ch5" },
            new Enum[] { eCtrlCh.None, eCtrlCh.Ch1, eCtrlCh.Ch2, eCtrlCh.Ch3, eCtrlCh.Ch4, eCtrlCh.Ch5 });
        FuelChannel3 = new(eCtrlCh.None, "", "", "", "",
            new string[] { "None", "Ch1", "Ch2", "Ch3", "Ch4", "Ch5" },
            new Enum[] { eCtrlCh.None, eCtrlCh.Ch1, eCtrlCh.Ch2, eCtrlCh.Ch3, eCtrlCh.Ch4, eCtrlCh.Ch5 });
        FuelPumpMax = new(1, "", "", "Full Flow of Controller (Liters/Minute)", "", .001, ">=", 1000, "<=");
        FuelPumpOffsetV = new(0, "", "", "Offset Control Signal (Volts)", "", -5, ">=", 5, "<=");
        // This is a ParamI, so unlike the offset it takes integer volts within the same -5 to 5
        // limits.
        FuelPumpMinV = new(0, "", "", "Minimum Control Signal (Volts)", "", -5, ">=", 5, "<=");
    }
}
