/*
 * Command handlers for the main window, exposed through CommunityToolkit's [RelayCommand]
 * generator. The main path is choosing a setup file. It loads a calibration model into the
 * settings and the "Instrument Data" parameters, adjusts the results, RH and pump views, compares
 * newly parsed instrument data with the previous data, and then starts a background sequence that
 * puts the cell into a safe state. The other commands start, stop or skip acquisition, copy
 * background rows, edit the experiment tree, and open plots, logs, manuals and dialogs. Several
 * handlers share AcquireTask, AcquireInProgress, FESMsg.LockAcquired and
 * SAIMessages.WaitingForExcelSafeState, which coordinate stopping and safe-state work across
 * threads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using JalteMex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SAIMessages = SAI_Messages.Messages;
using static FuelCell5.AppData;
using System.Diagnostics;
using SAI_Messages;
using SAI_Hardware.Complexed;
using System.Runtime.InteropServices;
using DataTable = System.Data.DataTable;
using static FuelCell5.Constants.ConstantValues;
using static FuelCell5.Constants.TaskNames;
using static FuelCell5.Constants.FileLocations;

namespace FuelCell5;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The parameter's text names the setup. SetupFileName is assigned before the initialization
    /// check, so an uninitialized setup still changes the shown name but skips everything else.
    /// </summary>
    [RelayCommand]
    private void PickSetupFile(object parameter) 
    {
        string str = parameter.ToString();
        DataStatus setup = GetSetup(str);
        SetupFileName = str;
        if (!setup.IsInitialized) return;
        WriteExpLog(@$"Using setup file {SetupFileName}");
        AccessedThroughPropertyAttributeEffectiveKeySize(currSetupPath, SetupFileName,
            $"Setting {Environment.ShortPath(FileHandling.GetPath(2))}",
            SingleValue, E_DataFormat.TXT, true);
        // Data points are cleared before values from the new setup are applied. This happens only
        // for an initialized setup.
        DPoints.Clear();
        // First throws if setup.current is empty. A null model is handled on the next two lines.
        CalibrationParametersModel? model = setup.current.First().GetObject<CalibrationParametersModel>();
        // PowerUnits becomes an empty string when there is no model, so units from an earlier
        // setup do not remain after the early return.
        PowerUnits = model is null ? "" : model.fcPowerUnits;
        if (model is null) return;
        SettingsViewModel settings = IView.GetObject<SettingsViewModel>();
        // A missing model has already ended the method above, so model is not null
        // here.
        settings.GeneralData.SampleTime = model.cctClock;
        // Any positive cctSave turns saving on.
        settings.GeneralData.SaveData = model.cctSave > 0;
        // cctVerbose is used both as a number and as bits: any positive value turns Verbose on,
        // and bit 0x4 alone controls MessageLog. For example, 5 sets both, while 2 sets Verbose
        // but not MessageLog.
        settings.GeneralData.Verbose = model.cctVerbose > 0;
        settings.GeneralData.MessageLog = (model.cctVerbose & 0x4) > 0;
        settings.GeneralData.ExcelStopTimeout = model.cctWatchDog;
        // First throws if no hardware option is named "Instrument Data". The rest of the method
        // relies on this object.
        InstrInfoOptions InstrInfo = HardwareOptions.OfType<InstrInfoOptions>().First(o=>o.Name == "Instrument Data");
        // pNames and pObjects are parallel arrays: index i pairs a parameter name with the model
        // value that fills it.
        string[] pNames = ["Warmup Voltage", "Limit Current", "Purge Voltage"];
        PObject[] pObjects = [model.fcWarmupVoltage, model.fcLimitCurrent, model.fcPurgeVoltage];
        for (int i = 0; i < 3; i++)
        {
            // Only values matching the SINGLE or DOUBLE pattern are copied. Other parameters keep
            // their current mode and flags.
            if (pObjects[i] is E_DataType.SINGLE or E_DataType.DOUBLE)
            {
                // First throws if the instrument options lack a parameter with this name.
                var p = InstrInfo.Parameters.First(p => p.Name == pNames[i]);   
                p.nvUnits = model.fcPowerUnits;
                // Mode 0 is replaced by the model's mode object, and then its value text and flags
                // are set from the model, which stops the user from editing it.
                p.Modes[0] = pObjects[i].Mode;
                p.Modes[0].ValueString = pObjects[i].Value.ToString();
                p.Modes[0].flags =  E_ParameterFlags.NotUserConfigurable;
                p.Modes[0].flags =  E_ParameterFlags.NotUserConfigurable;
            }
        }

        // Only templates whose settings include the IncludeTarget flag pass the filter.
        // EnableTarget therefore becomes true when any template matches, and is left unchanged
        // when none does.
        if( GetSetup("DataFileRepository").GetCollection<ColumnData>("Templates")
            .Where(o => 
            { 
                ColumnData dat = ((ColumnData)o.GetObject<ColumnData>());
                return (dat.Settings & E_ColumnSettings.IncludeTarget) > 0;
            }).ToArray() is ColumnData[] { Length: > 0 } cds)
        {
            InstrInfo.EnableTarget = cds[0].Settings.HasFlag(E_ColumnSettings.IncludeTarget);
        }
        // Both acquisition flags are cleared before AcquireData is called for the new
        // configuration.
        InstrInfo.EnableAcquire = false;
        InstrInfo.AcquiringData = false;
        InstrInfo.AcquireData(); 
        SetColumnData();

        // Each view model is taken by casting the control's DataContext. A DataContext of a
        // different type throws InvalidCastException.
        CathodeResultsViewModel CResults = ((CathodeResultsViewModel)CathodeResultsControlView.DataContext);
        AnodeResultsViewModel AResults = ((AnodeResultsViewModel)AnodeResultsControlView.DataContext);
        CathodeRHViewModel CathodeRH = ((CathodeRHViewModel)CathodeRHControlView.DataContext);
        AnodeRHViewModel AnodeRH = ((AnodeRHViewModel)AnodeRHControlView.DataContext);
        CathodePumpViewModel CathodePump = ((CathodePumpViewModel)CathodePumpControlView.DataContext);
        AnodePumpViewModel AnodePump = ((AnodePumpViewModel)AnodePumpControlView.DataContext);
        SetViewManuals();
        SetViewXTypes();
        ReformInit();

        if(InstrInfo is not null)
        {
            // The heat exchanger settings change only when valve control is on. Hydrogen or syngas
            // anode fuel enables it with out port 3 and in port 4 and shows the manifold. Any
            // other fuel zeroes both ports and collapses the manifold.
            if(InstrInfo.EnableValveControl)
            {
                if(InstrInfo.EnableAnodeFuel is eFuelType.Hydrogen or eFuelType.Syngas)
                {
                    CResults.EnableHX = true;
                    CResults.HX_OutPort = 3;
                    CResults.HX_InPort = 4;
                    CResults.ManifoldVisibility = Visibility.Visible;
                }
                else
                {
                    CResults.EnableHX = false;
                    CResults.HX_OutPort = 0;
                    CResults.HX_InPort = 0;
                    CResults.ManifoldVisibility = Visibility.Collapsed;
                }
            }

            // A setup named "None" disables both RH controls and both pumps, whatever the
            // instrument flags say.
            CathodeRH.Enable = (InstrInfo.EnableCathodeRH && SetupFileName != "None");
            AnodeRH.Enable = (InstrInfo.EnableAnodeRH && SetupFileName != "None");
            CathodePump.Enable = SetupFileName != "None";
            AnodePump.Enable = SetupFileName != "None";
        }

        InstrumentData? instrData = null; 
        string RHScript = "";
        List<TempST> cTempSchedule = [];

        // The parsing, temperature and logging block runs only for a real setup name.
        if (SetupFileName is not "" and not "None" and not null && setup is not null)
        {

            // WDScript is reset before parsing, so it stays empty unless the humidity-current
            // branch below fills it.
            WDScript = "";
            ParseData(setup);
            // The safe-state and temperature handling below runs only when the newly parsed
            // instrument data differs from the previous data.
            if (!InstrumentDataEquals(current, old))
            {
                character = 0;

                try
                {
                    // Old data that differs from a default InstrumentData means a previous setup
                    // was active, so its RH state must be dealt with first.
                    if (!InstrumentDataEquals(old, new InstrumentData()))
                    {
                        if (!RHInstrumentDataEquals(new RHInstrumentData(), oldrh))
                        {
                            // When the previous RH mode ramps humidity currents, acquisition is
                            // stopped and the method ends. The started task logs the safe-state
                            // message and then throws, so it completes faulted, and nothing after
                            // this point runs.
                            if (oldrh.Mode is "Humidity Currents with Ramp")
                            {
                                Stop();
                                Inc();
                                Task.Factory.StartNew(() =>
                                {
                                    WriteExpLog($@"Putting cell in Safe State");
                                    throw new Exception();
                                });
                                return;
                            }
                            else if (!RHInstrumentDataEquals(current.CDInfo.RHData, oldrh))
                            {
                                if (current.CDInfo.RHData.Mode is "None" or "Mirror Anode")
                                    CathodeRH.ReturnValue("SAFE");
                                if (current.CDInfo.RHData.Mode is "Mirror Cathode" or "None")
                                    AnodeRH.ReturnValue("SAFE");
                                WriteExpLog($@"Ramping RH's to Safe State");
                            }
                        }
                        else
                        {
                            // Previous instrument data without RH data takes the same early exit
                            // as the ramp case, but without calling Stop.
                            Inc();
                            Task.Factory.StartNew(() =>
                            {
                                WriteExpLog($@"Putting cell in Safe State");
                                throw new Exception();
                            });
                            return;
                        }
                    }


                    if (InstrInfo is not null)
                    {
                        // EnableTemperatures is switched off while the cell temperature value is
                        // reloaded from its mode, then switched back on before the temperatures
                        // are applied and copied to both results views.
                        if (InstrInfo.EnableTemperatures)
                        {
                            InstrInfo.EnableTemperatures = false;
                            InstrInfo.CellTemperature.ValueObject = InstrInfo.CellTemperature.Mode.Value;
                            InstrInfo.EnableTemperatures = true;
                            InstrInfo.SetCellTemperatures(InstrInfo.CellTemperature.Value);

                            CathodeResultsViewModel? CathRes = IView.GetObject<CathodeResultsViewModel>();
                            AnodeResultsViewModel? AnodeRes = IView.GetObject<AnodeResultsViewModel>();
                            // The null-forgiving operators mean a missing results view model
                            // throws NullReferenceException here, which the catch below handles.
                            CathRes!.CellTemp = InstrInfo.CellTemperature.Value;
                            AnodeRes!.CellTemp = InstrInfo.CellTemperature.Value;
                        }
                    }

                    TempSchedule? TS = null;
                    if (SetupFileName == "None")
                    {
                        TS = IView.GetView<TempSchedule>();
                        TS.Dispatcher.Invoke(TS.LoadData, DispatcherPriority.Normal);
                    }

                    RHScript = "";
                    // RampTemperatures returns the log lines and fills cTempSchedule, which the
                    // instrument data section and the safe-state continuation both use later.
                    WriteExpLog(RampTemperatures((current.CDInfo, TS), false, out cTempSchedule).ToArray());
                    character = 0;

                    // The RH target temperatures are logged as fragments, depending on which side
                    // the RH mode drives.
                    if (current.CDInfo?.RHData.Mode is "Humidity Currents" or "Humidity Currents with Ramp" or "Mirror Cathode")
                        WriteExpLog($@" to Cathode to {current.CDInfo.RHData.cTargetTemp} deg C");
                    if (current.CDInfo?.RHData.Mode is "Humidity Currents" or "Humidity Currents with Ramp" or "Mirror Anode")
                        WriteExpLog($@" to Anode to {current.CDInfo.RHData.aTargetTemp} deg C");


                    // The wet-dry model is fed from the cathode data only in the two
                    // humidity-current modes. Its resulting Value becomes WDScript.
                    if (current.CDInfo?.RHData.Mode is "Humidity Currents" or "Humidity Currents with Ramp")
                    {
                        if (IView.GetObject<WetDryViewModel>() is WetDryViewModel wdr)
                        {
                            wdr.TargetTemperature = current.CDInfo.RHData.cTargetTemp;
                            wdr.FuelFlow = current.CDInfo.Flows.CathodeFlow;
                            wdr.FuelType = current.CDInfo.FuelInfo.CathodeFuelType;
                            WDScript = wdr.Value;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Any exception in the block above ends the method through a faulted logging
                    // task. Column setup, acquisition and the safe-state sequence below are then
                    // skipped.
                    Inc();
                    Task.Factory.StartNew(() =>
                    {
                        Debug.WriteLine("Exception from file display");
                        WriteExpLog($@"Putting cell in Safe State");
                        throw new Exception($@"Exception from file display at {ex.Data}");

                    });
                    return;
                }


            }

            SetColumnData();

            // Acquisition is restarted before the instrument data is read back from current.
            AcquireData(true);
            instrData = current.InstrData;
            if (instrData is not null)
            {
                // First throws if the formatted data lacks a "Sample Time" option.
                string deltaTime = $@"{(instrData.FormatData().OfType<OptionsModel>().First(o => o.DataName == "Sample Time")).Value} s";
                // -1 marks "not yet found". The loop keeps the first value for each target name
                // and stops as soon as both are found. A target value of 1 on either side switches
                // deltaTime to "Time between points".
                int cTarg = -1, aTarg = -1;
                foreach (var ci in current.InstrData.FormatData().OfType<XyDataModel>())
                {
                    if (cTarg == -1 && ci.DataName == "Cathode Target Voltage") cTarg = (int)ci.Value;
                    if (aTarg == -1 && ci.DataName == "Anode Target Voltage") aTarg = (int)ci.Value;
                    if (cTarg != -1 && aTarg != -1) break;
                }

                if (cTarg == 1 || aTarg == 1)
                    deltaTime = $@"{(instrData.FormatData().OfType<OptionsModel>().First(o => o.DataName == "Time between points")).Value} s";
                WriteExpLog($"Instrument Data\n");
                character = 0;
                // The first schedule entry is dropped and the rest reversed, so First then gives
                // the original last entry. For example, [A,B,C] becomes [C,B]. If C targets 50 and
                // the cell reads 48, then 50 <= 51 and deltaTime becomes "1 s".
                if (cTempSchedule.Count > 0)
                    cTempSchedule.Remove(cTempSchedule.First());
                cTempSchedule.Reverse();

                if (cTempSchedule.Count > 0 && cTempSchedule.First().TargetTemp <= instrData.GetValue("Cell Temperature") + 3)
                    deltaTime = "1 s";

                WriteExpLog($@"{Source.JSON_ToString(instrData)}");
            }
        }

        // This point is reached whenever no early return happened, including empty or "None" setup
        // names.
        WriteExpLog($@"Cell put into Safe State");
        Inc();
        Task.Factory.StartNew(() =>
        {
            var TimeoutCource = new CancellationTokenSource();
            // The send task can be canceled through either the timeout source or the linked
            // source.
            var SendCancelationCource = CancellationTokenSource.CreateLinkedTokenSource(TimeoutCource.Token);

            // create a task that is cancelable by both sources.
            var SendMessageTask = Task.Factory.StartNew(() =>
            {
                // LockAcquired prevents two overlapping safe-state sends. The continuation is
                // registered OnlyOnFaulted, so the cleanup runs only if this body throws. A normal
                // return, including this early one, skips it.
                if (FESMsg.LockAcquired) return;
                FESMsg.LockAcquired = true;
                while (AcquireInProgress) ;
                while (SAIMessages.WaitingForExcelSafeState) ;
                // The unnumbered loops above spin until acquisition ends and any other safe-state
                // wait clears. Setting the flag here makes other senders spin until the
                // continuation clears it.
                SAIMessages.WaitingForExcelSafeState = true;
                SetExcelStopMessages();
            }, SendCancelationCource.Token);

            var TaskExceptedTask = SendMessageTask.ContinueWith(delegate
            {
                // The wait flag is cleared first so that other senders blocked on it can proceed.
                SAIMessages.WaitingForExcelSafeState = false;
                // The continuation runs on the default thread pool scheduler, so the status box is
                // updated through the main window's dispatcher.
                IView.GetView<MainWindow>()!.Dispatcher.Invoke(() =>
                {
                    IView.View<ExcelStatusBox2>().SetMessage("Safe State");
                }, System.Windows.Threading.DispatcherPriority.Normal);

                CathodeResultsViewModel? CathRes = IView.GetObject<CathodeResultsViewModel>();
                AnodeResultsViewModel? AnodeRes = IView.GetObject<AnodeResultsViewModel>();

                CathRes!.IsEnabled = false;
                AnodeRes!.IsEnabled = false;

                // The order matters here: Excel is told about the safe state, then acquisition
                // stops, gas is turned off, the sequence is made safe, and the columns and
                // temperature schedule are rebuilt.
                CurrStarted = false;
                FESMsg.portExcelOut.WriteLine("***SAFE STATE***");

                SAIMessages.DoEvents();
                Stop();
                SetGasAllOff();
                SetSequenceSafeState();
                SetColumnData();
                if (cTempSchedule is not null)
                    ParseSetup(cTempSchedule);

                SendCancelationCource.Cancel();
                ExcelOutStr = "Safe State";
                SetExcelOut();
                CathRes.CellTemp = int.MaxValue;
                AnodeRes.CellTemp = int.MaxValue;
                WriteExpLog($@"Cell put into Safe State");
                // The lock is released last, so a new safe-state request cannot start until all of
                // the cleanup has finished.
                FESMsg.LockAcquired = false;
            },
               SendCancelationCource.Token,
               TaskContinuationOptions.OnlyOnFaulted,
               TaskScheduler.Default);
        });
    }

    [RelayCommand]
    private void SaveSetupAs()
    {
        ShowSaveAsDialog();
    }

    [RelayCommand]
    private void BaseDataFile() 
    {
        ShowOpenFileDialog();
    }

    [RelayCommand]
    private void ReplaceDataFileNames()
    {
        // Acquisition is stopped only if it was running. The unnumbered loop then spins until
        // AcquireInProgress clears.
        bool running = AcquireInProgress;
        if (running)
            Stop();
        while (running && AcquireInProgress);

        // The selected row is captured before the dialog opens. It is written back at the same
        // index unless the dialog was canceled.
        RowData rd = IView.GetView<TempSchedule>().dataGrid.SelectedItem as RowData;

        int itemNum = IView.GetView<TempSchedule>().dataGrid.SelectedIndex;
        // With no selection the method returns here, so an acquisition stopped above is not
        // restarted.
        if (itemNum < 0) return;

        ReplaceNames RN = IView.View<ReplaceNames>();
        RN.ShowDialog();
        if (!RN.IsExpCanceled)
        {
            ((TempSchedule)IView.GetView<TempSchedule>()).Data[itemNum] = rd;
            // Acquisition resumes with the task saved in AcquireTask only when AcquireRunning is
            // set.
            if (AcquireRunning)
                Acquire(AcquireTask);
        }
    }


    [RelayCommand]
    private void ShiftClick(object parameter)
    {
        HandleShiftedClickShared(parameter);
    }

    [RelayCommand]
    private void NewExperiment(object parameter)
    {
        // A parameter that is not an IView is passed as null.
        IView.View<NewExperiment>(parameter as IView);
    }

    [RelayCommand]
    private void EditExperiment()
    {
        EditExperimentVM EE = IView.View<EditExperimentVM>(IView.NewView<EditExperiment>(vwr))!;
        EE.EditExperimentData((SetupFileName, IView.Get<ExcelControl>().path));
        // The setup file changes only when the edit dialog reports a status of true.
        if (EE.Status == true)
            SetupFileName = EE.SetupFile;
    }

    [RelayCommand]
    private static void Close()
    {
        // The close runs through the application dispatcher, so this command works from any
        // thread.
        Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow.Close(), System.Windows.Threading.DispatcherPriority.Normal);
    }

    [RelayCommand]
    private async void MainWindowClosing(CancelEventArgs e)
    {
        // Cancel is set before the first await because WPF reads it when the handler yields.
        // Closing is therefore always refused here, and shutdown happens only through
        // Environment.Exit.
        e.Cancel = true;
        while (vmf == null || !vmf.CloseComplete)
        {
            // A null vmf gives null ?? true, which is true, so the close is refused at once. A
            // false CanClose is refused the same way.
            if (!vmf?.CanClose ?? true)
            {
                e.Cancel = true;
                return;
            }

            if (vmf?.ExcelIsOpen ?? false)
            {
                vmf.CloseExcel();
                SkinsRes.Close();
                WritePrefs();
                try
                {
                    LiveData = 0;
                    // The wait for the live data task is capped at 200 seconds. A timeout or task
                    // exception is swallowed, and Environment.Exit on the following lines still
                    // ends the process.
                    await LiveDataTask.WaitAsync(TimeSpan.FromSeconds(200));
                    Environment.Exit(0);
                }
                catch { }
                e.Cancel = false;
                Environment.Exit(0);
                return;
            }
            // While Excel is not open and closing is not complete, the loop polls every 500 ms.
            await Task.Delay(500);
        }
        e.Cancel = true;
    }

    [RelayCommand]
    private void RunAll()
    {
        // Both run commands enable the cathode results view and clear replay mode. They differ
        // only in the command text sent to HandleACQ.
        CathodeResultsViewModel CResults = ((CathodeResultsViewModel)CathodeResultsControlView.DataContext);
        CResults.IsEnabled = true;
        RunningReplay = false;
        HandleACQ("RUN ALL");
    }

    [RelayCommand]
    private void RunSelected()
    {
        CathodeResultsViewModel CResults = ((CathodeResultsViewModel)CathodeResultsControlView.DataContext);
        CResults.IsEnabled = true;
        RunningReplay = false;
        HandleACQ("NEXT");
    }

    [RelayCommand]
    private void StopRunning()
    {
        // AcquireTask is set to -1 before stopping. If, after the blocking log file task, it again
        // equals the saved value, it is reset to -1.
        int acqsave = AcquireTask;
        WasAcquireInProgress = AcquireInProgress;
        AcquireTask = -1;
        Task.Run(() => CreateLogFile(true));
        Stop();
        Task AcqStopTask = Task.Run(() => CreateLogFile(true));
        // Wait blocks the calling thread until the second log file write finishes.
        AcqStopTask.Wait();
        if (acqsave == AcquireTask)
            AcquireTask = -1;
        IView.GetObject<CathodeResultsViewModel>().IsEnabled = true;
        IView.GetObject<AnodeResultsViewModel>().IsEnabled = true;
    }

    [RelayCommand]
    private void SkipToNext()
    {
        // A next-minute message is posted only while acquisition runs and no safe-state lock is
        // held.
        if (!FESMsg.LockAcquired && AcquireInProgress)
            FESMsg.SetMsg(NextMinuteMsg);
    }

    [RelayCommand]
    private void EmergencyStop()
    {
        // The emergency sequence runs on the thread pool, so the caller returns at once.
        // AcquireTask is set to -2, unlike the -1 that StopRunning uses, before the log, the SAFE
        // calibration write and Stop.
        ThreadPool.QueueUserWorkItem(o =>
        {
            AcquireTask = -2;
            CreateLogFile(true);
            WriteCalData("SAFE");
            Stop();
        });
    }

    [RelayCommand]
    private void CopyBackgroundExpCell(object parameter)
    {
        // The parameter text selects the action. "View" builds a row from the background row.
        // "Excel" writes an Excel expression. Other text with 'N' as its second character uses
        // LetMacTokeniseToken, and any other text writes a formula expression. Non-null text
        // shorter than two characters that is not "View" or "Excel" throws on str[1].
        string str = parameter as string;
        bool IsView = str == "View";
        CathodeResultsViewModel view = IsView ? IView.View<CathodeResultsViewModel>() : IView.GetObject<CathodeResultsViewModel>();
        bool IsExcel = str == "Excel";
        bool IsFormulaFilter = str is not null && str[ByteLengthDecodingFallbackBufferRemainingIsDisplayable] == 'F';
        bool IsReverseFormulaFilter = !IsView && !IsExcel && str is not null && str[1] == 'N';
        if (view is not null)
        {
            int index = ToRowData(view.cRow);
            // bkgndRow appears to count from 1. A value of 0 or less gives a negative prevBkgd,
            // and the command does nothing. For example, bkgndRow 3 gives 2.
            int prevBkgd = view.bkgndRow - 1;
            if (prevBkgd < 0) 
                return;
            if (IsView)
            {
                // Do returns 2 on success, which stores the background row number in the row's
                // first cell. It returns 1 when the background row is empty (an information box),
                // and any other value raises an error box.
                int result = Do(index, prevBkgd);
                if (result == 2)
                {
                    view.cRow[0] = view.bkgndRow.ToString();
                }
                else
                {
                    MessageBox.Show(result == 1 ? "Background Row not Filled in." : "Failed to Create Row from Background row.",
                        "INFORMATION", MessageBoxButton.OK, result == 1 ? MessageBoxImage.Information : MessageBoxImage.Error, MessageBoxResult.OK, 
                        System.Windows.MessageBoxOptions.ServiceNotification);
                }
            }
            else
            {
                // Without the reverse flag, Excel mode or formula mode picks the expression. The
                // formula columns depend on EnableAMG.
                if (!IsReverseFormulaFilter)
                    if (IsExcel)
                        SetExcelExpression(0, index - 1, 4, ByteLengthIsLegalIdnHelper(MoteLitisCloseSchemeNo(this)));
                    else
                        SetExcelExpression(index - 1, OnDeserializedAttributegetElementType.EnableAMG ? 69 : 66, OnDeserializedAttributegetElementType.EnableAMG ? 70 : 67, IsFormulaFilter);
                else
                    LetMacTokeniseToken(index - 1);
            }
        }
    }

    [RelayCommand]
    private void CopyBackgroundExpFuel(object parameter)
    {
        // The same flow as the cell command, but it works on the anode results view and its fRow.
        string str = parameter as string;
        bool IsView = str == "View";
        AnodeResultsViewModel view = IsView ? IView.View<AnodeResultsViewModel>() : IView.GetObject<AnodeResultsViewModel>();
        bool IsExcel = str == "Excel";
        bool IsFormulaFilter = str is not null && str[ByteLengthDecodingFallbackBufferRemainingIsDisplayable] == 'F';
        bool IsReverseFormulaFilter = !IsView && !IsExcel && str is not null && str[1] == 'N';
        if (view is not null)
        {
            int index = ToRowData(view.fRow);
            int prevBkgd = view.bkgndRow - 1;
            if (prevBkgd < 0)
                return;
            if (IsView)
            {
                int result = Do(index, prevBkgd);
                if (result == 2)
                {
                    view.fRow[0] = view.bkgndRow.ToString();
                }
                else
                {
                    MessageBox.Show(result == 1 ? "Background Row not Filled in." : "Failed to Create Row from Background row.",
                        "INFORMATION", MessageBoxButton.OK, result == 1 ? MessageBoxImage.Information : MessageBoxImage.Error, MessageBoxResult.OK, System.Windows.MessageBoxOptions.ServiceNotification);

                }
            }
            else
            {
                if (!IsReverseFormulaFilter)
                    if (IsExcel)
                        SetExcelExpression(4, index - 1, 6, ByteLengthIsLegalIdnHelper(MoteLitisCloseSchemeNo(this)));
                    else
                        SetExcelExpression(index - 1, 72, 73, IsFormulaFilter);
                else
                    LetMacTokeniseToken(index - 1);
            }
        }
    }

    [RelayCommand]
    private void CopyBackgroundExpPress(object parameter)
    {
        string str = parameter as string;
        bool IsView = str == "View";
        // Unlike the other copy commands, this one always takes the existing anode view model,
        // even in "View" mode, and it works on pRow.
        AnodeResultsViewModel view = IView.GetObject<AnodeResultsViewModel>();
        bool IsExcel = str == "Excel";
        bool IsFormulaFilter = str is not null && str[ByteLengthDecodingFallbackBufferRemainingIsDisplayable] == 'F';
        bool IsReverseFormulaFilter = !IsView && !IsExcel && str is not null && str[1] == 'N';
        if (view is not null)
        {
            int index = ToRowData(view.pRow);
            int prevBkgd = view.bkgndRow - 1;

            if (prevBkgd < 0)
                return;
            if (IsView)
            {
                int result = Do(index, prevBkgd);
                if (result == 2)
                {
                    view.pRow[0] = view.bkgndRow.ToString();
                }
                else
                {
                    MessageBox.Show(result == 1 ? "Background Row not Filled in." : "Failed to Create Row from Background row.",
                        "INFORMATION", MessageBoxButton.OK, result == 1 ? MessageBoxImage.Information : MessageBoxImage.Error, MessageBoxResult.OK, System.Windows.MessageBoxOptions.ServiceNotification);
                }
            }
            else
            {
                if (!IsReverseFormulaFilter)
                    if (IsExcel)
                        SetExcelExpression(1, index - 1, 5, ByteLengthIsLegalIdnHelper(MoteLitisCloseSchemeNo(this)));
                    else
                        SetExcelExpression(index - 1, 54, 55, IsFormulaFilter);
                else
                    LetMacTokeniseToken(index - 1);
            }
        }
    }

    [RelayCommand]
    private void CopyBackgroundExpFRA(object parameter)
    {
        // The same flow as the cell command on the cathode view. Excel mode always passes true,
        // and in formula mode the first column depends on IsFormulaFilter.
        string str = parameter as string;
        bool IsView = str == "View";
        CathodeResultsViewModel view = IsView ? IView.View<CathodeResultsViewModel>() : IView.GetObject<CathodeResultsViewModel>();
        bool IsExcel = str == "Excel";
        bool IsFormulaFilter = str is not null && str[ByteLengthDecodingFallbackBufferRemainingIsDisplayable] == 'F';
        bool IsReverseFormulaFilter = !IsView && !IsExcel && str is not null && str[1] == 'N';
        if (view is not null)
        {
            int index = ToRowData(view.cRow);
            int prevBkgd = view.bkgndRow - 1;
            if (prevBkgd < 0)
                return;
            if (IsView)
            {
                int result = Do(index, prevBkgd);
                if (result == 2)
                {
                    view.cRow[0] = view.bkgndRow.ToString();
                }
                else
                {
                    MessageBox.Show(result == 1 ? "Background Row not Filled in." : "Failed to Create Row from Background row.",
                        "INFORMATION", MessageBoxButton.OK, result == 1 ? MessageBoxImage.Information : MessageBoxImage.Error, MessageBoxResult.OK, System.Windows.MessageBoxOptions.ServiceNotification);
                }
            }
            else
            {
                if (!IsReverseFormulaFilter)
                    if (IsExcel)
                        SetExcelExpression(2, index - 1, 11, true);
                    else
                        SetExcelExpression(index - 1, IsFormulaFilter ? 58 : 56, 59, IsFormulaFilter);
                else
                    LetMacTokeniseToken(index - 1);
            }
        }
    }

    [RelayCommand]
    private void CopyBackgroundExpPstatLimits(object parameter)
    {
        // Both view models are built from the parameter and then discarded, so any effect comes
        // from their constructors. The next three commands do the same, and the last builds them
        // in the opposite order.
        _ = new AnodeResultsViewModel(parameter);
        _ = new CathodeResultsViewModel(parameter);
    }

    [RelayCommand]
    private void CopyBackgroundExpPSLimits(object parameter)
    {
        _ = new AnodeResultsViewModel(parameter);
        _ = new CathodeResultsViewModel(parameter);
    }

    [RelayCommand]
    private void CopyBackgroundExpAuxPLC(object parameter)
    {
        _ = new AnodeResultsViewModel(parameter);
        _ = new CathodeResultsViewModel(parameter);
    }

    [RelayCommand]
    private void CopyBackgroundExpAux892Limits(object parameter)
    {
        _ = new CathodeResultsViewModel(parameter);
        _ = new AnodeResultsViewModel(parameter);
    }

    #region Calibration and Cleaning Lab

    [RelayCommand]
    private void CalibrationLab3()
    {
        // Each calibration lab opens as a new dialog owned by vwr, with its own view model.
        _ = IView.View<CalibrationLab3_Vm>(IView.NewDialog<CalibrationLab3>(vwr));
    }

    [RelayCommand]
    private void CalibrationLab7()
    {
        _ = IView.View<CalibrationLab7_Vm>(IView.NewDialog<CalibrationLab7>(vwr));
    }

    [RelayCommand]
    private void CalibrationLab8()
    {
        _ = IView.View<CalibrationLab8_Vm>(IView.NewDialog<CalibrationLab8>(vwr));
    }
    #endregion

    #region Experimens tree sublevel
    [RelayCommand]
    private void CutExperiments()
    {
        // Cut and copy call the same timer model method and differ only in the flag they pass.
        IView.GetObject<TimerModel>().CheckITOExpColBoolean(false);
    }

    [RelayCommand]
    private void DeleteExperiments()
    {
        MasterList ml = IView.GetObject<MasterList>();
        if (ml is null)
            return;

        // With no pending status, the selected tree items are counted. When none is selected, the
        // prompt warns that Force Delete removes all experiments and background data. Any answer
        // other than Cancel deletes.
        if (ml.Status is null)
        {
            int itemsSelected = 0;
            for (int i = 0; i < ml.ExperimentsTree.ItemAt.Count(); i++)
            {
                ml.ItemAt(i);
                if (ml.ObjectAt.IsSelected)
                    itemsSelected++;

            }
            if (MessageBox.Show(itemsSelected == 0 ? "Selecting Force Delete will delete all Experiments and Background Data" : $"Proceed?",
                "Delete Experiments", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.OK, System.Windows.MessageBoxOptions.ServiceNotification)
                !=
                MessageBoxResult.Cancel)
            {
                ml.CutExperiment(null, 0, 0);
            }
            // Item enabling is refreshed whether or not the delete went ahead.
            ml.SetItemIndepdendentEnabled();
        }
        else
        {
            // With a status pending, the command only sets bit 0x200 in Units.
            ml.Units |= 0x200;
        }
    }

    [RelayCommand]
    private void CopyExperiments()
    {
        IView.GetObject<TimerModel>().CheckITOExpColBoolean(true);
    }

    [RelayCommand]
    private void PasteExperiments()
    {
        // The paste command calls the tree's mouse-down handler directly, passing null for the
        // sender and the event args.
        IView.GetView<MasterList>().ExperimentsTree_PreviewMouseLeftButtonDown(null, null);
    }

    [RelayCommand]
    private void ExpUp()
    {
        // Moving up and down uses one timer model method with opposite flags. The two plot
        // commands below follow the same pattern.
        IView.GetObject<TimerModel>().StringAssembliesDescriptionAttribute(true);
    }

    [RelayCommand]
    private void ExpDown()
    {
        IView.GetObject<TimerModel>().StringAssembliesDescriptionAttribute(false);
    }

    #endregion

    #region Plot menu
    [RelayCommand]
    private void GraphVsTime()
    {
        IView.GetObject<TimerModel>().GetExcelScriptFormat(true);
    }

    [RelayCommand]
    private void GraphXvsY()
    {
        IView.GetObject<TimerModel>().GetExcelScriptFormat(false);
    }

    [RelayCommand]
    private void ShowLog()
    {
        FileExplorerX fe = IView.View<FileFolderExplorer>();
        // Any open explorer window is checked for closing before the exception log is opened
        // read-only.
        fe.CheckClose();
        fe.Initialize(E_WindowView.Window, Msg.ExceptionLog, ReadOnlyAccessoryView: true, currExpPath: Msg.ExceptionLog, WindowLeft: vwr);
    }

    [RelayCommand]
    private void GenerateTextAlarm(object parameter)
    {
        string str = (string)parameter;
        // The cast throws if the parameter is not a string. Only "Cathode" selects the cathode,
        // and any other text selects the anode.
        FuelCell5.GenerateTextAlarm.CreateTextAlarm(str == "Cathode" ? E_FCType.Cathode : E_FCType.Anode);
    }
    #endregion

    #region Options menu

    [RelayCommand]
    private void ViewManual()
    {
        // The manual path is built from UserDataFolder. ReformView is true for the manual and
        // false for the release notes.
        ManualsView = $"{UserDataFolder}UserData\\ReformManual.pdf";
        ReformView = true;
    }

    [RelayCommand]
    private void ViewNewFeatures()
    {
        ManualsView = ReleaseNotesFilePath(GetSetup("RevisionHistory"));
        ReformView = false;
    }
    #endregion

    #region Help

    [RelayCommand]
    private void BrowseRalritec()
    {
        string url = "http://www.vendor.example/school/";
        // The address is passed to explorer.exe, which opens it with the system's default handler.
        System.Diagnostics.Process.Start("explorer.exe", url);
    }
    [RelayCommand]
    private void ShowAbout()
    {
        AboutWindow a = IView.View<AboutWindow>(IView.NewDialog<AboutWindow>(vwr, "About Program"));
        // The About dialog is given the main window's title.
        a.Initialize(IView.Get<MainWindow>().Title);
    }

    [RelayCommand]
    private void InstrConfig()
    {
        IView.View<InstrConfig_Editor>(IView.NewDialog<InstrConfig_Editor>(vwr, "Edit Instrument Config File Parameters"));
    }
    #endregion
    #region Setup Data Grid
    [RelayCommand]
    private void SetSelected(object parameter)
    {
        DataGrid dg = parameter as DataGrid;
        if (dg is not null)
        {
            // SelectedSetupRow changes only for a new, non-null selection. A selected item that is
            // not a List<object> throws InvalidCastException.
            if (dg.SelectedItem is not null)
                if (!dg.SelectedItem.Equals(SelectedSetupRow))
                    SelectedSetupRow = (List<object>)dg.SelectedItem;
        }
    }

    [RelayCommand]
    private void TVExpandAll(object parameter)
    {
        // The ?. operator skips the call when no timer model is registered.
        IView.GetObject<TimerModel>()?.SetDispatch(IView.GetView<MasterList>().SortTree);
    }

    [RelayCommand]
    private void TVCollapseAll(object parameter)
    {
        IExperiment iExp = (IExperiment)parameter;
        // The timer model object is cast to MasterList to create a new timer. An experiment ID of
        // "(0)" sets a null current timer, and any other ID uses the background swap timer.
        TimerModel timer = ((MasterList)IView.GetObject<TimerModel>()).GenerateTimer();
        timer.SelectedObject = iExp;
        timer.setCurrentTimer(iExp.ID != "(0)" ? timer.TimerExperimentBackgroundSwap : null);
        timer.ChannelBackgroundDataBool(false);
    }

    [RelayCommand]
    private void ViewFile(object parameter)
    {
    }
    #endregion

    #region UI View Control Events
    /// <summary>
    /// WPF's DragMove throws InvalidOperationException unless the left mouse button is down when it
    /// is called.
    /// </summary>
    private void DragWindow(object sender, MouseButtonEventArgs e) => vwr.DragMove();
    #endregion
}
