/*
 * Describes one auxiliary PLC channel: address, model, follow channel and multiplier, and scale
 * and offset for setting and reading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex.Param;

namespace FuelCell5.Models;

public partial class AuxPLCClass : ObservableObject
{
    [ObservableProperty]
    private ParamF setpoint;
    public int Index;
    public int Address;
    public int Model;
    public int FollowChannel;
    public double FollowMultiplier;
    public int Decimal;
    public double SetOffset;
    public double ReadOffset;
    public ePLCReadMode ReadMode = ePLCReadMode.Echo;
    public ePLCSetMode SetMode = ePLCSetMode.None;
    public double SetScale = 1.0;
    public double ReadScale = 1.0;

    /* -------------------------------------------------- */

    public AuxPLCClass()
    {
        // Default setpoint is 60, kept within 0 to 100 inclusive by the ">=" and "<=" bounds.
        Setpoint = new(60.0, "setpoint", "setpoint", "setpoint", "Auxiliary controller setpoint", 0.0, ">=", 100.0, "<=");
    }

    /* -------------------------------------------------- */

    public AuxPLCClass(AuxPLCClass prev)
    {
        // Copies every field of prev.
        this.Index = prev.Index;
        this.Address = prev.Address;
        this.Model = prev.Model;
        this.FollowChannel = prev.FollowChannel;
        this.FollowMultiplier = prev.FollowMultiplier;
        // Builds a new ParamF from prev's, so the copy does not share the same setpoint object.
        this.Setpoint = new(prev.Setpoint);
        this.Decimal = prev.Decimal;
        this.SetMode = prev.SetMode;
        this.SetScale = prev.SetScale;
        this.SetOffset = prev.SetOffset;
        this.ReadMode = prev.ReadMode;
        this.ReadScale = prev.ReadScale;
        this.ReadOffset = prev.ReadOffset;
    }
}
