/*
 * Loads the instrument configuration from four INI-backed config objects into a set of helper view
 * models, lets the user edit them in a dialog, and writes them back when the user confirms. The
 * constructor fills each helper with GetIni and then takes a JSON snapshot of the whole view
 * model. Ok checks every section's GroupBox, runs the cross-section checks in ExtraValidation, and
 * compares a fresh snapshot with the first one to decide whether to ask the user about the
 * changes. To save, it calls SetIni on the same helpers with the same config objects they were
 * read from, saves all four files, and then sets DialogResult to true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MvvmDialogs;

using JalteMex;
using JalteMex.Param;
using JalteMex.Utils;

using FuelCell5.Models;

namespace FuelCell5.ViewModels;

public partial class InstrCfg_DVM : ObservableValidator, IModalDialogViewModel
{
    [ObservableProperty] bool? dialogResult;
    [ObservableProperty] ImpPotHelper impPot;
    [ObservableProperty] SysCfgHelper sysCfg;
    [ObservableProperty] TempFollowHelper tempFollow;
    [ObservableProperty] DataExp892Helper dataExp892;
    [ObservableProperty] AlarmsHelper alarms;
    [ObservableProperty] FuelCfgHelper fuelCfg;
    [ObservableProperty] ABPHelper autoBackPres;
    [ObservableProperty] GasMixRefHelper gasMixRef;
    [ObservableProperty] AutoMultiGasHelper autoMG;

    [ObservableProperty] string? hintText;
    [ObservableProperty] string? limitText;

    /// <summary>
    /// These config objects are kept for the dialog's lifetime, and each helper must be written
    /// back to the same object or objects it was read from; GasMixRef, for example, uses both
    /// reformer files.
    /// </summary>
    readonly TORVAVOConfigIni iniFuelCel;
    readonly TORVAVOConfigIni iniFuelAux;
    readonly TORVAVOConfigIni iniReformACp;
    readonly TORVAVOConfigIni iniReformCCp;

    /// <summary>
    /// Ok compares these two snapshots: a difference brings up the modification prompt, and no
    /// difference saves without asking.
    /// </summary>
    string oldInstrCfgJSON;
    string newInstrCfgJSON;

    public InstrCfg_DVM()
    {
        // DialogResult stays false unless Ok finishes or the user picks No in the modification
        // prompt.
        DialogResult = false;

        var instrOptions = InstrInfo.GetOptions;

        iniFuelCel = new TORVAVOConfigIni(instrOptions.IniFuelCell, true);
        iniFuelAux = new TORVAVOConfigIni(instrOptions.IniFuelAux, true);
        iniReformACp = new TORVAVOConfigIni(instrOptions.IniReformA, true);
        iniReformCCp = new TORVAVOConfigIni(instrOptions.IniReformC, true);

        ImpPot = new ImpPotHelper(); ImpPot.GetIni(iniFuelCel);
        SysCfg = new SysCfgHelper(); SysCfg.GetIni(iniFuelCel);
        TempFollow = new TempFollowHelper(); TempFollow.GetIni(iniFuelCel);
        DataExp892 = new DataExp892Helper(); DataExp892.GetIni(iniFuelAux);
        Alarms = new AlarmsHelper(); Alarms.GetIni(iniFuelCel);
        FuelCfg = new FuelCfgHelper(); FuelCfg.GetIni(iniFuelCel);
        AutoBackPres = new ABPHelper(); AutoBackPres.GetIni(iniFuelCel);
        GasMixRef = new GasMixRefHelper(); GasMixRef.GetIni(iniReformACp, iniReformCCp);
        AutoMG = new AutoMultiGasHelper(); AutoMG.GetIni(iniFuelAux);

        // The snapshot is taken after every GetIni call, so it holds the loaded values rather than
        // the helpers' defaults.
        oldInstrCfgJSON = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true });
    }

    [RelayCommand]
    void EnterKey(object? o)
    {
        // Moving focus to the OK button takes it off the field being edited, so text box bindings
        // that update on LostFocus push their values before Ok reads them.
        if (o is Grid g && g.FindName("ICOkBtn") is Button okBtn)
        {
            okBtn.Focus();
            if (g.FindName("AllSections") is StackPanel stkPanel)
                Ok(stkPanel);
        }
    }

    [RelayCommand]
    void Ok(object? o)
    {
        // This maps each GroupBox header to its box so ExtraValidation can scroll to the failing
        // section. Its lookups need the headers "Alarms", "Fuel Configuration" and "Gas
        // Mixing/Reformate" to exist.
        var gbm = new Dictionary<string, GroupBox>();
        var stkPanel = o as StackPanel;

        if (stkPanel is not null)
            foreach (DependencyObject child in stkPanel.Children)
            {
                var gb = child as GroupBox;
                gbm.Add(gb.Header.ToString(), gb);

                // Checking stops at the first section with a validation error, so later sections
                // are neither checked nor scrolled to.
                if (!Validator.IsValid(child))
                {
                    gb.BringIntoView();
                    MsgUtils.WarnBox($"Invalid values in {gb.Header}", "Instrument Configuration Validation");
                    return;
                }
            }

        if (!ExtraValidation(gbm)) return;

        newInstrCfgJSON = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true, IncludeFields = true });
        if (!string.Equals(oldInstrCfgJSON, newInstrCfgJSON))
        {
            var warn = new InstrCfgMod_DVM();
            var dialogService = InstrInfo.GetOptions?.Mwvm?.dialogService;
            // Without a dialog service, nothing is saved and the dialog stays open.
            if (dialogService is null) return;
            dialogService.ShowDialog(this, warn);

            // Cancel keeps the dialog open with the edits still in place. No closes the dialog
            // with DialogResult true but skips every SetIni and Save below, so the edits are
            // thrown away.
            if (warn.RBCancel) return;
            if (warn.RBNo)
            {
                DialogResult = true;
                return;
            }

            MsgUtils.WarnBox("Exit Application and restart to apply changes.", "Instrument Configuration Changes Saved");
        }

        // This is reached both when nothing changed and after the user confirms, so values are
        // written even when they are unchanged.
        ImpPot.SetIni(iniFuelCel);
        SysCfg.SetIni(iniFuelCel);
        TempFollow.SetIni(iniFuelCel);
        DataExp892.SetIni(iniFuelAux);
        Alarms.SetIni(iniFuelCel);
        FuelCfg.SetIni(iniFuelCel);
        AutoBackPres.SetIni(iniFuelCel);
        GasMixRef.SetIni(iniReformACp, iniReformCCp);
        AutoMG.SetIni(iniFuelAux);

        iniFuelCel.Save(); iniFuelAux.Save();
        iniReformACp.Save(); iniReformCCp.Save();

        DialogResult = true;
    }

    /// <summary>
    /// Runs checks that span sections and so can't be done by per-field validators. On the first
    /// problem it shows a warning, scrolls to the relevant GroupBox and returns false.
    /// </summary>
    bool ExtraValidation(Dictionary<string, GroupBox> gbm)
    {
        var anodeCfg = FuelCfg.Fca;
        var cathodeCfg = FuelCfg.Fcc;

        // Temperature ramp-down in the system configuration needs both the alarm temperature
        // action and the cell mode; a false value in either one fails.
        if (SysCfg.SystemAlarmTempRamp.Value is true)
            if (Alarms.AlarmTemperatureAction is false || Alarms.AlarmCellMode.Value is false)
            {
                MsgUtils.WarnBox("Incompatible settings. \"System Configuration | Alarms Ramp Down Temperature\" requires \"Alarms | Alarms Reduce Temperature\"", "Extra Validation");
                gbm["Alarms"].BringIntoView();
                return false;
            }

        // devices[n] collects the name of every device assigned to output channel n. Index 0 means
        // no channel and is never checked for conflicts, so any number of devices may share it.
        var devices = new List<string>[6];
        for (int i = 0; i < 6; i++)
            devices[i] = [];

        if ((eFuelType)anodeCfg.FuelAorC.SItem.Id == eFuelType.MultiRangeGas)
        {
            var ch = (eCtrlCh)anodeCfg.FuelChannel2.SItem.Id;
            devices[(int)ch].Add("Anode Controller #2");

            var ch2 = (eCtrlCh)anodeCfg.FuelChannel3.SItem.Id;
            devices[(int)ch2].Add("Anode Controller #3");

            // Controllers in a multi-range setup must not shrink in capacity: for example, FuelMax
            // 10 with FuelMax2 5 is rejected.
            if (anodeCfg.FuelMax2.Value < anodeCfg.FuelMax.Value)
            {
                MsgUtils.WarnBox("Anode Controller #2 must have an equal or larger flow capacity than Controller #1.", "Extra Validation");
                gbm["Fuel Configuration"].BringIntoView();
                return false;
            }
            // Controller #3's capacity is compared only when it is assigned a channel other than
            // 0.
            if ((int)ch2 > 0 && anodeCfg.FuelMax3.Value < anodeCfg.FuelMax2.Value)
            {
                MsgUtils.WarnBox("Anode Controller #3 must have an equal or larger flow capacity than Controller #2.", "Extra Validation");
                gbm["Fuel Configuration"].BringIntoView();
                return false;
            }
        }

        if ((eFuelType)cathodeCfg.FuelAorC.SItem.Id == eFuelType.MultiRangeGas)
        {
            var ch = (eCtrlCh)cathodeCfg.FuelChannel2.SItem.Id;
            devices[(int)ch].Add("Cathode Controller #2");

            var ch2 = (eCtrlCh)cathodeCfg.FuelChannel3.SItem.Id;
            devices[(int)ch2].Add("Cathode Controller #3");

            if (cathodeCfg.FuelMax2.Value < cathodeCfg.FuelMax.Value)
            {
                MsgUtils.WarnBox("Cathode Controller #2 must have an equal or larger flow capacity than Controller #1.", "Extra Validation");
                gbm["Fuel Configuration"].BringIntoView();
                return false;
            }
            if ((int)ch2 > 0 && cathodeCfg.FuelMax3.Value < cathodeCfg.FuelMax2.Value)
            {
                MsgUtils.WarnBox("Cathode Controller #3 must have an equal or larger flow capacity than Controller #2.", "Extra Validation");
                gbm["Fuel Configuration"].BringIntoView();
                return false;
            }
        }

        if (GasMixRef.IsEnabled)
        {
            foreach (var tank in GasMixRef.Tanks)
            {
                if ((eReformType)tank.ReformACType.SItem.Id is not eReformType.None)
                {
                    // A ValveNo of 0 falls back to the tank's own index: a tank with Indx 2 and
                    // ValveNo 0 claims channel 2.
                    int ch = tank.ValveNo.Value == 0 ? tank.Indx : tank.ValveNo.Value;
                    var tankInfo = "Mix/Reform Tank " + tank.TankName.Value;
                    devices[ch].Add(tankInfo);
                }
            }
        }

        if ((eFuelType)anodeCfg.FuelAorC.SItem.Id == eFuelType.Pump)
        {
            var ch = (eCtrlCh)anodeCfg.FuelPumpChannel.SItem.Id;
            devices[(int)ch].Add("Anode Liquid Pump");
        }

        if ((eFuelType)cathodeCfg.FuelAorC.SItem.Id == eFuelType.Pump)
        {
            var ch = (eCtrlCh)cathodeCfg.FuelPumpChannel.SItem.Id;
            devices[(int)ch].Add("Cathode Liquid Pump");
        }

        var instrOptions = InstrInfo.GetOptions;

        // Only channels 1 to 5 are recorded, so 0 or an out-of-range value is ignored and the
        // index stays inside the six-element array.
        if (instrOptions.AnodePumpChannel > 0 && instrOptions.AnodePumpChannel <= 5)
            devices[instrOptions.AnodePumpChannel].Add("Dedicated Anode Liquid Pump");

        if (instrOptions.CathodePumpChannel > 0 && instrOptions.CathodePumpChannel <= 5)
            devices[instrOptions.CathodePumpChannel].Add("Dedicated Cathode Liquid Pump");

        // For example, Anode Controller #2 on channel 3 plus a tank with ValveNo 3 leaves two
        // names in devices[3], and the warning lists both of them.
        for (int i = 1; i < 6; i++)
            if (devices[i].Count > 1)
            {
                MsgUtils.WarnBox($"Channel {i} cannot be assigned to multiple devices: {string.Join(", ", devices[i])}", "Mix/Reform Channel Conflict");
                gbm["Fuel Configuration"].BringIntoView();
                return false;
            }

        // Unlike the channel collection above, this check runs for every active tank even when
        // GasMixRef.IsEnabled is false.
        foreach (var tank in GasMixRef.Tanks)
            if ((eReformType)tank.ReformACType.SItem.Id is not eReformType.None)
                if (tank.ReformPPM.Value == 0)
                {
                    MsgUtils.WarnBox(tank.Str + " has an invalid Gas Concentration. PPM must be > 0", "Extra Validation");
                    gbm["Gas Mixing/Reformate"].BringIntoView();
                    return false;
                }

        return true;
    }
}
