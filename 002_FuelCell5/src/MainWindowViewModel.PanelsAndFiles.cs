/*
 * Handles the main window's commands for the hardware, the point and meter choices, and the setup
 * files. The device commands change a button state first (Apply becomes Applying, Stop becomes
 * Stopping) and put the matching message on acquire.QueueToAcquire for the acquisition side to act
 * on. Each Force method sets a state and then runs the matching command as if the button had been
 * pressed. The file commands read or write through ExpUtils. HandleDisplayFcChanged or
 * DefGraphAndDataCollection then rebuild the window geometry, graph windows and selection, and the
 * recent-file list keeps the newest name at index 0.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Microsoft.Win32;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MvvmDialogs;

using JalteMex;
using JalteMex.Param;
using JalteMex.DialogLib.ViewModels;

using FuelCell5.Models;
using FuelCell5.ViewModels;

using System.Windows;
using JalteMex.Utils;

using Point = JalteMex.Point;

namespace FuelCell5
{
    public partial class MainWindowViewModel : ObservableObject
    {
        #region COMMANDs

        [RelayCommand]
        private void MeterSetup()
        {
            // The same orderSelect instance is shown each time, so whatever the dialog leaves in
            // its lists carries over to the next showing.
            OrderSelect_DVM vm = orderSelect;
            // Copies are taken before the dialog so that a cancel can put both lists back as they
            // were.
            List<Point> origAvailUnused = new List<Point>(vm.Available);
            List<Point> origSel         = new List<Point>(vm.Selected);
            bool? ret = dialogService.ShowDialog(this, vm);
            if (ret ?? false)
            {
                // On OK the meters are rebuilt in the order of the dialog's Selected list.
                Meters.Clear();
                foreach (Point p in vm.Selected)
                    Meters.AddMeter(p);
            }
            else
            {
                vm.Available = new ObservableCollection<Point>(origAvailUnused);
                vm.Selected = new ObservableCollection<Point>(origSel);
            }
            // Reset so that the next showing of this same instance starts from false.
            vm.DialogResult = false;
        }

        [RelayCommand]
        private void PointUsedChanged(object sender)
        {
            // Only a Point sender, from a grid double click, goes on to the per-point notices
            // below. Any other sender only resends the used list.
            bool fromGrid = sender is Point;
            Point pDblClick = sender as Point;

            List<Point> pointsUsed = new List<Point>();
            // On a test bench every point is sent. Otherwise only points with IsUsed set are sent.
            foreach (Point p in DPoints)
                if (instrInfoOptions.TestBench || p.IsUsed)
                    pointsUsed.Add(p);

            // The list is queued on every call, before the check of the sender.
            acquire.QueueToAcquire.Enqueue(new qPointsUsed(pointsUsed));

            if (!fromGrid)
                return;

            PointUsed_Changed(pDblClick);

            foreach (Window w in Graphs)
            {
                // Graph windows with no content are skipped.
                if (w.Content == null)
                    continue;

                (w.Content as BaseGraph).PointChanged(pDblClick);
            }
        }

        /// <summary>
        /// For example, FuelStateForce(Apply) ends with the button at Applying and a fuel On
        /// message queued.
        /// </summary>
        public void FuelStateForce(eFuelOrLoadState state)
        {
            FuelBtnState = state;
            BtnStateFuelApply_Command();
        }
        /// <summary>
        /// Only Apply and Stop act: Apply becomes Applying with fuel On, and Stop becomes Stopping
        /// with fuel Off. Applying, Stopping or no state leave the button unchanged and send
        /// nothing.
        /// </summary>
        [RelayCommand]
        private void BtnStateFuelApply_Command()
        {
            if (FuelBtnState == eFuelOrLoadState.Apply)
            {
                FuelBtnState = eFuelOrLoadState.Applying;
                acquire.QueueToAcquire.Enqueue(new qFuelMode(E_OnOff.On));
                return;
            }

            // The state is nullable, so a null state is compared as the enum's default value.
            if (FuelBtnState.GetValueOrDefault() == eFuelOrLoadState.Stop)
            {
                FuelBtnState = eFuelOrLoadState.Stopping;
                acquire.QueueToAcquire.Enqueue(new qFuelMode(E_OnOff.Off));
                // Unless the load button sits at Apply, the load is forced to Stop and its command
                // is run. That queues a load Off right after the fuel Off.
                if (LoadBtnState != eFuelOrLoadState.Apply)
                {
                    LoadBtnState = eFuelOrLoadState.Stop;
                    BtnStateLoadApply_Command();
                }
            }
        }

        public void LoadStateForce(eFuelOrLoadState state)
        {
            LoadBtnState = state;
            BtnStateLoadApply_Command();
        }
        /// <summary>
        /// Load can only be applied while the fuel button shows Stop. For example, with fuel still
        /// at Apply or Applying, the message is shown and nothing changes.
        /// </summary>
        [RelayCommand]
        private void BtnStateLoadApply_Command()
        {
            if (LoadBtnState == eFuelOrLoadState.Apply)
            {
                if (FuelBtnState.GetValueOrDefault() != eFuelOrLoadState.Stop)
                {
                    MessageBox.Show("Apply Fuel before Load", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                LoadBtnState = eFuelOrLoadState.Applying;
                acquire.QueueToAcquire.Enqueue(new qLoadMode(E_OnOff.On));
                return;
            }

            // Stopping the load has no fuel condition and always goes to Stopping with load Off.
            if (LoadBtnState.GetValueOrDefault() == eFuelOrLoadState.Stop)
            {
                LoadBtnState = eFuelOrLoadState.Stopping;
                acquire.QueueToAcquire.Enqueue(new qLoadMode(E_OnOff.Off));
            }
        }

        public void PressStateForce(eFuelOrLoadState state)
        {
            PressBtnState = state;
            BtnStatePress_Command();
        }
        [RelayCommand]
        private void BtnStatePress_Command()
        {
            // Applying pressure has no precondition, unlike load.
            if (PressBtnState == eFuelOrLoadState.Apply)
            {
                PressBtnState = eFuelOrLoadState.Applying;
                acquire.QueueToAcquire.Enqueue(new qPressMode(E_OnOff.On));
                return;
            }

            if (PressBtnState.GetValueOrDefault() == eFuelOrLoadState.Stop)
            {
                // DataArray entries 52 and 53 are the values the message reports as humidifier
                // temperatures. If either is above 95, the button stays at Stop and nothing is
                // sent.
                if (_dp.DataArray[52] > 95
                 || _dp.DataArray[53] > 95)
                {
                    MessageBox.Show("Humidifier Temperature >95 C. Pressure cannot be removed", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                PressBtnState = eFuelOrLoadState.Stopping;
                acquire.QueueToAcquire.Enqueue(new qPressMode(E_OnOff.Off));
            }
        }

        /// <summary>
        /// Lets other code put any message on the same acquisition queue the commands use.
        /// </summary>
        public void SendMsgQueue(qBaseClass m)
        {
            acquire.QueueToAcquire.Enqueue(m);
        }

        /// <summary>
        /// The default enum value maps to 0 and any other state to 1. Because the command then
        /// flips the value, a default state ends with control started and the button at 1. Any
        /// other state ends with every mode sent Off and the button at 0.
        /// </summary>
        public void TempStateForce(eFuelOrLoadState state)
        {
            if (state == default(eFuelOrLoadState))
                TempCtrlBtnState = 0;
            else
                TempCtrlBtnState = 1;

            TempCtrlBtnState_Cmd();            
        }
        [RelayCommand]
        private void TempCtrlBtnState_Cmd()
        {
            // The stop branch sets all eight modes Off itself, so no field of this fresh instance
            // is left as created.
            TempModesClass m = new TempModesClass();

            // The button value is the current state, and a press flips it. Starting copies each
            // enable flag from the setup into its checkbox and sends each mode as its checkbox
            // shows it. Stopping clears every checkbox and sends OFF for all.
            if (TempCtrlBtnState == 0)
            {
                // We want to Start control
                TempCtrlBtnState = 1;
                // Anode and cathode checkboxes take their enable flags from ExpFuel. Cell and aux
                // take theirs from TempCtrl itself.
                TempCtrl.IsAnodeTempChecked = ExpFuel.AnodeMisc.EnableTemp;
                TempCtrl.IsAnodeFTempChecked = ExpFuel.AnodeMisc.EnableFTemp;

                TempCtrl.IsCathodeTempChecked = ExpFuel.CathodeMisc.EnableTemp;
                TempCtrl.IsCathodeFTempChecked = ExpFuel.CathodeMisc.EnableFTemp;

                TempCtrl.IsCellTempChecked = TempCtrl.EnableCellTemp;
                TempCtrl.IsCellFTempChecked = TempCtrl.EnableFCellTemp;

                TempCtrl.IsAuxTempChecked = TempCtrl.EnableAuxTemp;
                TempCtrl.IsAuxFTempChecked = TempCtrl.EnableFAuxTemp;

                // The modes are read back from the checkboxes just set, so the message matches
                // what the panel shows.
                m = CheckedTempModes();
            }
            else
            {
                TempCtrlBtnState = 0;
                TempCtrl.IsAnodeFTempChecked = TempCtrl.IsAnodeTempChecked = false;
                TempCtrl.IsCathodeFTempChecked = TempCtrl.IsCathodeTempChecked = false;
                TempCtrl.IsCellFTempChecked = TempCtrl.IsCellTempChecked = false;
                TempCtrl.IsAuxFTempChecked = TempCtrl.IsAuxTempChecked = false;

                m.FAnodeMode = m.AnodeMode = m.FCathodeMode = m.CathodeMode = E_OnOff.Off;
                m.FCellMode = m.CellMode = E_OnOff.Off;
                m.FAuxMode = m.AuxMode = E_OnOff.Off;
            }

            // Queued in both branches, so every press sends a full set of eight modes.
            acquire.QueueToAcquire.Enqueue(new qTempMode(m));
        }

        [RelayCommand]
        private void DisplayTimeUnitsChanged()
        {
            // Nothing is stored or sent to the graphs when the units are unchanged.
            if (instrInfoOptions.DisplayTimeUnits == this.TimeUnits)
                return;

            instrInfoOptions.DisplayTimeUnits = this.TimeUnits;

            // Each graph window's content is cast to BaseGraph and told the new units.
            foreach (Window w in Graphs)
                ((BaseGraph)w.Content).TimeUnitsChanged(TimeUnits);
        }

        /// <summary>The eight temperature modes as their checkboxes show them.</summary>
        private TempModesClass CheckedTempModes() =>
            new TempModesClass
            {
                AnodeMode = TempCtrl.IsAnodeTempChecked ? E_OnOff.On : E_OnOff.Off,
                FAnodeMode = TempCtrl.IsAnodeFTempChecked ? E_OnOff.On : E_OnOff.Off,
                CathodeMode = TempCtrl.IsCathodeTempChecked ? E_OnOff.On : E_OnOff.Off,
                FCathodeMode = TempCtrl.IsCathodeFTempChecked ? E_OnOff.On : E_OnOff.Off,
                CellMode = TempCtrl.IsCellTempChecked ? E_OnOff.On : E_OnOff.Off,
                FCellMode = TempCtrl.IsCellFTempChecked ? E_OnOff.On : E_OnOff.Off,
                AuxMode = TempCtrl.IsAuxTempChecked ? E_OnOff.On : E_OnOff.Off,
                FAuxMode = TempCtrl.IsAuxFTempChecked ? E_OnOff.On : E_OnOff.Off
            };

        [RelayCommand]
        private void TempCtrlChanged(object o)
        {
            TempModesClass m = CheckedTempModes();

            // The button shows 1 while any of the eight modes is On. For example, with only the
            // cell F checkbox set it is 1. Clearing that last box sets it to 0, so the next press
            // of the button starts control again.
            TempCtrlBtnState =
               (m.AnodeMode == E_OnOff.On ||
                m.FAnodeMode == E_OnOff.On ||
                m.CathodeMode == E_OnOff.On ||
                m.FCathodeMode == E_OnOff.On ||
                m.CellMode == E_OnOff.On ||
                m.FCellMode == E_OnOff.On ||
                m.AuxMode == E_OnOff.On ||
                m.FAuxMode == E_OnOff.On)
                ? 1 : 0;

            acquire.QueueToAcquire.Enqueue(new qTempMode(m));
        }

        [RelayCommand]
        private void ShowReminder()
        {
            Reminder_DVM vm = new Reminder_DVM();

            // The dialog's answer only resets its DialogResult.
            if (dialogService.ShowDialog(this, vm) ?? false)
            {
                vm.DialogResult = false;
            }

            // Acquisition and the update timer start whichever way the reminder dialog was closed.
            acquire.StartAcquire();
            UpdateTimer.Start();
        }

        [RelayCommand]
        private void NewFile()
        {
            // Clear the Collection containing all Experiments
            // and the selected ones that we were working with
            Experiments.Clear();
            SelectedStuff.Clear();

            // An empty setup file makes a later Save go to SaveAs.
            instrInfoOptions.SetupFile = "";
            UpdateWindowTitle();

            // Existing graph windows are kept, because the default graph is only built when Graphs
            // is empty.
            DefGraphAndDataCollection();
        }

        [RelayCommand]
        private void OpenFile()
        {
            // Yes saves through SaveAs first, No discards the changes, and Cancel leaves before
            // any file dialog.
            if (instrInfoOptions.Modified)
            {
                MessageBoxResult mRes = MessageBox.Show("Save changes?", "Experiment Setup has changed!", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (mRes == MessageBoxResult.Yes)
                    SaveAs();
                else if (mRes == MessageBoxResult.Cancel)
                    return;
            }

            // Configure open file dialog box
            OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "FC files (*.fc3,*.fc5)|*.fc3;*.fc5|All files (*.*)|*.*",
                FileName = Path.GetFileName(instrInfoOptions.SetupFile),
                InitialDirectory = instrInfoOptions.SetupFileDir
            };

            // Show open file dialog box and process the results
            if (dlg.ShowDialog() == true)
            {
                string fn = dlg.FileName;

                // ReadFC fills Experiments, Graphs and DPoints from the chosen file.
                ExpUtils.ReadFC(fn, Experiments, Graphs, DPoints);

                instrInfoOptions.Modified = false;
                instrInfoOptions.SetupFile = fn;
                // When the name has no directory part, the current directory is stored instead.
                instrInfoOptions.SetupFileDir = Path.GetDirectoryName(fn) ?? Directory.GetCurrentDirectory();

                HandleDisplayFcChanged();

                // Any earlier entry is removed before the insert, so a name appears once. For
                // example, [a, b, c] with c opened becomes [c, a, b].
                int idx = RecentSetupFileList.IndexOf(fn);
                if (idx != -1)
                    RecentSetupFileList.RemoveAt(idx);

                RecentSetupFileList.Insert(0, fn);
            }
        }
        
        private void HandleDisplayFcChanged()
        {
            // Restore the Main Window Pos/Size
            Application.Current.MainWindow.Left   = instrInfoOptions.MainLeft;
            // The geometry comes from instrInfoOptions as it stands after the read.
            Application.Current.MainWindow.Top    = instrInfoOptions.MainTop;
            Application.Current.MainWindow.Width  = instrInfoOptions.MainWidth;
            Application.Current.MainWindow.Height = instrInfoOptions.MainHeight;

            // Update the window titles just to be sure that they are correct
            UpdateWindowTitle();

            _graphNumbers.Clear();
            int i = 0;
            foreach (Window w in Graphs)
            {
                // Removing before adding keeps exactly one GraphClosing handler per window, even
                // when this runs again on windows already wired.
                w.Closing -= GraphClosing;
                w.Closing += GraphClosing;

                // update window name  "Graph #"
                BaseGraph tWindowClass = (BaseGraph)w.Content;
                // Graphs are renumbered from 1 in collection order. For example, three windows
                // become "Graph 1" to "Graph 3", and _graphNumbers is rebuilt to match.
                tWindowClass.GraphNumber = $"Graph {++i}";
                w.Title = $"{tWindowClass.GraphNumber}: {tWindowClass.GraphType}";
                _graphNumbers.Add(tWindowClass.GraphNumber);
            }

            // Only legacy .fc3 setups get the default graph, and only when the read produced no
            // graph windows.
            if (instrInfoOptions.SetupFile.ToLower().EndsWith(".fc3"))
                DefGraphAndDataCollection();

            // The selection always restarts with the first experiment, or stays empty when there
            // is none.
            SelectedStuff.Clear();
            if (Experiments.Count > 0)
                SelectedStuff.Add(Experiments[0]);

            // The Base Data File needs to be updated
            BaseDataFileName.Path = Path.GetDirectoryName(instrInfoOptions.BaseDataFile) ?? Directory.GetCurrentDirectory();
            // Name, use flag and run number are refreshed together with Path from the options just
            // read.
            BaseDataFileName.Name = Path.GetFileName(instrInfoOptions.BaseDataFile);
            BaseDataFileName.UseBase = instrInfoOptions.BaseDataFileUse;
            RunNumber = instrInfoOptions.BaseDataFileRunNo;
        }

        /// <summary>
        /// We are trying to make a new Graph with the 1st plot from legacy FC3 file
        /// </summary>
        private void DefGraphAndDataCollection()
        {
            // Returns at once when any graph window exists, so this only ever builds the first
            // one.
            if (Graphs.Count > 0)
                return;

            // a place to hold the default 2nd plot (if available)
            List<Enum> pValues = new List<Enum>();

            // Create the graph window
            GraphVsTime_DVM pvm = new JalteMex.DialogLib.ViewModels.GraphVsTime_DVM(DPoints, instrInfo.historyBuffer, dialogService, instrInfoOptions.GraphBufferSize, E_DataType.Count);
            // The new graph gets the current display units before any plot is added.
            pvm.TimeUnitsChanged(TimeUnits);

            // Build the collection holding both plots
            // 2nd choice for collection values
            //      I else Icm
            //      E else ECell
            ParamC_CB ytItems = pvm.VsTime;
            bool bI = false, bIcm = false, bE = false, bECell = false;
            foreach (JalteMex.Param.ParamC_CB.Item pItem in ytItems.Items)
            {
                if ((E_DataType)pItem.Id == E_DataType.I) bI = true;
                if ((E_DataType)pItem.Id == E_DataType.Icm) bIcm = true;
                if ((E_DataType)pItem.Id == E_DataType.E) bE = true;
                if ((E_DataType)pItem.Id == E_DataType.ECell) bECell = true;
            }
            if (bI) pValues.Add(E_DataType.I); else if (bIcm) pValues.Add(E_DataType.Icm);
            if (bE) pValues.Add(E_DataType.E); else if (bECell) pValues.Add(E_DataType.ECell);

            // add 2nd plot if found and enabled
            pvm.AddPointPlots(pValues);


            // Now resize and place the main window
            Application.Current.MainWindow.Left    = instrInfoOptions.MainLeft;
            Application.Current.MainWindow.Top     = instrInfoOptions.MainTop;
            Application.Current.MainWindow.Width   = instrInfoOptions.MainWidth;
            Application.Current.MainWindow.Height  = instrInfoOptions.MainHeight;

            UpdateWindowTitle();

            // and the 1st graph window
            pvm.GraphNumber = "Graph 1";
            // The window takes the stored graph geometry and the title "Graph 1: vsTime". It is
            // shown before being added to Graphs.
            Window gw = new Window
            {
                Left = instrInfoOptions.GraphLeft,
                Top = instrInfoOptions.GraphTop,
                Width = instrInfoOptions.GraphWidth,
                Height = instrInfoOptions.GraphHeight,
                Content = pvm,
                Title = pvm.GraphNumber + ": vsTime"
            };
            gw.Show();

            Graphs.Add(gw);
        }

        [RelayCommand]
        private void Save()
        {
            // The window's double values are truncated to int when stored.
            instrInfoOptions.MainLeft = (int)Application.Current.MainWindow.Left;
            instrInfoOptions.MainTop = (int)Application.Current.MainWindow.Top;
            instrInfoOptions.MainWidth = (int)Application.Current.MainWindow.Width;
            instrInfoOptions.MainHeight = (int)Application.Current.MainWindow.Height;
            instrInfoOptions.MainMaximized = Application.Current.MainWindow.WindowState == WindowState.Maximized;

            instrInfoOptions.BaseDataFileRunNo = RunNumber;

            // A legacy .fc3 name is switched to .fc5 in any letter case, so the write below goes
            // to the .fc5 name. For example, run.fc3 becomes run.fc5.
            if (Path.GetExtension(instrInfoOptions.SetupFile).ToLower() == ".fc3")
                 instrInfoOptions.SetupFile = Path.ChangeExtension(instrInfoOptions.SetupFile, ".fc5");

            string fn = instrInfoOptions.SetupFile;

            // Writes directly only to a file that already exists. After a switch from .fc3, or
            // with an empty setup file, this usually ends in SaveAs asking for a name.
            if (File.Exists(fn))
            {
                ExpUtils.WriteFC(fn, Experiments, Graphs);

                instrInfoOptions.Modified = false;
            }
            else
                SaveAs();
            
            UpdateWindowTitle();
        }

        /// <summary>
        /// The following is called when the user selects the File>Open File>[File1..10]
        /// from the Main Window menu. It first prompts with a messagebox if the data has
        /// changed since last saved. If not, the file is retreived from the recent file list
        /// and displayed.
        /// </summary>
        /// <param name="o">This holds the File (FileName & Path) to attempt to open</param>
        [RelayCommand]
        private void OpenRecentFile(object o)
        {
            // The command parameter must be the file name string, the same text the recent list
            // holds.
            string filename = (string)o;
            // The index is looked up before any save prompt, so it refers to the list as it was
            // when the menu entry was chosen.
            int idx = RecentSetupFileList.IndexOf(filename);

            if (instrInfoOptions.Modified)
            {
                MessageBoxResult mRes = MessageBox.Show("Save changes?", "Experiment Setup has changed!", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (mRes == MessageBoxResult.Yes)
                    SaveAs();
                else if (mRes == MessageBoxResult.Cancel)
                    return;
            }

            // A missing file can be dropped from the recent list, and nothing is read.
            if (!File.Exists(filename))
            {
                string temp = "\t'" + filename + "'\ncould not be opened - it may have been moved or deleted.\n"
                                + "Would you like to remove it from the Recently Used list?";
                if (MessageBox.Show(temp, "Error Loading File", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                    RecentSetupFileList.RemoveAt(idx);
                return;
            }

            // Index 0 is already at the front, so only later entries are moved.
            if (idx > 0)
            {
                RecentSetupFileList.RemoveAt(idx);
                RecentSetupFileList.Insert(0, filename);
            }

            // The rest matches OpenFile after its dialog, except that the recent list was updated
            // before the read.
            ExpUtils.ReadFC(filename, Experiments, Graphs, DPoints);

            instrInfoOptions.Modified = false;
            instrInfoOptions.SetupFile = filename;
            instrInfoOptions.SetupFileDir = Path.GetDirectoryName(filename) ?? Directory.GetCurrentDirectory();

            HandleDisplayFcChanged();
        }

        [RelayCommand]
        private void SaveAs()
        {
            instrInfoOptions.MainLeft = (int)Application.Current.MainWindow.Left;
            instrInfoOptions.MainTop = (int)Application.Current.MainWindow.Top;
            instrInfoOptions.MainWidth = (int)Application.Current.MainWindow.Width;
            instrInfoOptions.MainHeight = (int)Application.Current.MainWindow.Height;
            // The main window's geometry is stored before the write, as in Save.
            instrInfoOptions.MainMaximized = Application.Current.MainWindow.WindowState == WindowState.Maximized;

            if (Path.GetExtension(instrInfoOptions.SetupFile).ToLower() == ".fc3")
                 instrInfoOptions.SetupFile = Path.ChangeExtension(instrInfoOptions.SetupFile, ".fc5");

            // Get the path that the file was opened from and its file name.
            string dir = Path.GetDirectoryName(instrInfoOptions.SetupFile) ?? string.Empty;
            string file = Path.GetFileName(instrInfoOptions.SetupFile) ?? string.Empty;

            if (dir == "")
                dir = instrInfoOptions.SetupFileDir;

            // Prepare the save file dialog box
            SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "FC files (*.fc5)|*.fc5|All files (*.*)|*.*",
                FileName = file,
                InitialDirectory = dir
            };

            // Nothing is written or changed unless the dialog returns true.
            if (dlg.ShowDialog() == true)
            {
                string fn = dlg.FileName;

                ExpUtils.WriteFC(fn, Experiments, Graphs);

                instrInfoOptions.Modified = false;
                instrInfoOptions.SetupFile = fn;
                instrInfoOptions.SetupFileDir = Path.GetDirectoryName(fn) ?? Directory.GetCurrentDirectory();

                UpdateWindowTitle();

                // The saved name moves to the front with no duplicate, as in OpenFile.
                int idx = RecentSetupFileList.IndexOf(fn);
                if (idx != -1)
                    RecentSetupFileList.RemoveAt(idx);

                RecentSetupFileList.Insert(0, fn);
            }
        }

        [RelayCommand]
        private void BaseDataFileSetup()
        {
            // fv is the shared BaseDataFileName instance and is loaded from the options before the
            // dialog. After a cancel it still shows those values.
            BaseDataFile_DVM fv = BaseDataFileName;
            fv.UseBase = instrInfoOptions.BaseDataFileUse;
            fv.Path = Path.GetDirectoryName(instrInfoOptions.BaseDataFile) ?? Directory.GetCurrentDirectory();
            fv.Name = Path.GetFileName(instrInfoOptions.BaseDataFile) ?? string.Empty;

            // A second instance is built from the values as loaded, so IsModified can compare the
            // dialog's result against them.
            BaseDataFile_DVM fvOrig = new BaseDataFile_DVM(BaseDataFileName);

            bool? ret = dialogService.ShowDialog(this, fv);
            if (ret ?? false)
            {
                instrInfoOptions.BaseDataFileUse = fv.UseBase;
                // The path and trimmed name are joined with the platform separator. For example,
                // path "data" and name " run " give "data" plus the separator plus "run".
                string filename = $"{fv.Path}{Path.DirectorySeparatorChar}{fv.Name.Trim()}";

                // Choosing a different file restarts the run number at 1. The same file keeps its
                // count.
                if (filename != instrInfoOptions.BaseDataFile)
                    instrInfoOptions.BaseDataFileRunNo = 1;

                RunNumber = instrInfoOptions.BaseDataFileRunNo;
                instrInfoOptions.BaseDataFile = filename;

                // Or-assignment keeps an earlier Modified flag set even when this dialog changed
                // nothing.
                instrInfoOptions.Modified |= fv.IsModified(fvOrig);
                fv.DialogResult = false;
                // The flat list is rebuilt from Experiments before the names are reformatted, so
                // it reflects the current experiments.
                experimentsFlat = new ExpListFlat(Experiments);

                experimentsFlat.ReformatFileNames();
            }
        }

        [RelayCommand]
        private void SearchReplaceFileNames()
        {
            bool onlySelectedRows = false;
            bool eitherCase       = false;

            // With no row selected, or only one, the flag is set and the replace covers every row,
            // unless the dialog's HighlightedOnly option keeps it to the selected rows. With two or
            // more, the flag is left false and the replace keeps to the selected rows.
            if (SelectedStuff.Count <= 1)
                onlySelectedRows = true;

            // display a form where the user can specify the search and replace text
            SearchReplace_DVM vm = new SearchReplace_DVM();
            bool? ret = dialogService.ShowDialog(this, vm);
            if (ret ?? false)
            {
                // Every instance in a name is replaced.
                eitherCase = true;
                // The value returned is shown as the number of names replaced.
                int noCounted = ExpUtils.ReplaceFileNameSelected(Experiments, SelectedStuff, vm.OldText.Value, vm.NewText.Value, onlySelectedRows && !vm.HighlightedOnly, eitherCase);
                // The grid view is refreshed only when something was replaced.
                if (noCounted > 0)
                    System.Windows.Data.CollectionViewSource.GetDefaultView(Experiments).Refresh();

                // The result box is shown even when the count is 0.
                string strResult = $"{noCounted} Data File Names Replaced";                
                string strTitle = "Result";
                MsgUtils.InfoBox(ref strResult, ref strTitle);
            }
        }

        /// <summary>
        /// Bound as a command, but the body is empty, so running it has no effect.
        /// </summary>
        [RelayCommand]
        private void Test(object o)
        {
        }

        #endregion
    }
}
