/*
 * Handles the main window's experiment-list commands, the periodic refresh of the display from the
 * acquisition side, and program exit. InsertExp and EditExp open dialogs through dialogService,
 * then insert ExpItem objects into the Experiments tree or swap them in place, walking each item's
 * expItems child list, and set instrInfoOptions.Modified when the setup changes. OnCollect copies
 * the latest point and status from acquire, drains the four data queues into the history buffer
 * and the open graphs, refreshes display strings, reacts to alarm flags and settles the fuel, load
 * and pressure button states. Exit queues a terminate request, saves options with SetIni, then
 * closes windows and calls ZViewIPC.CloseShares.
 */
using JalteMex;
using System;
using System.Collections.ObjectModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.Input;
using FuelCell5.Models;
using System.ComponentModel;
using FuelCell5.ViewModels;
using MvvmDialogs;
using System.IO;
using System.Linq;
using System.Windows;
using JalteMex.S890;
using JalteMex.Utils;

namespace FuelCell5 {
    public partial class MainWindowViewModel {

        /// <summary>
        /// The command parameter is a flag string: "B" places the new experiment before the
        /// selected one, and any other value places it after. A first dialog picks the type and a
        /// second edits the new experiment, which is inserted only when both dialogs return true.
        /// </summary>
        [RelayCommand]
        private void InsertExp(object? o) {
            // A null parameter casts to a null string, which is not "B", so it is handled as
            // "after".
            string flag = (string)o;
            var winVM = new ExpSelect_DVM();
            var dialogResult = dialogService.ShowDialog((INotifyPropertyChanged)this, winVM);
            ExpItem? exp = null;
            // ShowDialog returns bool?, and a null result counts as cancel here.
            if ((dialogResult??false) && winVM.ExpAvailable != null) {
                var expType = (eExpType)winVM.ExpAvailable.Value;
                var newExp = CreateNewExperiment(expType);
                if(newExp != null) {
                    // This is set before the edit dialog opens, so the dialog sees the current
                    // base-file option.
                    newExp.DataFileH.IsNotBaseFileName = !instrInfoOptions.BaseDataFileUse;
                    if (dialogService.ShowDialog((INotifyPropertyChanged)this, newExp)
                        ?? false)
                        exp = newExp;
                    // The viewer is hidden after an ArbControl dialog whether it was accepted or
                    // cancelled.
                    if (expType == eExpType.ArbControl)
                        vwr?.Hide();
                    if (exp != null) {
                        // DialogResult is reset once the dialog has closed; EditExp does the same
                        // with the edited item.
                        exp.DialogResult = false;
                        // With nothing selected, the experiment goes to the top of the root list
                        // and becomes the selection. Otherwise it is placed next to
                        // SelectedStuff[0], and the helper decides the selection.
                        if (SelectedStuff.Count == 0) {
                            Experiments.Insert(0, exp);
                            SelectedStuff.Add(exp);
                            instrInfoOptions.Modified = true;
                        }
                        else
                            InsertChildExpBeforeOrAfterSelectedExp(Experiments, SelectedStuff[0], exp, flag);
                    }
                }
                else
                    throw new NotImplementedException($"Experiment type: {expType}");
            }
            // Setting false first makes the following assignment a real change from false to true.
            ExpListNeedsFocus = false;
            ExpListNeedsFocus = true;
        }
        /// <summary>
        /// Searches one level of the tree for the selected item and inserts beside it. Example:
        /// selected at index 2 with "B" puts exp at 2 and moves selected to 3. Any other flag puts
        /// exp at 3 and makes it the only selected item. Only the "after" case changes the
        /// selection.
        /// </summary>
        void InsertChildExpBeforeOrAfterSelectedExp(ObservableCollection<ExpItem> parent, ExpItem selected, ExpItem exp, string flag) {
            if(parent.Contains(selected)) {
                int ix = parent.IndexOf(selected);
                if (flag == "B")
                    parent.Insert(ix, exp);
                else {
                    parent.Insert(ix + 1, exp);
                    SelectedStuff.Clear();
                    SelectedStuff.Add(exp);
                }
                // The new item takes the parent of the selected item beside it.
                exp.parent = selected.parent;
                // Any insert marks the setup as changed.
                instrInfoOptions.Modified = true;
                return;
            }
            // When the item is not at this level, each item's child list is searched in turn.
            // Inserts go into a child collection, not into the one being enumerated.
            foreach(var p in parent) 
                InsertChildExpBeforeOrAfterSelectedExp(p.expItems, selected, exp, flag);            
        }
        /// <summary>
        /// Builds a new experiment of the given type. It starts from the matching current template,
        /// such as ExpCell or ExpFuel. If flat.FindExp returns an experiment for the type and the
        /// first selected item, that experiment is copied instead. RepeatBegin, InsertBegin and any
        /// type not matched, or any copy that came back null, get a fresh item from
        /// ExpUtils.CreateExp(expType).
        /// </summary>
        ExpItem CreateNewExperiment(eExpType expType) {
            ExpItem exp = null;
            // expType holds one value, so at most one of these independent checks assigns exp.
            if (expType == eExpType.Cell) exp = ExpUtils.CreateExp(ExpCell);
            if (expType == eExpType.Fuel) exp = ExpUtils.CreateExp(ExpFuel);
            if (expType == eExpType.Press) exp = ExpUtils.CreateExp(ExpPress);
            if (expType == eExpType.FRA) exp = ExpUtils.CreateExp(ExpFRA);
            if (expType == eExpType.PstatLimits) exp = ExpUtils.CreateExp(ExpPstatLimits);
            if (expType == eExpType.PsLimits) exp = ExpUtils.CreateExp(ExpPSLimits);
            if (expType == eExpType.AuxPLC) exp = ExpUtils.CreateExp(ExpAuxPLC);
            if (expType == eExpType.Aux892Limits) exp = ExpUtils.CreateExp(ExpAux892Limits);
            // The flattened view lets FindExp look through nested items, not only the root list.
            var flat = new ExpListFlat(Experiments);
            ExpItem? s = null;
            if (SelectedStuff.Count > 0) s = SelectedStuff[0];
            ExpItem? ss = null;
            if (s != null)
                ss = flat.FindExp(expType, s);
            if (ss != null) {
                exp = ExpUtils.CreateExp(ss);
                if (exp != null) {
                    // The copied experiment keeps its settings but loses its data name and nested
                    // children, so it does not reuse them.
                    exp.DataFileH.DataName.Value = "";
                    exp.expItems.Clear();
                }
            }
            // Any template or copy is discarded for these two types, so they always start fresh.
            if (expType == eExpType.RepeatBegin) exp = null;
            if (expType == eExpType.InsertBegin) exp = null;
            if (exp == null) exp = ExpUtils.CreateExp(expType);
            return exp;
        }
        /// <summary>
        /// Edits the first selected experiment in place. A copy is taken first so that a cancelled
        /// dialog can be undone. An explicit false swaps the copy back into the tree. A true or
        /// null result keeps the edits and refreshes the list.
        /// </summary>
        [RelayCommand]
        private void EditExp() {
            if (SelectedStuff.Count == 0) return;
            ExpItem expSelected = SelectedStuff[0];
            // The copy holds the values from before the dialog. It serves both to restore on
            // cancel and to compare in IsModified.
            ExpItem expCopy = ExpUtils.CreateExp(expSelected);
            expSelected.DataFileH.IsNotBaseFileName = !instrInfoOptions.BaseDataFileUse;
            var dialogResult = dialogService.ShowDialog(this, expSelected);
            if (expSelected.ExpType == eExpType.ArbControl)
                vwr?.Hide();
            // Only an explicit false reverts the edits. A null result goes to the else branch.
            if (dialogResult == false) {
                FindReplaceSelected(Experiments, expSelected, expCopy);
                // The copy now stands in the tree where the edited object was, so it is added to
                // the selection.
                SelectedStuff.Add(expCopy);
            }
            else {
                // The edited object is still the same instance in the same collection, so the view
                // is refreshed to show the new values.
                CollectionViewSource.GetDefaultView(Experiments).Refresh();
                // The setup is flagged as modified only when IsModified reports a difference from
                // the snapshot.
                if(expSelected.IsModified(expCopy)) instrInfoOptions.Modified = true;
            }
            expSelected.DialogResult = false;
            ExpListNeedsFocus = false;
            ExpListNeedsFocus = true;
        }
        /// <summary>
        /// Depth-first search from the last index down. Children are checked before the node
        /// itself, and a match is replaced at the same index, so its position is kept. The return
        /// leaves only the current level, and outer levels keep scanning.
        /// </summary>
        void FindReplaceSelected(ObservableCollection<ExpItem> nodes, ExpItem target, ExpItem newData) {
            for (int ix = nodes.Count - 1; ix >= 0; ix--) {
                if (nodes[ix].expItems.Count > 0)
                    FindReplaceSelected(nodes[ix].expItems, target, newData);
                if (nodes[ix] == target) {
                    // The replacement takes over the parent link, so it sits at the same place in
                    // the hierarchy.
                    newData.parent = nodes[ix].parent;
                    nodes.Remove(nodes[ix]);
                    nodes.Insert(ix, newData);
                    return;
                }
            }
        }

        /// <summary>
        /// Shows the station name with " - New Setup" when no setup file is set. Otherwise it shows
        /// the file name without its folder: a path ending in Run1.set gives "Station - Run1.set"
        /// for a station named Station.
        /// </summary>
        void UpdateWindowTitle() {
            if (string.IsNullOrEmpty(instrInfoOptions.SetupFile)) {
                Application.Current.MainWindow.Title = instrInfoOptions.StationName + " - New Setup";
                return;       
            }
            Application.Current.MainWindow.Title = instrInfoOptions.StationName + " - " + Path.GetFileName(instrInfoOptions.SetupFile);
        }


        /// <summary>
        /// Runs on each collect event. Every value shown below is taken from the _dp and
        /// GUI_DataStatus copies made in the first two lines, not read again from acquire.
        /// </summary>
        private void OnCollect(object? sender, EventArgs e) {
            _dp.CopyFrom(acquire.PointTransfer.Point);
            GUI_DataStatus.CopyFrom(acquire.StatusTransfer.Status);
            DataPointCount = GUI_DataStatus.StatusPoints;
            DataPointTime = MathUtils.SecToHMS(GUI_DataStatus.StatusTimeS);
            DataPointTimeRemaining = MathUtils.SecToHMS(GUI_DataStatus.StatusRemainingDurationS);
            DataPointTimeTotal = MathUtils.SecToHMS(GUI_DataStatus.StatusTotalDurationS);
            DataStatusMessage = GUI_DataStatus.StatusMessage;
            // The back-point count shows "----" unless back recording is on, but the back time is
            // always updated.
            if (IsBackRecording)
                DataPointBackCount = GUI_DataStatus.ExpBackPoints.ToString();
            else
                DataPointBackCount = "----";
            DataPointBackTime = MathUtils.SecToHMS(GUI_DataStatus.ExpBackTimeS);
            // A flat index of 0 or more means an experiment is running, and the item at that index
            // in experimentsFlat becomes the running highlight. A negative index while IsRunning
            // is still set is how the end of a run is detected, and it triggers StopCommand.
            ExperimentsFlatIndex = GUI_DataStatus.ExperimentsFlatIndex;
            if (ExperimentsFlatIndex >= 0) {
                IsRunning = true;
                SelectedRunning.Clear();
                SelectedRunning.Add(experimentsFlat.ItemAt(ExperimentsFlatIndex));
            }
            else {
                if (IsRunning)
                    StopCommand();
                if (ProcessRunning) {
                    // The remaining durations are recomputed from the current E reading and
                    // ExpFRA, for the selection and for the whole list.
                    SelectedDuration = $"Selected " + MathUtils.SecToHMS(ExpUtils.ExpListDurationS(SelectedStuff, _dp.DataArray[(int)E_DataType.E], ExpFRA));
                    AllDuration = $"Total " + MathUtils.SecToHMS(ExpUtils.ExpListDurationS(Experiments, _dp.DataArray[(int)E_DataType.E], ExpFRA));
                }
            }
            // All four queues are drained on every call. Each point goes to the history buffer of
            // the matching type, then to every graph whose Back/Exp selector matches its source.
            // The Dot queues use AddDataPointDot instead of AddDataPoint.
            DataPoint p;
            while (acquire.DataQueueBack.TryDequeue(out p)) {
                instrInfo.HBAddDataPoint(p, eHistoryBufferType.Back);
                foreach (Window w in Graphs) {
                    // Every window in Graphs must hold a BaseGraph as its content, or this cast
                    // throws.
                    var g = (BaseGraph)w.Content;
                    if ((E_GraphDataMode)g.BackVsExpCmb.SItem.Id == E_GraphDataMode.BackData) {
                        foreach (BaseGraphData d in g.AllData)
                            d.AddDataPoint(p.DataArray);
                    }
                }
            }
            while (acquire.DataQueueBackDot.TryDequeue(out p)) {
                instrInfo.HBAddDataPoint(p, eHistoryBufferType.BackDot);
                foreach (Window w in Graphs) {
                    var g = (BaseGraph)w.Content;
                    if ((E_GraphDataMode)g.BackVsExpCmb.SItem.Id == E_GraphDataMode.BackData) {
                        foreach (BaseGraphData d in g.AllData)
                            d.AddDataPointDot(p.DataArray);
                    }
                }
            }
            while (acquire.DataQueueExp.TryDequeue(out p)) {
                instrInfo.HBAddDataPoint(p, eHistoryBufferType.Exp);
                foreach (Window w in Graphs) {
                    var g = (BaseGraph)w.Content;
                    if ((E_GraphDataMode)g.BackVsExpCmb.SItem.Id == E_GraphDataMode.ExpData) {
                        foreach (BaseGraphData d in g.AllData)
                            d.AddDataPoint(p.DataArray);
                    }
                }
            }
            while (acquire.DataQueueExpDot.TryDequeue(out p)) {
                instrInfo.HBAddDataPoint(p, eHistoryBufferType.ExpDot);
                foreach (Window w in Graphs) {
                    var g = (BaseGraph)w.Content;
                    if ((E_GraphDataMode)g.BackVsExpCmb.SItem.Id == E_GraphDataMode.ExpData) {
                        foreach (BaseGraphData d in g.AllData)
                            d.AddDataPointDot(p.DataArray);
                    }
                }
            }
            // The meters update only while ProcessRunning is set.
            if (ProcessRunning) Meters.UpdateValues(E_DataType.I, E_DataType.E);
            // In each control mode, every polarization field except the one named by the mode is
            // filled with the reading. In Current mode, for example, PolI is left as it is. The PS
            // branch handles only Current and Potential. Other modes change nothing.
            if (ExpBack.UsePS.Value) {
                switch (ExpBack.PolTypePS.Value) {
                    case E_ControlMode.Current:
                        ExpBack.PolE.Text = _dp.CalcString((int)E_DataType.E, instrInfoOptions.fmtF);
                        ExpBack.PolEiR.Text = _dp.CalcString((int)E_DataType.EiR, instrInfoOptions.fmtF);
                        ExpBack.PolP.Text = _dp.CalcString((int)E_DataType.P, instrInfoOptions.fmtI);
                        break;
                    case E_ControlMode.Potential:
                        ExpBack.PolI.Text = _dp.CalcString((int)E_DataType.I, instrInfoOptions.fmtI);
                        ExpBack.PolEiR.Text = _dp.CalcString((int)E_DataType.EiR, instrInfoOptions.fmtF);
                        ExpBack.PolP.Text = _dp.CalcString((int)E_DataType.P, instrInfoOptions.fmtI);
                        break;
                }
            }
            else {
                // The LD branch also covers PotentialIR, which leaves PolEiR alone, and Power,
                // which leaves PolP alone.
                switch (ExpBack.PolTypeLD.Value) {
                    case E_ControlMode.Current:
                        ExpBack.PolE.Text = _dp.CalcString((int)E_DataType.E, instrInfoOptions.fmtF);
                        ExpBack.PolEiR.Text = _dp.CalcString((int)E_DataType.EiR, instrInfoOptions.fmtF);
                        ExpBack.PolP.Text = _dp.CalcString((int)E_DataType.P, instrInfoOptions.fmtI);
                        break;
                    case E_ControlMode.Potential:
                        ExpBack.PolI.Text = _dp.CalcString((int)E_DataType.I, instrInfoOptions.fmtI);
                        ExpBack.PolEiR.Text = _dp.CalcString((int)E_DataType.EiR, instrInfoOptions.fmtF);
                        ExpBack.PolP.Text = _dp.CalcString((int)E_DataType.P, instrInfoOptions.fmtI);
                        break;
                    case E_ControlMode.PotentialIR:
                        ExpBack.PolI.Text = _dp.CalcString((int)E_DataType.I, instrInfoOptions.fmtI);
                        ExpBack.PolE.Text = _dp.CalcString((int)E_DataType.E, instrInfoOptions.fmtF);
                        ExpBack.PolP.Text = _dp.CalcString((int)E_DataType.P, instrInfoOptions.fmtI);
                        break;
                    case E_ControlMode.Power:
                        ExpBack.PolI.Text = _dp.CalcString((int)E_DataType.I, instrInfoOptions.fmtI);
                        ExpBack.PolE.Text = _dp.CalcString((int)E_DataType.E, instrInfoOptions.fmtF);
                        ExpBack.PolEiR.Text = _dp.CalcString((int)E_DataType.EiR, instrInfoOptions.fmtF);
                        break;
                }
            }
            // Each key converts to its data index, and only StrVal on the existing value is set.
            // The dictionary is not changed during the loop.
            foreach (var d in DPointsDict) {
                DPointsDict[d.Key].StrVal =
                    _dp.CalcString(Convert.ToInt32(d.Key), d.Value.DataFormat);
            }
            // A non-zero alarm set is logged on every call for as long as it stays set.
            if (GUI_DataStatus.AlarmSources != 0)
                FC5Utils.LogMessage($"Alarm  Sources: {GUI_DataStatus.AlarmSources:G}");
            if (GUI_DataStatus.AlarmDigitals != 0)
                FC5Utils.LogMessage($"Alarm Digitals: {GUI_DataStatus.AlarmDigitals:G}");
            if (GUI_DataStatus.AlarmActions != 0)
                FC5Utils.LogMessage($"Alarm  Actions: {GUI_DataStatus.AlarmActions:G}");
            // Each removal flag forces its control to Stop. When AlarmExperimentAction is on, it
            // also stops the experiment. Several flags can be set in one status, so StopCommand
            // may run more than once in a pass.
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.GasRemoved)) {
                FuelStateForce(eFuelOrLoadState.Stop);
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.LoadRemoved)) {
                LoadStateForce(eFuelOrLoadState.Stop);
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.PressureRemoved)) {
                PressStateForce(eFuelOrLoadState.Stop);
                // For pressure, the button is also set straight back to Apply.
                PressBtnState = eFuelOrLoadState.Apply;
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempRemoved)) {
                // Each chained assignment clears both check flags of a zone. TempRemoved clears
                // all four zones, while the flags below clear one zone each. TempCtrlChanged(null)
                // then applies the new state.
                TempCtrl.IsAnodeTempChecked =
                    TempCtrl.IsAnodeFTempChecked = false;
                TempCtrl.IsCathodeTempChecked =
                    TempCtrl.IsCathodeFTempChecked = false;
                TempCtrl.IsCellTempChecked =
                    TempCtrl.IsCellFTempChecked = false;
                TempCtrl.IsAuxTempChecked =
                    TempCtrl.IsAuxFTempChecked = false;
                TempCtrlChanged(null);
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempRemovedCell)) {
                TempCtrl.IsCellTempChecked =
                    TempCtrl.IsCellFTempChecked = false;
                TempCtrlChanged(null);
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempRemovedAux)) {
                TempCtrl.IsAuxTempChecked =
                    TempCtrl.IsAuxFTempChecked = false;
                TempCtrlChanged(null);
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempRemovedAnode)) {
                TempCtrl.IsAnodeTempChecked = 
                    TempCtrl.IsAnodeFTempChecked = false;
                TempCtrlChanged(null);
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempRemovedCathode)) {
                TempCtrl.IsCathodeTempChecked =
                    TempCtrl.IsCathodeFTempChecked = false;
                TempCtrlChanged(null);
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            // ShutdownDP comes from the alarm sources, not the actions. It turns off wetting on
            // both sides and queues the updated fuel settings to acquisition without stopping the
            // experiment.
            if (GUI_DataStatus.AlarmSources.HasFlag(E_AlarmSources.ShutdownDP)) {
                ExpFuel.AnodeMisc.IsWet.Value = false;
                ExpFuel.CathodeMisc.IsWet.Value = false;
                acquire.QueueToAcquire.Enqueue(new qExpFuel(ExpFuel));
            }
            // TempRemovedOther changes no control and can only stop the experiment.
            if (GUI_DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempRemovedOther)) {
                if (instrInfoOptions.AlarmExperimentAction)
                    StopCommand();
            }
            // CheckAlarms runs after all forced actions for this status have been applied.
            alarmGenerator.CheckAlarms(GUI_DataStatus, AllAlarms);
            string flowType;
            string fanSpeed;
            // For each side, a flow of 0 or less shows "No Flow" and "off". A positive flow shows
            // "Purge", and the fan is "high" when flow times unitsTolpm exceeds 0.1: a flow of 0.2
            // with a factor of 1 gives 0.2, so "high", and 0.05 gives "low". With fuel mode On,
            // the label becomes "Fuel", or the AMG gas name at the index held in the multigas
            // reading.
            double anodePurge = (double)_dp.DataArray[(int)E_DataType.FlowAnode];
            double cathodePurge = (double)_dp.DataArray[(int)E_DataType.FlowCathode];
            flowType = "No Flow";
            fanSpeed = "off";
            if (anodePurge > 0) {
                flowType = "Purge";
                fanSpeed = anodePurge * ExpFuel.AnodeGas.unitsTolpm > 0.1 ? "high" : "low";
                if (GUI_DataStatus.FuelMode == E_OnOff.On) {
                    if(instrInfoOptions.EnableAMG) {
                        // The reading is cast to int, so any fraction is dropped before it is used
                        // as an index into AnodeAMGArray.
                        var ix = (int)_dp.DataArray[(int)E_DataType.MultigasAnode];
                        flowType = instrInfoOptions.AnodeAMGArray[ix].Name;
                    }
                    else
                        flowType = "Fuel";
                }
            }
            AnodeFanSpeed = fanSpeed;
            AnodeGasName = "A." + flowType;
            // The same locals are reused, so they are reset before the cathode side is worked out.
            flowType = "No Flow";
            fanSpeed = "off";
            if (cathodePurge > 0) {
                flowType = "Purge";
                fanSpeed = cathodePurge * ExpFuel.CathodeGas.unitsTolpm > 0.1 ? "high" : "low";
                if (GUI_DataStatus.FuelMode == E_OnOff.On) {
                    if (instrInfoOptions.EnableAMG) {
                        var ix = (int)_dp.DataArray[(int)E_DataType.MultigasCathode];
                        flowType = instrInfoOptions.CathodeAMGArray[ix].Name;
                    }
                    else
                        flowType = "Fuel";
                }
            }
            CathodeFanSpeed = fanSpeed;
            CathodeGasName = "C." + flowType;

            // Each button stays in its Applying or Stopping state until the status confirms the
            // mode. It then moves to Stop when the mode reports On, or to Apply when it reports
            // Off.
            if (FuelBtnState == eFuelOrLoadState.Applying && GUI_DataStatus.FuelMode == E_OnOff.On)
                FuelBtnState = eFuelOrLoadState.Stop;
            if (FuelBtnState == eFuelOrLoadState.Stopping && GUI_DataStatus.FuelMode == E_OnOff.Off)
                FuelBtnState = eFuelOrLoadState.Apply;
            if (LoadBtnState == eFuelOrLoadState.Applying && GUI_DataStatus.LoadMode == E_OnOff.On)
                LoadBtnState = eFuelOrLoadState.Stop;
            if (LoadBtnState == eFuelOrLoadState.Stopping && GUI_DataStatus.LoadMode == E_OnOff.Off)
                LoadBtnState = eFuelOrLoadState.Apply;
            if (PressBtnState == eFuelOrLoadState.Applying && GUI_DataStatus.PressMode == E_OnOff.On)
                PressBtnState = eFuelOrLoadState.Stop;
            if (PressBtnState == eFuelOrLoadState.Stopping && GUI_DataStatus.PressMode == E_OnOff.Off)
                PressBtnState = eFuelOrLoadState.Apply;
            // All temperature strings use the fmtAT format.
            TempCtrl.CellTempStr = _dp.CalcString((int)E_DataType.TempCell, instrInfoOptions.fmtAT);
            TempCtrl.AuxTempStr = _dp.CalcString((int)E_DataType.TempAux, instrInfoOptions.fmtAT);
            TempCtrl.FCellTempStr = _dp.CalcString((int)E_DataType.CtrlTempCellF, instrInfoOptions.fmtAT);
            TempCtrl.FAuxTempStr = _dp.CalcString((int)E_DataType.CtrlTempAuxF, instrInfoOptions.fmtAT);
            TempCtrl.AnodeTempStr = _dp.CalcString((int)E_DataType.TempAnode, instrInfoOptions.fmtAT);
            TempCtrl.CathodeTempStr = _dp.CalcString((int)E_DataType.TempCathode, instrInfoOptions.fmtAT);
            TempCtrl.FAnodeTempStr = _dp.CalcString((int)E_DataType.CtrlTempAnodeF, instrInfoOptions.fmtAT);
            TempCtrl.FCathodeTempStr = _dp.CalcString((int)E_DataType.CtrlTempCathodeF, instrInfoOptions.fmtAT);
        }

        /// <summary>
        /// Queues a terminate request to acquisition first, then writes the display choices back
        /// into instrInfoOptions and saves them with SetIni before closing anything.
        /// </summary>
        [RelayCommand]
        private void Exit() {
            acquire.QueueToAcquire.Enqueue(new qTerminate(true));
            // Both arrays are cleared first, so any entry with no point or user meter ends up
            // false.
            for (int ix = 0; ix < instrInfoOptions.DataValuesUsed.Length; ix++)
                instrInfoOptions.DataValuesUsed[ix] = false;
            foreach (JalteMex.Point p in DPointsDict.Values)
                instrInfoOptions.DataValuesUsed[Convert.ToInt32(p.DataType)] = p.IsUsed;
            for (int ix = 0; ix < instrInfoOptions.MeterValuesUsed.Length; ix++)
                instrInfoOptions.MeterValuesUsed[ix] = false;
            foreach (MeterList.UserMeterItem umi in Meters.AllUserMeters)
                instrInfoOptions.MeterValuesUsed[Convert.ToInt32(umi.Id)] = true;
            instrInfoOptions.DisplayTimeUnits = TimeUnits;
            instrInfoOptions.RecentSetupFiles = RecentSetupFileList.ToList();
            instrInfoOptions.SetIni();

            if (myWindow != null) {
                // The closing handler is detached first, so WindowClosingConfirm does not run for
                // this close.
                myWindow.Closing -= WindowClosingConfirm;
                myWindow.Close();           
            }
            // Iterating from the end keeps the indexes valid if closing a graph removes it from
            // Graphs.
            for (int ix = Graphs.Count - 1; ix >= 0; ix--)
                Graphs[ix].Close();
            ZViewIPC.CloseShares(instrInfoOptions.zView);

        }
    }

}
