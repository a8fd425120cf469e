/*
 * Runs the main window's menu and toolbar commands: it guards application exit, starts and stops
 * experiment runs, opens graph, alarm-log and control-file viewer windows, and edits the
 * experiment tree. Run control and device settings go to acquisition as messages enqueued on
 * acquire.QueueToAcquire. Hardware is never touched here directly. Graph windows are tracked in
 * Graphs and their "Graph n" labels in _graphNumbers, and GraphClosing keeps the two in step.
 * Edits to the experiment list set instrInfoOptions.Modified, which WindowClosing later reads to
 * offer a save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.DragNDrop;
using FuelCell5.Models;
using JalteMex.DialogLib.ViewModels;
using JalteMex.Utils;
using Microsoft.Win32;
using MvvmDialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using FuelCell5.ViewModels;
using JalteMex;
using Point = JalteMex.Point;

namespace FuelCell5;

public partial class MainWindowViewModel : ObservableObject
{
	/// <summary>
	/// The checks run in a fixed order: fuel or load on, experiments running, temperature control
	/// on, pressure on. The first that holds shows a message and cancels the close. After that, a
	/// modified setup offers Yes/No/Cancel, and an unmodified one asks for confirmation. If every
	/// check passes, the viewer window is closed.
	/// </summary>
	[RelayCommand]
	void WindowClosing(CancelEventArgs e)
	{
		if (E_OnOff.On == GUI_DataStatus.LoadMode || E_OnOff.On == GUI_DataStatus.FuelMode)
		{
			String capt = "Stop Fuel and Load before exiting FuelCell.";
			String title = "Closing Application";
			MsgUtils.InfoBox(ref capt, ref title);
			e.Cancel = true;
			return;
		}
		if (IsRunning)
		{
			String capt = "Stop Experiments before exiting FuelCell.";
			String title = "Closing Application";
			MsgUtils.InfoBox(ref capt, ref title);
			e.Cancel = true;
			return;
		}
		// A TempCtrlBtnState of 1 is the state this check treats as temperatures still being
		// controlled.
		if (1 == TempCtrlBtnState)
		{
			String capt = "Stop All Temperatures before exiting the FuelCell Program";
			String title = "Temperature Controls";
			MsgUtils.InfoBox(ref capt, ref title);
			e.Cancel = true;
			return;
		}
		if (E_OnOff.On == GUI_DataStatus.PressMode)
		{
			String capt = "Stop Pressure before exiting the FuelCell Program";
			String title = "Closing Application";
			MsgUtils.InfoBox(ref capt, ref title);
			e.Cancel = true;
			return;
		}
		if (instrInfoOptions.Modified)
		{
			MessageBoxResult result = MessageBox.Show("Experiment Setup has changed. Save file before closing?", "Closing Application", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
			if (result == MessageBoxResult.Yes)
				Save();
			// No falls through to closing without a save, and Yes saves first and then closes.
			// Only Cancel keeps the application open.
			if (result == MessageBoxResult.Cancel)
			{
				e.Cancel = true;
				return;
			}
		}
		else
		{
			MessageBoxResult response = MessageBox.Show("Are you sure?", "Closing Application", MessageBoxButton.YesNo, MessageBoxImage.Warning);
			if (MessageBoxResult.No == response)
			{
				e.Cancel = true;
				return;
			}
		}
		// vwr stays null until ViewFcc has made the viewer, hence the null-conditional call.
		vwr?.Close();
	}

	/// <summary>The main window, whose close WindowClosingConfirm asks about.</summary>
	Window myWindow;

	/// <summary>
	/// Asks through WindowClosing; when the close may go on, Exit (queued after this handler, as a
	/// window can't be closed again from its own Closing) stops acquisition, saves the settings and
	/// closes the main window without asking again.
	/// </summary>
	void WindowClosingConfirm(object? sender, CancelEventArgs e)
	{
		WindowClosing(e);
		if (e.Cancel)
			return;
		// This close is always cancelled here. The real close comes later from the queued Exit.
		e.Cancel = true;
		myWindow.Dispatcher.BeginInvoke(new Action(Exit));
	}

	/// <summary>
	/// Everything is selected and then run through RunCommand, so a full run passes the same checks
	/// as a run of a selection.
	/// </summary>
	[RelayCommand]
	void RunAll()
	{
		SelectedStuff.Clear();
		ExpUtils.SelectAll(Experiments, SelectedStuff);
		RunCommand();
	}

	[RelayCommand]
	void RunCommand()
	{
		// While the load button still offers Apply, no load is on, and the user must agree to run
		// without one.
		if (LoadBtnState == eFuelOrLoadState.Apply)
			if (MessageBoxResult.No == MessageBox.Show("Load is OFF, continue?", "No Load Applied", MessageBoxButton.YesNo, MessageBoxImage.Warning))
				return;
		ObservableCollection<ExpItem> itemsSelected = ExpUtils.DeepCopySelected(Experiments, SelectedStuff);
		ExperimentsRunning.Clear();
		// Step types that need the power supply. Every other type counts as a load or pstat step
		// in the check below.
		HashSet<eExpType> psExperiments = new HashSet<eExpType>() { eExpType.PsConstC, eExpType.PsScanC, eExpType.PsConstV, eExpType.PsScanV, eExpType.PsOCP, eExpType.PsLimits };
		foreach (ExpItem item in itemsSelected)
			ExperimentsRunning.Add(item);

		// With the power relay option off, the background cell mode allows only one kind of step.
		// UsePS true allows only the types above, and false allows only the others. The first step
		// of the wrong kind shows a message and stops the run. For example, with UsePS true, the
		// list PsConstC, PsScanV, then a type outside the set is rejected at the third item. Only
		// the top-level items of ExperimentsRunning are looked at.
		if (!instrInfoOptions.EnablePSPowerRelay)
		{
			foreach (ExpItem item in ExperimentsRunning)
			{
				if (ExpBack.UsePS.Value)
				{
					if (!psExperiments.Contains(item.ExpType))
					{
						MessageBox.Show("Background Cell Mode is 'Power Supply'. Load and Pstat steps cannot be used.", "Invalid steps",
					   MessageBoxButton.OK, MessageBoxImage.Information);
						return;
					}
				}
				else
				{
					if (psExperiments.Contains(item.ExpType))
					{
						MessageBox.Show("Background Cell Mode is 'Load'. Power Supply steps cannot be used.", "Invalid steps",
					   MessageBoxButton.OK, MessageBoxImage.Information);
						return;
					}
				}
			}
		} // if ! PS Power Relay

		SelectedRunning.Clear();
		// The flattened list is validated only against the points whose IsUsed is set.
		experimentsFlat = new ExpListFlat(ExperimentsRunning);
		List<Point> pointsInUse = new List<Point>();
		foreach (Point pt in DPoints)
			if (pt.IsUsed)
				pointsInUse.Add(pt);
		// sometimes extra files are saved and the run number jumps.  
		// But this ensures that it will read the file for run 1 etc.
		instrInfoOptions.BaseDataFileRunNo = RunNumber;
		if (!experimentsFlat.ValidateExperiments(pointsInUse))
			return;
		// RunNumber takes back whatever value ValidateExperiments left in BaseDataFileRunNo.
		RunNumber = instrInfoOptions.BaseDataFileRunNo;
		// Acquisition gets its own List built from ExperimentsRunning. Both experiment history
		// buffers are then emptied, so graphs start with this run's data.
		acquire.QueueToAcquire.Enqueue(new qExperiments(ExperimentsRunning.ToList<ExpItem>()));
		instrInfo.HBClear(eHistoryBufferType.Exp);
		instrInfo.HBClear(eHistoryBufferType.ExpDot);
	}


	[RelayCommand]
	void StopCommand()
	{
		// IsRunning drops at once on the UI side, while acquisition leaves the list only when it
		// takes the ExitList message.
		IsRunning = false;
		acquire.QueueToAcquire.Enqueue(new qGoto(eGoto.ExitList));
	}

	[RelayCommand]
	void NextStep() => acquire.QueueToAcquire.Enqueue(new qGoto(eGoto.NextStep));

	[RelayCommand]
	void SetAlarms() => alarmGenerator.GenerateSingleAlarm(JalteMex.S890.E_AlarmDigitals.Bit5, "simulated", AllAlarms);

	/// <summary>
	/// This and the SetSelected* commands below share one pattern. A null parameter is ignored.
	/// Otherwise the parameter is cast to the expected settings type, which throws if it is another
	/// type, then kept in its property and sent to acquisition as a message.
	/// </summary>
	[RelayCommand]
	void SetSelected(Object o)
	{
		if (null == o) return;

		ExpCell = (ExpCell_DVM)o;
		acquire.QueueToAcquire.Enqueue(new qExpCell(ExpCell));
	}

	[RelayCommand]
	void SetSelectedFuel(Object o)
	{
		if (null == o) return;

		ExpFuel = (ExpFuel_DVM)o;
		acquire.QueueToAcquire.Enqueue(new qExpFuel(ExpFuel));
	}

	[RelayCommand]
	void SetSelectedPress(Object o)
	{
		if (null == o) return;

		ExpPress = (ExpPress_DVM)o;
		acquire.QueueToAcquire.Enqueue(new qExpPress(ExpPress));
	}

	[RelayCommand]
	void SetSelectedFRA(Object o)
	{
		if (null == o) return;

		ExpFRA = (ExpFRA_DVM)o;
		acquire.QueueToAcquire.Enqueue(new qExpFRA(ExpFRA));
	}

	[RelayCommand]
	void SetSelectedPstatLimits(Object o)
	{
		if (null == o) return;

		ExpPstatLimits = (ExpPstatLimits_DVM)o;
		acquire.QueueToAcquire.Enqueue(new qExpPstatLimits(ExpPstatLimits));
	}

	[RelayCommand]
	void SetSelectedPSLimits(Object o)
	{
		if (null == o) return;

		ExpPSLimits = (ExpPSLimits_DVM)o;
		acquire.QueueToAcquire.Enqueue(new qExpPSLimits(ExpPSLimits));
	}

	[RelayCommand]
	void SetSelectedAuxPLC(Object o)
	{
		if (null == o) return;

		ExpAuxPLC = (ExpAuxPLC_DVM)o;
		acquire.QueueToAcquire.Enqueue(new qExpAuxPLC(ExpAuxPLC));
	}

	[RelayCommand]
	void SetSelectedAux892Limits(Object o)
	{
		if (null == o) return;

		ExpAux892Limits = (ExpAux892Limits_DVM)o;
		acquire.QueueToAcquire.Enqueue(new qExpAux892Limits(ExpAux892Limits));
	}

	[RelayCommand]
	void StartIcmTempPressGraph()
	{
		// Icm is plotted with the three temperatures on one time axis.
		List<Enum> axisList = new List<Enum>() { E_DataType.Icm, E_DataType.TempCathode, E_DataType.TempCell,
				E_DataType.TempAnode };
		OpenVsTimeGraph(axisList);
	}

	[RelayCommand]
	void StartPressurePlot()
	{
		List<Enum> axisList = new List<Enum>() { E_DataType.PressAnode, E_DataType.PressCathode };
		OpenVsTimeGraph(axisList);
	}

	[RelayCommand]
	void StartAuxPlot()
	{
		List<Enum> axisList = new List<Enum>() { E_DataType.Aux11, E_DataType.Aux12 };
		OpenVsTimeGraph(axisList);
	}

	/// <summary>
	/// Opens a single time graph for the given data types after closing all open graphs, at the
	/// saved graph position and size.
	/// </summary>
	void OpenVsTimeGraph(List<Enum> axisList)
	{
		// The loop walks backwards because each Close runs GraphClosing, which removes that window
		// from Graphs. A forward index would skip windows.
		for (int k = Graphs.Count - 1; k >= 0; k--)
			Graphs[k].Close();

		// Windows made here get the GraphClosing handler, so closing them removes them from Graphs
		// and stops their data updates.
		GraphVsTime_DVM graph = new GraphVsTime_DVM(DPoints, instrInfo.historyBuffer, dialogService, instrInfoOptions.GraphBufferSize,
			E_DataType.Count);
		graph.TimeUnitsChanged(TimeUnits);
		graph.AddPointPlots(axisList);
		Window w = new Window()
		{
			Left = instrInfoOptions.GraphLeft,
			Top = instrInfoOptions.GraphTop,
			Width = instrInfoOptions.GraphWidth,
			Height = instrInfoOptions.GraphHeight,
			Content = graph
		};
		w.Closing += GraphClosing;
		w.Show();
		Graphs.Add(w);
	}

	[RelayCommand]
	void Cut()
	{
		// Both steps return early on an empty selection, so Cut with nothing selected changes
		// nothing.
		Copy();
		Delete();
	}

	[RelayCommand]
	void Delete()
	{
		if (SelectedStuff.Count == 0) return;
		ExpUtils.DeleteSelected(Experiments, SelectedStuff);
		instrInfoOptions.Modified = true;
		// Dropping the flag to false first makes the assignment of true a real change, so a
		// binding on it reacts to every command, even when it was already true.
		ExpListNeedsFocus = false;
		ExpListNeedsFocus = true;
	}

	[RelayCommand]
	void Copy()
	{
		if (SelectedStuff.Count == 0) return;
		itemsToCopy = ExpUtils.DeepCopySelected(Experiments, SelectedStuff);
		ExpListNeedsFocus = false;
		ExpListNeedsFocus = true;
	}

	[RelayCommand]
	void Paste()
	{
		// Paste does nothing until Copy or Cut has filled itemsToCopy.
		if (itemsToCopy.Count == 0) return;
		ExpUtils.PasteList(Experiments, SelectedStuff, itemsToCopy);
		instrInfoOptions.Modified = true;
		ExpListNeedsFocus = false;
		ExpListNeedsFocus = true;
	}

	[RelayCommand]
	void MoveUp()
	{
		ExpUtils.MoveUp(Experiments, SelectedStuff);
		// Modified is set whether or not MoveUp actually moved anything.
		instrInfoOptions.Modified = true;
		ExpListNeedsFocus = false;
		ExpListNeedsFocus = true;
	}

	[RelayCommand]
	void MoveDown()
	{
		ExpUtils.MoveDown(Experiments, SelectedStuff);
		instrInfoOptions.Modified = true;
		ExpListNeedsFocus = false;
		ExpListNeedsFocus = true;
	}

	/// <summary>
	/// Each new time graph opens 50 pixels lower per graph already open. With two graphs open, Top
	/// is GraphTop + 100.
	/// </summary>
	[RelayCommand]
	void AddVsTimeGraph()
	{
		GraphVsTime_DVM graph = new GraphVsTime_DVM(DPoints, instrInfo.historyBuffer, dialogService, instrInfoOptions.GraphBufferSize,
			E_DataType.Count);
		graph.TimeUnitsChanged(TimeUnits);
		Window w = new Window();
		w.Closing += GraphClosing;
		w.Width = instrInfoOptions.GraphWidth;
		w.Height = instrInfoOptions.GraphHeight;
		w.Left = instrInfoOptions.GraphLeft;
		w.Top = instrInfoOptions.GraphTop + Graphs.Count * 50;
		w.Content = graph;
		Graphs.Add(w);
		string graphNumber = "";
		// Picks the lowest "Graph n" label that is not in use, trying n from 1 up to Graphs.Count,
		// which already includes this window. With Graph 1 and Graph 3 open and Graph 2 closed,
		// Count is 3 and k = 1 gives the free "Graph 2".
		for (int k = 0; k < Graphs.Count; k++)
		{
			graphNumber = $"Graph {k + 1}";
			if (!_graphNumbers.Contains(graphNumber))
			{
				_graphNumbers.Add(graphNumber);
				break;
			}
		}
		String title = graphNumber + ": vsTime";
		w.Title = title;
		graph.GraphNumber = graphNumber;
		w.Show();
	}

	/// <summary>
	/// Same placement and numbering as AddVsTimeGraph, but for an X-vs-Y graph titled with its
	/// GraphType, and without the time-units call.
	/// </summary>
	[RelayCommand]
	void AddXvsYGraph()
	{
		BaseGraph graph = new GraphXvsY_DVM(DPoints, instrInfo.historyBuffer, dialogService, instrInfoOptions.GraphBufferSize,
		   E_DataType.Count, E_DataType.GraphSecond, E_DataType.GraphMinute, E_DataType.GraphHour);

		Window w = new Window();
		w.Closing += GraphClosing;
		w.Width = instrInfoOptions.GraphWidth;
		w.Height = instrInfoOptions.GraphHeight;
		w.Left = instrInfoOptions.GraphLeft;
		w.Top = instrInfoOptions.GraphTop + Graphs.Count * 50;
		w.Content = graph;
		Graphs.Add(w);
		string graphNumber = "";
		for (int k = 0; k < Graphs.Count; k++)
		{
			graphNumber = $"Graph {k + 1}";
			if (!_graphNumbers.Contains(graphNumber))
			{
				_graphNumbers.Add(graphNumber);
				break;
			}
		}
		w.Title = $"{graphNumber}: {graph.GraphType}";
		graph.GraphNumber = graphNumber;
		w.Show();
	}

	/// <summary>
	/// Each data series of the graph is unhooked from the slow tick, so a closed graph stops
	/// updating. Its label becomes free for reuse, and the window leaves Graphs. The window content
	/// must be a BaseGraph.
	/// </summary>
	void GraphClosing(object sender, CancelEventArgs e)
	{
		Window button = sender as Window;
		if (button is not null)
		{
			BaseGraph graph = (BaseGraph)button.Content;
			foreach (BaseGraphData data in graph.AllData)
				data.RemoveSlowTickHandler();
			_graphNumbers.Remove(graph.GraphNumber);
			Graphs.Remove(button);
		}
	}

	/// <summary>The alarm log window, made once by LaunchAlarmLog.</summary>
	Window alarmWin;

	/// <summary>
	/// Builds the alarm log window once and keeps it hidden. AlarmWinClosing turns every close into
	/// a hide, so the same window and view model live for the whole session.
	/// </summary>
	void LaunchAlarmLog()
	{
		AlarmLog_DVM alarmLog = new AlarmLog_DVM(AllAlarms);
		alarmWin = new Window()
		{
			Title = "Alarm Log",
			Width = 600,
			Height = 400,
			Content = alarmLog,
			WindowStyle = WindowStyle.ToolWindow,
			ShowInTaskbar = false,
			Left = instrInfoOptions.GraphLeft + 50,
			Top = instrInfoOptions.GraphTop + 50
		};
		alarmWin.Hide();
		alarmWin.Closing += AlarmWinClosing;
	}

	[RelayCommand]
	void ShowAlarmLog()
	{
		// A window that is not active but was activated less than 10 seconds ago is left alone.
		// For example, if it was activated 4 s ago, the difference is 4 s, which is under 10, so
		// the method returns.
		if (!alarmWin.IsActive)
		{
			TimeSpan dif = DateTime.Now - ((AlarmLog_DVM)alarmWin.Content).LastActivated;
			if (dif < TimeSpan.FromSeconds(10)) // give it time to close if needed
				return;
			alarmWin.Activate();
			((AlarmLog_DVM)alarmWin.Content).LastActivated = DateTime.Now;
		}
		alarmWin.Show();
	}

	void AlarmWinClosing(object sender, CancelEventArgs e)
	{
		e.Cancel = true;
		Window button = sender as Window;
		if (button is not null)
			button.Hide();
	}

	[RelayCommand]
	void InsertAlarm(object o)
	{
		if (null == o) return;
		// Index 0 keeps the newest alarm at the top of the log.
		AllAlarms.Insert(0, alarmGenerator.GenerateTextAlarm((TextAlarmInfo)o));
	}

	[RelayCommand]
	void StartManual()
	{
		// The manual is looked for in the product folder under Program Files. If it is missing, an
		// info box is shown; otherwise the PDF opens with its associated program through the
		// shell.
		if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Ralritec\\FuelCell5\\FuelCell5Manual.pdf"))
		{
			String capt = "Document not found";
			String title = "Manual";
			MsgUtils.InfoBox(ref capt, ref title);
			return;
		}
		Process.Start(new ProcessStartInfo() { FileName = $"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\\Ralritec\\FuelCell5\\FuelCell5Manual.pdf", UseShellExecute = true });
	}

	[RelayCommand]
	void ShowNewFeatures()
	{
		// Same check-then-open steps as StartManual, for the new-features PDF.
		if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Ralritec\\FuelCell5\\FuelCell5NewFeatures.pdf"))
		{
			String capt = "Document not found";
			String title = "New Features";
			MsgUtils.InfoBox(ref capt, ref title);
			return;
		}
		Process.Start(new ProcessStartInfo() { FileName = $"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\\Ralritec\\FuelCell5\\FuelCell5NewFeatures.pdf", UseShellExecute = true });
	}

	[RelayCommand]
	void GoToSAIWeb()
	{
		// UseShellExecute lets the shell open the web address in the default browser.
		Process.Start(new ProcessStartInfo() { FileName = "https://www.ralritec.example", UseShellExecute = true });
	}

	[RelayCommand]
	void ShowAbout()
	{
		About_DVM about = new About_DVM();
		// Both dialogs are shown modally through dialogService, with this view model as owner.
		dialogService.ShowDialog(this, about);
	}

	[RelayCommand]
	void ShowInstrCfg()
	{
		InstrCfg_DVM about = new InstrCfg_DVM();
		dialogService.ShowDialog(this, about);
	}

	[RelayCommand]
	void ChgSelectedTestButton(Object o)
	{
		// The parameter must be a boxed int. A running arbitrary control step marks its line from
		// the acquisition thread, so the viewer is reached through its dispatcher; nothing is marked
		// until ViewFcc has created the viewer.
		int idx = (int)o;
		vwr?.Dispatcher.BeginInvoke(() => ((FccFileViewer_DVM)vwr.Content).SetSelected(idx));
	}

	[RelayCommand]
	void CheckAllExpanded(Object o)
	{
		// The parameter is not used. Every item and all of its descendants are expanded
		// depth-first through Check.
		foreach (ExpItem item in Experiments)
			Check(item);
	}

	void Check(ExpItem item)
	{
		item.IsExpanded = true;
		foreach (ExpItem child in item.expItems)
			Check(child);
	}

	[RelayCommand]
	void UnCheckAllExpanded(Object o)
	{
		// The recursive counterpart of CheckAllExpanded, collapsing every item and its
		// descendants.
		foreach (ExpItem item in Experiments)
			UnCheck(item);
	}

	void UnCheck(ExpItem item)
	{
		item.IsExpanded = false;
		foreach (ExpItem child in item.expItems)
			UnCheck(child);
	}

	/// <summary>The viewer has no title bar, so it is dragged by any point of it.</summary>
	void FccViewerMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => vwr.DragMove();

	[RelayCommand]
	void ViewFcc(Object o)
	{
		// The parameter must be a List of strings, one for each control-file line.
		List<string> arbs = (List<string>)o;  //arb_list
		FccFileViewer_DVM fccVwr = null;

		// The first call makes a borderless 400 by 400 viewer at 200,200. Later calls keep that
		// window and replace its lines with ArbCtrlStep entries numbered from 0.
		if (null == vwr)
		{
			fccVwr = new FccFileViewer_DVM(arbs);
			MainWindowViewModel mwvm = this;
			mwvm.vwr = new Window()
			{
				Left = 200,
				Top = 200,
				Height = 400,
				Width = 400,
				WindowStyle = WindowStyle.None,
				Content = fccVwr
			};
			vwr.MouseLeftButtonDown += FccViewerMouseLeftButtonDown;
		}
		else
		{
			fccVwr = (FccFileViewer_DVM)vwr.Content;
			fccVwr.Arbs.Clear();
			for (int k = 0; k < arbs.Count; k++)  //arb_list
				fccVwr.Arbs.Add(new ArbCtrlStep(k, arbs[k]));  //arb_list
		}
		// A minimized viewer is restored first. After that, each call toggles visibility: a hidden
		// viewer is shown and a visible one is hidden, so two calls in a row hide it again.
		if (WindowState.Minimized == vwr.WindowState)
			vwr.WindowState = WindowState.Normal;
		if (!vwr.IsVisible)
			vwr.Show();
		else
			vwr.Hide();
	}

	RelayCommand<object> _dragCommand;
	RelayCommand<object> _dropCommand;

	/// <summary>
	/// Both commands are made on first read and the same instance is returned afterwards.
	/// </summary>
	public RelayCommand<object> DragCommand
	{
		get
		{
			if (_dragCommand == null)
				_dragCommand = new RelayCommand<object>(Drag, CanDrag);
			return _dragCommand;
		}
	}

	public RelayCommand<object> DropCommand
	{
		get
		{
			if (_dropCommand == null)
				_dropCommand = new RelayCommand<object>(DropToItem, CanDropToItem);
			return _dropCommand;
		}
	}

	/// <summary>
	/// Any dragged tree item whose DataContext is not an ExpItem, or whose AllowDrag is false,
	/// blocks the whole drag. An empty item set allows it.
	/// </summary>
	bool CanDrag(object parameter)
	{
		foreach (TreeViewExItem tvi in ((CanDragParameters)parameter).Items)
		{
			ExpItem item = tvi.DataContext as ExpItem;
			if (item == null || !item.AllowDrag)
				return false;
		}
		return true;
	}

	/// <summary>
	/// The dragged ExpItems are stored under the "Nodes" key in the item order. A DataContext that
	/// is not an ExpItem becomes a null entry.
	/// </summary>
	void Drag(object parameter)
	{
		DragParameters dragParameters = (DragParameters)parameter;
		List<ExpItem> nodes = new List<ExpItem>();
		foreach (TreeViewExItem tvi in dragParameters.Items)
			nodes.Add(tvi.DataContext as ExpItem);
		dragParameters.Data.SetData("Nodes", nodes);
	}
}
