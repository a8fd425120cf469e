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

        [RelayCommand]
        private void InsertExp(object? o) {
            // The command parameter must be a string; "B" inserts before the selection and any
            // other value inserts after it.
            string flag = (string)o;
            var winVM = new ExpSelect_DVM();
            var dialogResult = dialogService.ShowDialog((INotifyPropertyChanged)this, winVM);
            ExpItem? exp = null;
            // A null dialog result counts as cancel, and nothing is inserted without a chosen
            // experiment type.
            if ((dialogResult??false) && winVM.ExpAvailable != null) {
                var expType = (eExpType)winVM.ExpAvailable.Value;
                var newExp = CreateNewExperiment(expType);
                // This runs before the null check below, so a null from CreateNewExperiment fails
                // here rather than reaching the NotImplementedException branch.
                newExp.DataFileH.IsNotBaseFileName = !DataStore.BaseDataFileUse;
                if(newExp != null) {
                    if (dialogService.ShowDialog((INotifyPropertyChanged)this, newExp)
                        ?? false)
                        exp = newExp;
                    if (expType == eExpType.ArbControl)
                        vwr?.Hide();
                    if (exp != null) {
                        // The flag is reset so the next time this experiment's dialog opens it
                        // starts from false.
                        exp.DialogResult = false;
                        // With nothing selected the new experiment goes to the top of the list and
                        // becomes the selection.
                        if (SelectedStuff.Count == 0) {
                            Experiments.Insert(0, exp);
                            SelectedStuff.Add(exp);
                            DataStore.Modified = true;
                        }
                        else
                            InsertChildExpBeforeOrAfterSelectedExp(Experiments, SelectedStuff[0], exp, flag);
                    }
                }
                else
                    throw new NotImplementedException($"Experiment type: {expType}");
            }
            // Toggling false then true raises a change each time, so the run list regains focus
            // even when the flag was already true.
            ExpListNeedsFocus = false;
            ExpListNeedsFocus = true;
        }
        /// <summary>
        /// Searches the tree depth-first and inserts beside the first node equal to the selection,
        /// then stops at that level; recursion continues into the children of every node when the
        /// selection is not found at this level.
        /// </summary>
        void InsertChildExpBeforeOrAfterSelectedExp(ObservableCollection<ExpItem> parent, ExpItem selected, ExpItem exp, string flag) {
            if(parent.Contains(selected)) {
                int ix = parent.IndexOf(selected);
                // Inserting before leaves the selection unchanged, while inserting after moves the
                // selection to the new item.
                if (flag == "B")
                    parent.Insert(ix, exp);
                else {
                    parent.Insert(ix + 1, exp);
                    SelectedStuff.Clear();
                    SelectedStuff.Add(exp);
                }
                // The new item takes the parent of the item at ix; after a "B" insert that item is
                // the new one itself, so its parent is left unchanged.
                exp.parent = parent[ix].parent;
                return;
            }
            foreach(var p in parent) 
                InsertChildExpBeforeOrAfterSelectedExp(p.expItems, selected, exp, flag);            
        }
        /// <summary>
        /// Builds a new experiment of the given type, preferring a copy of the first compatible
        /// experiment below the selection so its settings carry over.
        /// </summary>
        ExpItem CreateNewExperiment(eExpType expType) {
            ExpItem exp = null;
            // The default is a copy of the matching template experiment held by this view model.
            if (expType == eExpType.Cell) exp = ExpUtils.CreateExp(ExpCell);
            if (expType == eExpType.Fuel) exp = ExpUtils.CreateExp(ExpFuel);
            if (expType == eExpType.Press) exp = ExpUtils.CreateExp(ExpPress);
            if (expType == eExpType.FRA) exp = ExpUtils.CreateExp(ExpFRA);
            if (expType == eExpType.PstatLimits) exp = ExpUtils.CreateExp(ExpPstatLimits);
            if (expType == eExpType.PsLimits) exp = ExpUtils.CreateExp(ExpPSLimits);
            if (expType == eExpType.AuxPLC) exp = ExpUtils.CreateExp(ExpAuxPLC);
            if (expType == eExpType.Aux892Limits) exp = ExpUtils.CreateExp(ExpAux892Limits);
            var flat = new ExpListFlat(Experiments);
            ExpItem? s = null;
            if (SelectedStuff.Count > 0) s = SelectedStuff[0];
            ExpItem? ss = null;
            if (s != null)
                ss = flat.FindFirstCompatableBelow(expType, s);
            if (ss != null) {
                // A copy of an existing experiment gets an empty data name and no children, so it
                // does not duplicate the source's file name or nested items.
                exp = ExpUtils.CreateExp(ss);
                if (exp != null) {
                    exp.DataFileH.DataName.Value = "";
                    exp.expItems.Clear();
                }
            }
            // RepeatBegin and InsertBegin never reuse a template or neighbour; they are always
            // built fresh from the type.
            if (expType == eExpType.RepeatBegin) exp = null;
            if (expType == eExpType.InsertBegin) exp = null;
            // Types without a template and no compatible neighbour fall back to creation from the
            // type alone.
            if (exp == null) exp = ExpUtils.CreateExp(expType);
            return exp;
        }
        [RelayCommand]
        private void EditExp() {
            if (SelectedStuff.Count == 0) return;
            ExpItem expSelected = SelectedStuff[0];
            // A copy is taken before the dialog so that cancelling can restore the previous
            // settings, since the dialog edits the selected object in place.
            ExpItem expCopy = ExpUtils.CreateExp(expSelected);
            expSelected.DataFileH.IsNotBaseFileName = !DataStore.BaseDataFileUse;
            var dialogResult = dialogService.ShowDialog(this, expSelected);
            if (expSelected.ExpType == eExpType.ArbControl)
                vwr?.Hide();
            // Only an explicit false restores the copy; a null result is treated as accepted.
            if (dialogResult == false) {
                // The edited object is swapped out of the tree for the untouched copy, which
                // becomes selected.
                FindReplaceSelected(Experiments, expSelected, expCopy);
                SelectedStuff.Add(expCopy);
            }
            else {
                // The refresh makes the list show values changed in place, because editing fields
                // does not alter the collection.
                CollectionViewSource.GetDefaultView(Experiments).Refresh();
                // The setup is marked modified only when the edit changed something compared with
                // the copy.
                if(expSelected.IsModified(expCopy)) DataStore.Modified = true;
            }
            expSelected.DialogResult = false;
            ExpListNeedsFocus = false;
            ExpListNeedsFocus = true;
        }
        /// <summary>
        /// Walks from the end so the removal and insertion at ix do not move items still to be
        /// visited; children are searched before their parent is compared.
        /// </summary>
        void FindReplaceSelected(ObservableCollection<ExpItem> nodes, ExpItem target, ExpItem newData) {
            for (int ix = nodes.Count - 1; ix >= 0; ix--) {
                if (nodes[ix].expItems.Count > 0)
                    FindReplaceSelected(nodes[ix].expItems, target, newData);
                if (nodes[ix] == target) {
                    newData.parent = nodes[ix].parent;
                    // Removing and then inserting at the same index keeps the position and raises
                    // collection change notices the view can see.
                    nodes.Remove(nodes[ix]);
                    nodes.Insert(ix, newData);
                    return;
                }
            }
        }

        void UpdateWindowTitle() {
            if (string.IsNullOrEmpty(DataStore.SetupFile)) {
                Application.Current.MainWindow.Title = DataStore.StationName + " - New Setup";
                return;       
            }
            Application.Current.MainWindow.Title = DataStore.StationName + " - " + Path.GetFileName(DataStore.SetupFile);
        }


        /// <summary>
        /// Runs on each collect tick: copies the latest point and status, updates run state, drains
        /// the queued points into history and graphs, applies alarm actions and refreshes the
        /// readouts.
        /// </summary>
        private void OnCollect(object? sender, EventArgs e) {
            DataParse.CopyFrom(mhp.PointTransfer.Point);
            DataStatus.CopyFrom(mhp.StatusTransfer.Status);
            DataPointCount = DataStatus.StatusPoints;
            DataPointTime = MathUtils.SecToHMS(DataStatus.StatusTimeS);
            DataPointTimeRemaining = MathUtils.SecToHMS(DataStatus.StatusRemainingDurationS);
            DataPointTimeTotal = MathUtils.SecToHMS(DataStatus.StatusTotalDurationS);
            DataStatusMessage = DataStatus.StatusMessage;
            if (IsBackRecording)
                DataPointBackCount = DataStatus.ExpBackPoints.ToString();
            else
                DataPointBackCount = "----";
            DataPointBackTime = MathUtils.SecToHMS(DataStatus.ExpBackTimeS);
            ExperimentsFlatIndex = DataStatus.ExperimentsFlatIndex;
            // A non-negative flat index means the hardware is running that experiment, so the
            // running marker follows it.
            if (ExperimentsFlatIndex >= 0) {
                IsRunning = true;
                SelectedRunning.Clear();
                SelectedRunning.Add(experimentsFlat.ItemAt(ExperimentsFlatIndex));
            }
            else {
                // Once the index drops below zero while the view still shows running, the stop
                // command brings the UI back in line.
                if (IsRunning)
                    StopRunningCommand.Execute(null);
                if (ProcessRunning) {
                    // Durations are recalculated only when idle, using the present E reading and
                    // the FRA settings.
                    SelectedDuration = $"Selected " + MathUtils.SecToHMS(ExpUtils.ExpListDurationS(SelectedStuff, DataParse.DataArray[(int)E_DataType.E], ExpFRA));
                    AllDuration = $"Total " + MathUtils.SecToHMS(ExpUtils.ExpListDurationS(Experiments, DataParse.DataArray[(int)E_DataType.E], ExpFRA));
                }
            }
            CheckAlarms();
            DataPoint p;
            // Each queue is emptied completely on every tick, so graphs catch up even after a gap.
            // Back points go only to graphs in Back mode and Exp points only to graphs in Exp
            // mode; the dot queues use the separate dot path.
            while (mhp.DataQueueBack.TryDequeue(out p)) {
                HBHook.HBAddDataPoint(p, eHistoryBufferType.Back);
                foreach (Window w in GraphWindows) {
                    var g = (BaseGraph)w.Content;
                    if (g.BackVsExpCmb.SItem.Id == E_GraphDataMode.Back) {
                        foreach (BaseGraphData d in g.AllData)
                            d.AddDataPoint(p.DataArray);
                    }
                }
            }
            while (mhp.DataQueueBackDot.TryDequeue(out p)) {
                HBHook.HBAddDataPoint(p, eHistoryBufferType.BackDot);
                foreach (Window w in GraphWindows) {
                    var g = (BaseGraph)w.Content;
                    if (g.BackVsExpCmb.SItem.Id == E_GraphDataMode.Back) {
                        foreach (BaseGraphData d in g.AllData)
                            d.AddDataPointDot(p.DataArray);
                    }
                }
            }
            while (mhp.DataQueueExp.TryDequeue(out p)) {
                HBHook.HBAddDataPoint(p, eHistoryBufferType.Exp);
                foreach (Window w in GraphWindows) {
                    var g = (BaseGraph)w.Content;
                    if (g.BackVsExpCmb.SItem.Id == E_GraphDataMode.Exp) {
                        foreach (BaseGraphData d in g.AllData)
                            d.AddDataPoint(p.DataArray);
                    }
                }
            }
            while (mhp.DataQueueExpDot.TryDequeue(out p)) {
                HBHook.HBAddDataPoint(p, eHistoryBufferType.ExpDot);
                foreach (Window w in GraphWindows) {
                    var g = (BaseGraph)w.Content;
                    if (g.BackVsExpCmb.SItem.Id == E_GraphDataMode.Exp) {
                        foreach (BaseGraphData d in g.AllData)
                            d.AddDataPointDot(p.DataArray);
                    }
                }
            }
            if (ProcessRunning) Meters.UpdateValues(E_DataType.I, E_DataType.E);
            // The readouts for the controlled quantity are not written, so the user's setpoint
            // text stays; the PS branch covers only Potential and Current.
            if (ExpBack.UsePS.Value) {
                switch (ExpBack.PolTypePS.Value) {
                    case E_ControlMode.Potential:
                        ExpBack.PolE.Text = DataParse.CalcString((int)E_DataType.E, DataStore.fmtF);
                        ExpBack.PolEiR.Text = DataParse.CalcString((int)E_DataType.EiR, DataStore.fmtF);
                        ExpBack.PolP.Text = DataParse.CalcString((int)E_DataType.P, DataStore.fmtI);
                        break;
                    case E_ControlMode.Current:
                        ExpBack.PolI.Text = DataParse.CalcString((int)E_DataType.I, DataStore.fmtI);
                        ExpBack.PolEiR.Text = DataParse.CalcString((int)E_DataType.EiR, DataStore.fmtF);
                        ExpBack.PolP.Text = DataParse.CalcString((int)E_DataType.P, DataStore.fmtI);
                        break;
                }
            }
            else {
                switch (ExpBack.PolTypeLD.Value) {
                    case E_ControlMode.Potential:
                        ExpBack.PolE.Text = DataParse.CalcString((int)E_DataType.E, DataStore.fmtF);
                        ExpBack.PolEiR.Text = DataParse.CalcString((int)E_DataType.EiR, DataStore.fmtF);
                        ExpBack.PolP.Text = DataParse.CalcString((int)E_DataType.P, DataStore.fmtI);
                        break;
                    case E_ControlMode.Current:
                        ExpBack.PolI.Text = DataParse.CalcString((int)E_DataType.I, DataStore.fmtI);
                        ExpBack.PolEiR.Text = DataParse.CalcString((int)E_DataType.EiR, DataStore.fmtF);
                        ExpBack.PolP.Text = DataParse.CalcString((int)E_DataType.P, DataStore.fmtI);
                        break;
                    case E_ControlMode.Power:
                        ExpBack.PolI.Text = DataParse.CalcString((int)E_DataType.I, DataStore.fmtI);
                        ExpBack.PolE.Text = DataParse.CalcString((int)E_DataType.E, DataStore.fmtF);
                        ExpBack.PolP.Text = DataParse.CalcString((int)E_DataType.P, DataStore.fmtI);
                        break;
                    case E_ControlMode.Resistance:
                        ExpBack.PolI.Text = DataParse.CalcString((int)E_DataType.I, DataStore.fmtI);
                        ExpBack.PolE.Text = DataParse.CalcString((int)E_DataType.E, DataStore.fmtF);
                        ExpBack.PolEiR.Text = DataParse.CalcString((int)E_DataType.EiR, DataStore.fmtF);
                        break;
                }
            }
            foreach (var d in DPointsDict) {
                DPointsDict[d.Key].StrVal =
                    DataParse.CalcString(Convert.ToInt32(d.Key), d.Value.DataFormat);
            }
            if (DataStatus.AlarmSources != E_AlarmSources.None)
                FC5Utils.LogMessage($"Alarm  Sources: {DataStatus.AlarmSources:G}");
            if (DataStatus.AlarmDigitals != E_AlarmDigitals.None)
                FC5Utils.LogMessage($"Alarm Digitals: {DataStatus.AlarmDigitals:G}");
            if (DataStatus.AlarmActions != E_AlarmActions.None)
                FC5Utils.LogMessage($"Alarm  Actions: {DataStatus.AlarmActions:G}");
            // Each alarm action turns off its own subsystem, and also ends the running experiment
            // when the store asks for that; with several flags set, the end request can be made
            // more than once.
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.Fuel)) {
                FuelStateForce(eFuelOrLoadState.Stop);
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.Load)) {
                LoadStateForce(eFuelOrLoadState.Stop);
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.Press)) {
                PressStateForce(eFuelOrLoadState.Stop);
                // The pressure button is set straight back to Apply instead of waiting for the
                // stopping handshake below.
                PressBtnState = eFuelOrLoadState.Apply;
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.Temp)) {
                // A general temperature alarm unchecks every heater and its F variant before the
                // temperature state is reset.
                TempCtrl.IsAnodeTempChecked =
                    TempCtrl.IsAnodeFTempChecked = false;
                TempCtrl.IsCathodeTempChecked =
                    TempCtrl.IsCathodeFTempChecked = false;
                TempCtrl.IsCellTempChecked =
                    TempCtrl.IsCellFTempChecked = false;
                TempCtrl.IsAuxTempChecked =
                    TempCtrl.IsAuxFTempChecked = false;
                StateResetTemp(null);
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempCell)) {
                TempCtrl.IsCellTempChecked =
                    TempCtrl.IsCellFTempChecked = false;
                StateResetTemp(null);
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempAux)) {
                TempCtrl.IsAuxTempChecked =
                    TempCtrl.IsAuxFTempChecked = false;
                StateResetTemp(null);
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempAnode)) {
                TempCtrl.IsAnodeTempChecked = 
                    TempCtrl.IsAnodeFTempChecked = false;
                StateResetTemp(null);
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.TempCathode)) {
                TempCtrl.IsCathodeTempChecked =
                    TempCtrl.IsCathodeFTempChecked = false;
                StateResetTemp(null);
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            // Not enough anode wetting turns humidification off on both sides, and the changed
            // fuel settings are queued to acquisition.
            if (DataStatus.AlarmSources.HasFlag(E_AlarmSources.AnodeWetInsufficient)) {
                ExpFuel.AnodeMisc.IsWet.Value = false;
                ExpFuel.CathodeMisc.IsWet.Value = false;
                mhp.QueueToAcquire.Enqueue(new qExpFuel(ExpFuel));
            }
            if (DataStatus.AlarmActions.HasFlag(E_AlarmActions.Daqx889_1_W)) {
                if (DataStore.AlarmExperimentAction)
                    ForceImmediateEndOfExperiment();
            }
            AlarmUtils.CheckAlarms(DataStatus, AllAlarms);
            string flowType;
            string fanSpeed;
            double anodePurge = (double)DataParse.DataArray[(int)E_DataType.AnodePurgeLpm];
            double cathodePurge = (double)DataParse.DataArray[(int)E_DataType.CathodePurgeLpm];
            flowType = "No Flow";
            fanSpeed = "off";
            if (anodePurge > 0) {
                flowType = "Purge";
                // More than 0.1 lpm after unit conversion shows the fan as high. For example, 0.2
                // with a factor of 1 gives high and 0.05 gives low.
                fanSpeed = anodePurge * ExpFuel.AnodeGas.unitsTolpm > 0.1 ? "high" : "low";
                if (DataStatus.FuelMode == E_OnOff.On) {
                    if(DataStore.EnableAMG) {
                        // The reading holds which gas manifold entry is in use; it is cast
                        // straight to an array index with no bounds check.
                        var ix = (int)DataParse.DataArray[(int)E_DataType.AnodeWhichAMG];
                        flowType = DataStore.AnodeAMGArray[ix].Name;
                    }
                    else
                        flowType = "Fuel";
                }
            }
            AnodeFanSpeed = fanSpeed;
            AnodeGasName = "A." + flowType;
            flowType = "No Flow";
            fanSpeed = "off";
            if (cathodePurge > 0) {
                flowType = "Purge";
                fanSpeed = cathodePurge * ExpFuel.CathodeGas.unitsTolpm > 0.1 ? "high" : "low";
                if (DataStatus.FuelMode == E_OnOff.On) {
                    if (DataStore.EnableAMG) {
                        var ix = (int)DataParse.DataArray[(int)E_DataType.CathodeWhichAMG];
                        flowType = DataStore.CathodeAMGArray[ix].Name;
                    }
                    else
                        flowType = "Fuel";
                }
            }
            CathodeFanSpeed = fanSpeed;
            CathodeGasName = "C." + flowType;

            // Buttons in Applying or Stopping stay there until the status confirms the new mode,
            // and then show the opposite action.
            if (FuelBtnState == eFuelOrLoadState.Applying && DataStatus.FuelMode == E_OnOff.On)
                FuelBtnState = eFuelOrLoadState.Stop;
            if (FuelBtnState == eFuelOrLoadState.Stopping && DataStatus.FuelMode == E_OnOff.Off)
                FuelBtnState = eFuelOrLoadState.Apply;
            if (LoadBtnState == eFuelOrLoadState.Applying && DataStatus.LoadMode == E_OnOff.On)
                LoadBtnState = eFuelOrLoadState.Stop;
            if (LoadBtnState == eFuelOrLoadState.Stopping && DataStatus.LoadMode == E_OnOff.Off)
                LoadBtnState = eFuelOrLoadState.Apply;
            if (PressBtnState == eFuelOrLoadState.Applying && DataStatus.PressMode == E_OnOff.On)
                PressBtnState = eFuelOrLoadState.Stop;
            if (PressBtnState == eFuelOrLoadState.Stopping && DataStatus.PressMode == E_OnOff.Off)
                PressBtnState = eFuelOrLoadState.Apply;
            TempCtrl.CellTempStr = DataParse.CalcString((int)E_DataType.CellTemp, DataStore.fmtAT);
            TempCtrl.AuxTempStr = DataParse.CalcString((int)E_DataType.AuxTemp, DataStore.fmtAT);
            TempCtrl.FCellTempStr = DataParse.CalcString((int)E_DataType.FCellTemp, DataStore.fmtAT);
            TempCtrl.FAuxTempStr = DataParse.CalcString((int)E_DataType.FAuxTemp, DataStore.fmtAT);
            TempCtrl.AnodeTempStr = DataParse.CalcString((int)E_DataType.AnodeTemp, DataStore.fmtAT);
            TempCtrl.CathodeTempStr = DataParse.CalcString((int)E_DataType.CathodeTemp, DataStore.fmtAT);
            TempCtrl.FAnodeTempStr = DataParse.CalcString((int)E_DataType.FAnodeTemp, DataStore.fmtAT);
            TempCtrl.FCathodeTempStr = DataParse.CalcString((int)E_DataType.FCathodeTemp, DataStore.fmtAT);
        }

        [RelayCommand]
        private void Exit() {
            // Acquisition is told to stop first, and the usage flags are then rebuilt from the
            // current points and meters before the settings are saved.
            mhp.QueueToAcquire.Enqueue(new qTerminate(true));
            // All flags are cleared first so items removed this session are saved as unused.
            for (int ix = 0; ix < DataStore.DataValuesUsed.Length; ix++)
                DataStore.DataValuesUsed[ix] = false;
            foreach (JalteMex.Point p in DPointsDict.Values)
                DataStore.DataValuesUsed[Convert.ToInt32(p.DataType)] = p.IsUsed;
            for (int ix = 0; ix < DataStore.MeterValuesUsed.Length; ix++)
                DataStore.MeterValuesUsed[ix] = false;
            foreach (MeterList.UserMeterItem umi in Meters.AllUserMeters)
                DataStore.MeterValuesUsed[Convert.ToInt32(umi.Id)] = true;
            DataStore.DisplayTimeUnits = TimeUnits;
            DataStore.RecentSetupFiles = RecentSetupFileList.ToList();
            DataStore.SetIni();

            if (myWindow != null) {
                // The closing confirmation is removed first so that this close does not ask the
                // user again.
                myWindow.Closing -= WindowClosingConfirm;
                myWindow.Close();           
            }
            // Graph windows close from the end because closing may take them out of the
            // collection.
            for (int ix = GraphWindows.Count - 1; ix >= 0; ix--)
                GraphWindows[ix].Close();
            ZViewIPC.CloseShares(DataStore.zView);

        }
    }

}
