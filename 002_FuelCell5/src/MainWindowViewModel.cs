/*
 * Holds the bindable state of a fuel-cell test window and the commands that act on its background
 * experiment (ExpBack). CommunityToolkit.Mvvm turns each [ObservableProperty] field into a public
 * property that raises change notifications. Each command except QualifyOrdered edits ExpBack or
 * the recording flags and then calls BasicParams_Changed(null).
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using FuelCell5.ViewModels;
using IOPath = System.IO.Path;
using System.Text.Json;

using Microsoft.Win32;
using JalteMex;
using System.Windows.Threading;

using System.Collections.Generic;

using System;


namespace FuelCell5;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly AcquireClass acquire;

    [ObservableProperty]
    private MeterList meterList;

    [ObservableProperty]
    private bool isSimulation;

    [ObservableProperty]
    private FuelCell5.ViewModels.ExpBack_DVM expBack;

    /// <summary>
    /// [NotifyPropertyChangedFor] makes every change to IsBackRecording also raise a change for
    /// IsNotBackRecording, so bindings to the negated property refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("IsNotBackRecording")]
    private bool isBackRecording;

    [ObservableProperty]
    [NotifyPropertyChangedFor("IsNotBackPaused")]
    private bool isBackPaused;

    [ObservableProperty]
    private ExpCell_DVM expCell;

    [ObservableProperty]
    private ExpFuel_DVM expFuel;

    [ObservableProperty]
    private ExpPress_DVM expPress;

    [ObservableProperty]
    private ExpAux892Limits_DVM expAux892Limits;

    [ObservableProperty]
    private ExpAuxPLC_DVM expAuxPLC;

    [ObservableProperty]
    private ExpFRA_DVM expFRA;

    [ObservableProperty]
    private string windowTitle;

    [ObservableProperty]
    private ExpPSLimits_DVM expPSLimits;

    [ObservableProperty]
    private ExpPstatLimits_DVM expPstatLimits;

    [ObservableProperty]
    private TempCtrl tempCtrl;

    private readonly AlarmGenerator alarmGenerator;

    /// <summary>
    /// Enum keys from different enum types never collide, because Enum equality also compares the
    /// type, not just the underlying number.
    /// </summary>
    public Dictionary<Enum, JalteMex.Point> DPointsDict;

    [ObservableProperty]
    private bool isConnected;

    [ObservableProperty]
    private bool isSimulated;

    [ObservableProperty]
    private int? selectedIndex;

    [ObservableProperty]
    private string statusText;

    [ObservableProperty]
    private string timeText;

    [ObservableProperty]
    private string dataFileText;

    [ObservableProperty]
    private string instrText;

    [ObservableProperty]
    private string alarmText;

    [ObservableProperty]
    private string messageText;

    [ObservableProperty]
    private int stepIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor("IsNotRunning")]
    private bool isRunning;

    /// <summary>
    /// A change to FuelState also raises a change for IsFuelOn.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("IsFuelOn")]
    private eFuelOrLoadState? fuelState;

    [ObservableProperty]
    private string fuelStateText;

    [ObservableProperty]
    private string loadStateText;

    [ObservableProperty]
    private string psStateText;

    [ObservableProperty]
    private string runStateText;

    [ObservableProperty]
    private eFuelOrLoadState? loadState;

    [ObservableProperty]
    private eFuelOrLoadState? psState;

    [ObservableProperty]
    private int timeValue;

    [ObservableProperty]
    private eTimeUnits timeUnits;

    [ObservableProperty]
    private int interval;

    public readonly MvvmDialogs.IDialogService dialogService;

    private ObservableCollection<string> messages;

    private readonly InstrInfo instrInfo;

    private readonly InstrInfoOptions instrInfoOptions;

    private bool isClosing;

    private JalteMex.DialogLib.ViewModels.OrderSelect_DVM orderSelect;

    [ObservableProperty]
    private BaseDataFile_DVM dataFile;

    [ObservableProperty]
    private string dataFileName;

    [ObservableProperty]
    private string dataFolder;

    private Window dialogWindow;

    public Window vwr;

    private RelayCommand<object> paramCommand;

    private RelayCommand<object> limitCommand;

    #region RelayCommand
    //----------------------------------
    [RelayCommand]
    void EditDataFile()
    {
        // The copy is taken before the dialog opens, so it keeps the pre-edit values.
        ExpBack_DVM TempVM = ExpBack;
        ExpBack_DVM NewVM = new(TempVM);
        bool? dlgResult = dialogService.ShowDialog(this, TempVM);
        // Only an explicit false swaps in the copy and drops the dialog's edits. A null result is
        // not false, so the edited instance stays.
        if (dlgResult == false) ExpBack = NewVM;

        // This reset acts on whichever instance ExpBack now holds, the edited one or the restored
        // copy.
        ExpBack.DialogResult = false;
        BasicParams_Changed(null);
    }

    [RelayCommand]
    void RecordDataFile()
    {
        if (!IsBackRecording)
        {
            // Recording starts only if the name command leaves a non-empty DataName text.
            // Otherwise nothing changes apart from the final BasicParams_Changed call.
            ExpBack.SetDataFileNameCommand.Execute(null);
            if (ExpBack.DataFileH.DataName.Text != "")
            {
                IsBackRecording = true;
                // Both the Back and BackDot history buffers are cleared, so a new recording holds
                // no samples from before it started.
                instrInfo.HBClear(eHistoryBufferType.Back);
                instrInfo.HBClear(eHistoryBufferType.BackDot);
            }
        }
        else
        {
            // Stopping also empties the file name's value, so the next start has to set a name
            // again.
            ExpBack.DataFileH.DataName.Value = "";
            IsBackRecording = false;
        }
        BasicParams_Changed(null);
    }

    public bool IsNotBackRecording => !IsBackRecording;


    [RelayCommand]
    void PauseOrResumeRecord()
    {
        // The flag is toggled first so that ExpBack.IsPaused gets the new value. Pressing twice
        // resumes.
        IsBackPaused = !IsBackPaused ;
        ExpBack.IsPaused = IsBackPaused ;

        BasicParams_Changed(null);
    }

    public bool IsNotBackPaused => !IsBackPaused;
    //----------------------------------

    [RelayCommand]
    void ChangeControlModeLD(object o)
    {
        // The command parameter has to be a JalteMex.Param.ParamC. Any other type throws
        // InvalidCastException before the mode changes.
        JalteMex.Param.ParamC mp = (JalteMex.Param.ParamC)o;
        ExpBack.ControlModeChangedLD(mp);
        BasicParams_Changed(null);
    }

    [RelayCommand]
    void ChangeControlModePS(object o)
    {
        // Same cast rule as the load command: any parameter that is not a ParamC throws before
        // ExpBack changes.
        JalteMex.Param.ParamC mp = (JalteMex.Param.ParamC)o;
        ExpBack.ControlModeChangedPS(mp);
        BasicParams_Changed(null);
    }


    [RelayCommand]
    void EditPress(object o)
    {
        // The parameter is ignored. The command only triggers BasicParams_Changed.
        BasicParams_Changed(null);
    }

    //----------------------------------

    [RelayCommand]
    void QualifyOrdered(object o)
    {
        // Only enables the apply button. Unlike the other commands, it does not call
        // BasicParams_Changed.
        ExpBack.IsEnableApplyBtn = true;
    }
    #endregion
}
