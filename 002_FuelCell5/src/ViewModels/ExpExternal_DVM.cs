/*
 * Runs an external program as one step of an experiment, with an optional wait until that program
 * exits. The program path, command line and wait flag are kept as parameters that are read from
 * and written to a config section under their NameSave keys. RunStart launches the process and
 * keeps its handle. When waiting is on, RunStart returns Continue, and RunSave then checks on each
 * call whether the process has exited, only moving to the next step once it has.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using JalteMex;
using JalteMex.Param;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Serialization;
using MvvmDialogs;
using MvvmDialogs.FrameworkDialogs.OpenFile;

namespace FuelCell5.ViewModels;
public partial class ExpExternal_DVM : ExpItem
{
    /// <summary>
    /// Starts with an empty program path, an empty command line and waiting turned on.
    /// </summary>
    public ExpExternal_DVM(IDialogService ds)
        : base("Run External")
    {
        ExpType = eExpType.External;
        ds_ = ds;
        ExternalExe = new ParamS("", "Setup File", "", "Program name", 
            "Name of the program to be run");
        CommandLine = new ParamS("", "Command Line", "", "Command line options",
            "Command line information that is given to the external program");
        WaitForExit = new ParamB(true, "WaitForExit", "Wait", 
            "Wait for external utility to exit", 
            "Wait for the external program to exit before continuing FuelCell experiments");
    }
    [RelayCommand]  // Here because the Background Source Generator needs it.
    private void SetProgramName()
    {
        var settings = new OpenFileDialogSettings
        {
            Filter = "Executable Files (*.exe)|*.exe",
        };
        // Only a true result (the user confirmed) changes ExternalExe; cancelling leaves the
        // previous path in place.
        var res = ds_.ShowOpenFileDialog(this, settings);
        if (res == true)
        {
            ExternalExe.Value = settings.FileName;
        }
    }
    /// <summary>
    /// Makes a new copy of each parameter, so editing the copy leaves prev unchanged, but the
    /// dialog service is shared.
    /// </summary>
    public ExpExternal_DVM(ExpExternal_DVM prev)
        : base(prev)
    {
        ExpType = prev.ExpType;
        ExternalExe = new ParamS(prev.ExternalExe);
        CommandLine = new ParamS(prev.CommandLine);
        WaitForExit = new ParamB(prev.WaitForExit);
        ds_ = prev.ds_;
    }
    public override void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
    {
        base.LoadFromConfig(aCfg, aSection);
        // Each Read gets the current value as its default, so a missing key keeps the value
        // already set.
        ExternalExe.Value = aCfg.Read(ExternalExe.Value, aSection, ExternalExe.NameSave);
        CommandLine.Value = aCfg.Read(CommandLine.Value, aSection, CommandLine.NameSave);
        WaitForExit.Value = aCfg.Read(WaitForExit.Value, aSection, WaitForExit.NameSave);
    }
    public override void SaveToConfig(TORVAVOConfig aCfg, string aSection)
    {
        base.SaveToConfig(aCfg, aSection);
        aCfg.Write(ExternalExe.Value, aSection, ExternalExe.NameSave);
        aCfg.Write(CommandLine.Value, aSection, CommandLine.NameSave);
        aCfg.Write(WaitForExit.Value, aSection, WaitForExit.NameSave);
    }

    public override string GetDescription
    {
        get => $"{base.GetDescription}; {ExternalExe.Value} {CommandLine.Value}; {WaitForExit.NameShort}: {WaitForExit.Text}";
    }
    public override eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
    {
        // Starts the program without blocking; the handle is stored so RunSave can check it later.
        process_ = Process.Start(ExternalExe.Value, CommandLine.Value);
        if (process_ == null) return eGoto.NextStep;
        // Continue keeps this step active so RunSave gets polled; NextStep moves on without
        // waiting.
        if (WaitForExit.Value) return eGoto.Continue;
        return eGoto.NextStep;
    }
    public override eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
    {
        base.RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
        // Base RunSave runs on every poll; the step ends once there is no process or it has
        // exited.
        if (process_ == null || process_.HasExited) return eGoto.NextStep;
        return eGoto.Continue;
    }

    [ObservableProperty]
    private ParamS externalExe;
    [ObservableProperty]
    private ParamS commandLine;
    [ObservableProperty]
    private ParamB waitForExit;
    [ObservableProperty]
    [property: JsonIgnore]  // DialogResult alone causes infinite recursion.
    Nullable<bool> dialogResult;

    readonly IDialogService ds_;
    /// <summary>
    /// Stays null until RunStart runs, and also when Process.Start returned no process.
    /// </summary>
    Process? process_ = null;
}
