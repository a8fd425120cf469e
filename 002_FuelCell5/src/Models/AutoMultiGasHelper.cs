/*
 * Holds the three anode and three cathode gas ports (A, B, C) and moves their settings to and from
 * the "Aux893" section of a TORVAVOConfig. GetIni reads the control type, enables the helper only
 * when it equals 1, then reads each port's used flag, name, pure fraction and flow correction.
 * SetIni writes the same keys back and derives the AnodeUsed and CathodeUsed flags from whether
 * any port on that side is in use. Both methods index ports 0 to 2, so they rely on the
 * constructor having filled both collections.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JalteMex;

namespace FuelCell5.Models;

public partial class AutoMultiGasHelper : ObservableValidator
{
    [ObservableProperty]
    private bool isEnabled;

    /// <summary>
    /// Kept only as the integer form of IsEnabled for the config file.
    /// </summary>
    private int MultiGasControlType;

    /// <summary>
    /// Index 0, 1 and 2 map to config keys numbered 1, 2 and 3.
    /// </summary>
    public ObservableCollection<Port> AnodeABC { get; set; } = [];
    public ObservableCollection<Port> CathodeABC { get; set; } = [];

    /// <summary>
    /// Written by SetIni as the OR of the side's port flags; GetIni only reads them back.
    /// </summary>
    private bool UsingAnodeGas;
    private bool UsingCathodeGas;

    /* -------------------------------------------------- */

    /// <summary>
    /// Constructor.
    /// </summary>
    public AutoMultiGasHelper()
    {
        IsEnabled = false;

        // The same three ports are created for each side, each with 1.0 for both numeric values.
        AnodeABC.Add(new Port('A', "Gas A", 1.0, 1.0));
        AnodeABC.Add(new Port('B', "Gas B", 1.0, 1.0));
        AnodeABC.Add(new Port('C', "Gas C", 1.0, 1.0));

        CathodeABC.Add(new Port('A', "Gas A", 1.0, 1.0));
        CathodeABC.Add(new Port('B', "Gas B", 1.0, 1.0));
        CathodeABC.Add(new Port('C', "Gas C", 1.0, 1.0));
    }

    /* -------------------------------------------------- */

    public void GetIni(TORVAVOConfig aIni)
    {
        // Each Read is passed the current value together with section and key, and its result
        // replaces that value.
        MultiGasControlType = aIni.Read(MultiGasControlType, "Aux893", "ControlType");
        // Only a stored 1 enables the helper; any other number disables it.
        IsEnabled = MultiGasControlType == 1;

        // Cleared first so the Read calls below are passed false.
        UsingAnodeGas = UsingCathodeGas = false;

        UsingAnodeGas = aIni.Read(UsingAnodeGas, "Aux893", "AnodeUsed");
        UsingCathodeGas = aIni.Read(UsingCathodeGas, "Aux893", "CathodeUsed");

        // For example, i = 0 reads "AnodeGas1Used", "AnodeGas1Name" and so on.
        for (int i = 0; i < 3; i++)
        {
            AnodeABC[i].UsePort.Value = aIni.Read(AnodeABC[i].UsePort.Value, "Aux893", $"AnodeGas{i + 1}Used");
            AnodeABC[i].GasName.Value = aIni.Read(AnodeABC[i].GasName.Value, "Aux893", $"AnodeGas{i + 1}Name");
            AnodeABC[i].Fraction.Value = aIni.Read(AnodeABC[i].Fraction.Value, "Aux893", $"AnodeGas{i + 1}PureFraction");
            AnodeABC[i].Correction.Value = aIni.Read(AnodeABC[i].Correction.Value, "Aux893", $"AnodeGas{i + 1}FlowCorrection");

            CathodeABC[i].UsePort.Value = aIni.Read(CathodeABC[i].UsePort.Value, "Aux893", $"CathodeGas{i + 1}Used");
            CathodeABC[i].GasName.Value = aIni.Read(CathodeABC[i].GasName.Value, "Aux893", $"CathodeGas{i + 1}Name");
            CathodeABC[i].Fraction.Value = aIni.Read(CathodeABC[i].Fraction.Value, "Aux893", $"CathodeGas{i + 1}PureFraction");
            CathodeABC[i].Correction.Value = aIni.Read(CathodeABC[i].Correction.Value, "Aux893", $"CathodeGas{i + 1}FlowCorrection");
        }
    }

    /* -------------------------------------------------- */

    public void SetIni(TORVAVOConfig aIni)
    {
        // Enabled is stored as 1 and disabled as 0, matching the test in GetIni.
        MultiGasControlType = IsEnabled ? 1 : 0;
        aIni.Write(MultiGasControlType, "Aux893", "ControlType");

        // Reset so the OR in the loop reflects only the ports as they are now.
        UsingAnodeGas = false;
        UsingCathodeGas = false;

        for (int i = 0; i < 3; i++)
        {
            aIni.Write(AnodeABC[i].UsePort.Value, "Aux893", $"AnodeGas{i + 1}Used");
            aIni.Write(AnodeABC[i].GasName.Value, "Aux893", $"AnodeGas{i + 1}Name");
            aIni.Write(AnodeABC[i].Fraction.Value, "Aux893", $"AnodeGas{i + 1}PureFraction");
            aIni.Write(AnodeABC[i].Correction.Value, "Aux893", $"AnodeGas{i + 1}FlowCorrection");

            aIni.Write(CathodeABC[i].UsePort.Value, "Aux893", $"CathodeGas{i + 1}Used");
            aIni.Write(CathodeABC[i].GasName.Value, "Aux893", $"CathodeGas{i + 1}Name");
            aIni.Write(CathodeABC[i].Fraction.Value, "Aux893", $"CathodeGas{i + 1}PureFraction");
            aIni.Write(CathodeABC[i].Correction.Value, "Aux893", $"CathodeGas{i + 1}FlowCorrection");

        /* Checks for a port being in use. */
            UsingAnodeGas |= AnodeABC[i].UsePort.Value;
            UsingCathodeGas |= CathodeABC[i].UsePort.Value;

        }

        // If only cathode port C is in use, this writes AnodeUsed false and CathodeUsed true.
        aIni.Write(UsingAnodeGas, "Aux893", "AnodeUsed");
        aIni.Write(UsingCathodeGas, "Aux893", "CathodeUsed");
    }
}
