/*
 * Backs a modal picker of experiment step types. The constructor builds parallel lists of display
 * names, eExpType values and descriptions, then wraps them in one ParamL exposed as ExpAvailable
 * for the dialog to bind to. Entries fall into three groups: measurement experiments, setpoint
 * changes and utilities. Most entries appear only when the matching flag in the instrument options
 * is set. Confirming through OkCommand sets DialogResult to true, which is how an MvvmDialogs
 * modal view model reports acceptance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using MvvmDialogs;
using JalteMex.Param;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;

namespace FuelCell5.ViewModels
{
    public partial class ExpSelect_DVM : ObservableValidator, IModalDialogViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Created once in the constructor and exposed through OkCommand.
        /// </summary>
        private readonly RelayCommand okCommand;
        [ObservableProperty]
        [NotNull]
        private ParamL expAvailable;
        /// <summary>
        /// Stays null until confirmation, and in this class only OkCommand sets it, always to true.
        /// </summary>
        [ObservableProperty]
        private bool? dialogResult;
        public ICommand OkCommand => okCommand;

        public ExpSelect_DVM()
        {
            // The can-execute delegate always returns true, so OK is never disabled.
            okCommand = new RelayCommand(() => { DialogResult = true; }, () => true);
            // The options are read once here, so a later change to them does not alter the list of
            // an existing instance.
            InstrInfoOptions options = InstrInfo.GetOptions;
            // These three lists must stay aligned, because entry i of each one describes the same
            // step. Every Add to one list needs a matching Add to the other two, in the same
            // position.
            List<string> names = new List<string>();
            List<Enum> values = new List<Enum>();
            List<string> descriptions = new List<string>();

            // Experiments
            names.Add("Open Circuit");
            // Open Circuit is added first and without any condition. This ensures that
            // eExpType.OCP, the default handed to ParamL below, is always among the entries.
            values.Add(eExpType.OCP);
            descriptions.Add("Measures the Open Circuit Potential for a specified amount of time");
            names.Add("Constant Current");
            values.Add(eExpType.ConstC);
            descriptions.Add("Applies a constant Current for a specified amount of time.");
            names.Add("Constant Voltage");
            values.Add(eExpType.ConstV);
            descriptions.Add("Applies a constant Potential for a specified amount of time.");
            names.Add("Constant Power");
            values.Add(eExpType.ConstP);
            descriptions.Add("Applies a constant Power for a specified amount of time.");
            names.Add("Scan Current");
            values.Add(eExpType.ScanC);
            descriptions.Add("Sweeps the applied Current between specified set points.");
            names.Add("Scan Voltage");
            values.Add(eExpType.ScanV);
            descriptions.Add("Sweeps the applied Potential between specified setpoints.");
            names.Add("Arbitrary Control");
            values.Add(eExpType.ArbControl);
            descriptions.Add("Applies an arbitrary control sequence defined in an external file.");
            // The same flag also adds Change FRA/HFR in the setpoint group, so both
            // impedance-related entries appear or disappear together.
            if (options.EnableLoadFra)
            {
                names.Add("Impedance: Sweep Frequency");
                values.Add(eExpType.ZFreq);
                descriptions.Add("Performs a Sweep Frequency Impedance measurement.");
            }

            // Enable885Pstat gates the potential-controlled PSTAT steps here and Change PSTAT
            // Limits below. The current-controlled PSTAT steps depend on Enable885Gstat instead.
            if (options.Enable885Pstat)
            {
                names.Add("PSTAT: Open Circuit");
                values.Add(eExpType.PstatOCP);
                descriptions.Add("Uses internal PSTAT instrument to measure the open circuit potential.");
                names.Add("PSTAT: Constant Voltage");
                values.Add(eExpType.PstatConstV);
                descriptions.Add("Uses internal PSTAT instrument to apply a constant potential.");
                names.Add("PSTAT: Scan Voltage");
                values.Add(eExpType.PstatScanV);
                descriptions.Add("Uses internal PSTAT instrument to sweep the applied Potential between specified setpoints.");
            }
            if (options.Enable885Gstat)
            {
                names.Add("PSTAT: Constant Current");
                values.Add(eExpType.PstatConstC);
                descriptions.Add("Uses internal PSTAT instrument to apply a constant current.");
                names.Add("PSTAT: Scan Current");
                values.Add(eExpType.PstatScanC);
                descriptions.Add("Uses internal PSTAT instrument to sweep the applied current between specified setpoints.");
                names.Add("PSTAT: Scan/Hold");
                values.Add(eExpType.PstatSH);
                descriptions.Add("Uses internal PSTAT instrument to create a multisegment Scan / Hold Potential Waveform.");
            }

            // This flag is separate from EnableLoadFra, so the PSTAT impedance entry can appear
            // without the sweep-frequency one, and the reverse.
            if (options.EnablePstatFra)
            {
                names.Add("PSTAT: Impedance");
                values.Add(eExpType.PstatZFreq);
                descriptions.Add("Uses internal PSTAT/GSTAT to measure Impedance.");
            }

            // Adds five power-supply steps here, and the same flag adds Change PS Limits in the
            // setpoint group.
            if (options.EnablePS)
            {
                names.Add("PS: Open Circuit");
                values.Add(eExpType.PsOCP);
                descriptions.Add("Uses attached Power Supply instrument to measure the open circuit potential.");
                names.Add("PS: Constant Current");
                values.Add(eExpType.PsConstC);
                descriptions.Add("Uses attached Power Supply instrument to apply a constant current.");
                names.Add("PS: Constant Voltage");
                values.Add(eExpType.PsConstV);
                descriptions.Add("Uses attached Power Supply instrument to apply a constant potential.");
                names.Add("PS: Scan Current");
                values.Add(eExpType.PsScanC);
                descriptions.Add("Uses attached Power Supply instrument to step the applied current between specified setpoints.");
                names.Add("PS: Scan Voltage");
                values.Add(eExpType.PsScanV);
                descriptions.Add("Uses attached Power Supply instrument to step the applied potential between specified setpoints.");
            }

            // ChangeSetpoint
            names.Add("Change Cell");
            // Change Cell and Shutdown are offered regardless of the option flags.
            values.Add(eExpType.Cell);
            descriptions.Add("Change the Cell Definition parameters.");
            if (options.EnableFuel)
            {
                names.Add("Change Fuel");
                values.Add(eExpType.Fuel);
                descriptions.Add("Change the Fuel Flow and Humidification conditions.");
            }
            if (options.EnablePressureDialog)
            {
                names.Add("Change Pressure");
                values.Add(eExpType.Press);
                descriptions.Add("Change the Cell Pressure Conditions.");
            }

            if (options.EnableLoadFra)
            {
                names.Add("Change FRA/HFR");
                values.Add(eExpType.FRA);
                descriptions.Add("Change the Frequency Response Analyzer and High Frequency Resistance settings.");
            }

            if (options.Enable885Pstat)
            {
                names.Add("Change PSTAT Limits");
                values.Add(eExpType.PstatLimits);
                descriptions.Add("Change the PSTAT Alarm Limits.");
            }

            if (options.EnablePS)
            {
                names.Add("Change PS Limits");
                values.Add(eExpType.PsLimits);
                descriptions.Add("Change the PS Alarm Limits.");
            }

            // Each auxiliary entry depends on its own flag, so either can appear alone.
            if (options.EnableAux892)
            {
                names.Add("Change Aux 892 Limits");
                values.Add(eExpType.Aux892Limits);
                descriptions.Add("Change the Aux 892 Data Expansion Limits.");
            }

            if (options.EnableAuxPLC)
            {
                names.Add("Change Aux PLC Setpoints");
                values.Add(eExpType.AuxPLC);
                descriptions.Add("Change the Aux PLC Setpoints.");
            }

            names.Add("Shutdown");
            values.Add(eExpType.Shutdown);
            descriptions.Add("Stop Fuel, Load, Pressure and Temperature as part of an end of experiment shutdown.");

            // Utility
            names.Add("Run External Utility");
            // The four utility entries are all unconditional.
            values.Add(eExpType.External);
            descriptions.Add("Run a user-written external program.");
            names.Add("Step Marker");
            values.Add(eExpType.Marker);
            descriptions.Add("Measures the Open Circuit Potential for a specified amount of time.");
            names.Add("Repeat Loop");
            // Only the loop's opening type is listed, and no entry here uses RepeatEnd.
            values.Add(eExpType.RepeatBegin);
            // The embedded \r\n sequences split the text into paragraphs.
            descriptions.Add("Inserts a loop into the experiment list.\r\n\r\nExperiments that are placed within the loop will be repeated a specified number of times.\r\n");
            names.Add("Insert Block");
            values.Add(eExpType.InsertBegin);
            descriptions.Add("Insert a collapsible block of experiment steps.\r\n\r\nOptionally, load/save the block to a separate setup file.\r\n");

            // The arrays keep the order of the Add calls, and that order sets the entry order.
            // Example: with every option flag false there are 13 entries (7 experiments, Change
            // Cell, Shutdown and 4 utilities), and with every flag true there are 33.
            ExpAvailable = new ParamL(eExpType.OCP, "", "", "", "", names.ToArray(), values.ToArray(), descriptions.ToArray());
        }

    }
}
