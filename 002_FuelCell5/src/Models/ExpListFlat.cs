/*
 * Flattens a tree of experiment steps into a pre-order list and then runs it as a step sequencer
 * with nested repeats, jumps and markers. ExpList holds the runnable steps, addressed by flat
 * index. ExpListwithEnd adds end markers for inserts and repeats so that file naming and checks
 * can track nesting. ValidateExperiments must run before a run: it sets each step's RunDataFile
 * and asks the user about conflicts. RunStart, RunGoto and RunSave then drive execution through
 * RunNext, sharing the current index, the current step, the loop stack and the timing baselines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using FuelCell5.ViewModels;
using JalteMex;

namespace FuelCell5.Models;

/// <summary>
/// Positions in ExpList are the flat indices used by the loop stack and by the Flat* members.
/// </summary>
public class ExpListFlat
{
	/// <summary>
	/// One active repeat block. It stores the flat range of the repeat's descendants and which pass
	/// is running.
	/// </summary>
	public class LoopItem
	{
		public ExpRepeat_DVM Exp;

		/// <summary>
		/// Index of the repeat's first descendant, which is the repeat's own index plus one.
		/// </summary>
		public int FlatIndexStart;

		/// <summary>
		/// Index of the repeat's last descendant. For a repeat at index 3 with two leaf children,
		/// Start is 4 and End is 5.
		/// </summary>
		public int FlatIndexEnd;

		/// <summary>
		/// Starts at 1 and is compared with RepeatTotal, so a total of 1 runs the body once.
		/// </summary>
		public int RepeatCount;

		public int RepeatTotal;

		public LoopItem(ExpRepeat_DVM aExp, int aIndexStart, int aIndexEnd)
		{
			Exp = aExp;
			FlatIndexStart = aIndexStart;
			FlatIndexEnd = aIndexEnd;
			RepeatTotal = aExp.RepeatNo.Value;
			RepeatCount = 1;
		}
	}

	/// <summary>
	/// These three bounds define two inclusive ranges of step type numbers. The range 440 to 446 is
	/// checked against Enable885Pstat, and the smaller range 444 to 446 against Enable885Gstat.
	/// </summary>
	private const int FirstPstatExpType = 440;

	private const int FirstGstatExpType = 444;

	private const int LastPstatExpType = 446;

	/// <summary>
	/// The step currently running, or null when nothing has started or the list has ended.
	/// </summary>
	private ExpItem? FlatExpCached;

	/// <summary>
	/// Every step in pre-order, with each parent before its descendants.
	/// </summary>
	public List<ExpItem> ExpList = new List<ExpItem>();

	/// <summary>
	/// Same order as ExpList, but with a new end item after the descendants of each InsertBegin and
	/// RepeatBegin. Validation uses these to pop prefixes and reduce repeat depth.
	/// </summary>
	public List<ExpItem> ExpListwithEnd = new List<ExpItem>();

	public List<LoopItem> LoopList = new List<LoopItem>();

	/// <summary>
	/// Starts at -1 so that the first NextStep increment lands on index 0.
	/// </summary>
	private int FlatIndexCached = -1;

	/// <summary>
	/// Times in milliseconds taken from DataPoint.TimeMS. They are passed to CalcTime for each
	/// saved point.
	/// </summary>
	public long ListStartMS;

	public long GraphStartMS;

	/// <summary>
	/// Last data file name seen in the run state. A change to a new nonempty name resets
	/// GraphStartMS.
	/// </summary>
	private string DataFileCached = "";

	/// <summary>
	/// Copied from the current step on each RunSave and shown by RpMessage.
	/// </summary>
	private string CycleMessageCached = "";

	public int Count => ExpList.Count;

	public ExpListFlat(ObservableCollection<ExpItem> expl)
	{
		foreach (ExpItem item in expl)
		{
			AddItem(item);
		}
	}

	public ExpListFlat(List<ExpItem> expl)
	{
		foreach (ExpItem item in expl)
		{
			AddItem(item);
		}
	}

	/// <summary>
	/// Recursive pre-order walk. The parent is added first, then its whole subtree, and only then
	/// the synthetic end item, so the end item follows the last descendant.
	/// </summary>
	private void AddItem(ExpItem item)
	{
		ExpList.Add(item);
		ExpListwithEnd.Add(item);
		foreach (ExpItem child in item.expItems)
		{
			AddItem(child);
		}
		if (item.ExpType == eExpType.InsertBegin)
		{
			ExpListwithEnd.Add(new ExpInsertEnd_DVM());
		}
		if (item.ExpType == eExpType.RepeatBegin)
		{
			ExpListwithEnd.Add(new ExpRepeatEnd_DVM());
		}
	}

	public int IndexOf(ExpItem item)
	{
		if (item == null)
		{
			return -1;
		}
		return ExpList.IndexOf(item);
	}

	public ExpItem? ItemAt(int index)
	{
		if (index < 0)
		{
			return null;
		}
		if (index >= ExpList.Count)
		{
			return null;
		}
		return ExpList[index];
	}

	/// <summary>
	/// Counts all descendants, not only direct children. A repeat with two children, one of which
	/// has three children, gives 5. RunNext uses this to find a loop's last index.
	/// </summary>
	public int ExpTotalCount(ExpItem exp)
	{
		int count = exp.expItems.Count;
		foreach (ExpItem child in exp.expItems)
		{
			count += ExpTotalCount(child);
		}
		return count;
	}

	/// <summary>
	/// Scans forward from 0 to the selected index, then from the end down to it. The last
	/// assignment wins, so the result is the first match at or after the selection, or, if there is
	/// none, the last match before it.
	/// </summary>
	internal ExpItem? FindExp(eExpType expType, ExpItem expSelected)
	{
		if (ExpList.Count == 0)
		{
			return null;
		}
		// An unknown or null selection is treated as index 0.
		int selectedIndex = IndexOf(expSelected);
		if (selectedIndex < 0)
		{
			selectedIndex = 0;
		}
		ExpItem? found = null;
		for (int i = 0; i < selectedIndex; i++)
		{
			if (ExpList[i].ExpType == expType)
			{
				found = ExpList[i];
			}
		}
		for (int i = ExpList.Count - 1; i >= selectedIndex; i--)
		{
			if (ExpList[i].ExpType == expType)
			{
				found = ExpList[i];
			}
		}
		return found;
	}

	/// <summary>
	/// Rewrites every step's data name in place to its expanded form.
	/// </summary>
	public void ReformatFileNames()
	{
		foreach (ExpItem item in ExpList)
		{
			item.DataFileH.DataName.Value = ExpUtils.ExpandDataFileWithDefaultPath(item.DataFileH.DataName.Value);
		}
	}

	/// <summary>
	/// Returns false as soon as the user declines a prompt or a check fails, and true only after
	/// every check passes. Along the way it sets RunDataFile for each step that has a data name.
	/// </summary>
	public bool ValidateExperiments(List<JalteMex.Point> usedPoints)
	{
		InstrInfoOptions options = InstrInfo.GetOptions;
		string archiveFile = "";
		List<string> fileList = new List<string>();
		string prefix = string.Empty;
		string prefixPath = string.Empty;
		if (options.BaseDataFileUse)
		{
			// BaseDataFile is used both as the folder and as the base name. "C:\Data\Cell1" gives
			// the folder "C:\Data\Cell1\" and the base name "Cell1".
			string dataFolder = options.BaseDataFile + Path.DirectorySeparatorChar;
			string baseName = Path.GetFileNameWithoutExtension(options.BaseDataFile);
			if (Path.GetFileNameWithoutExtension(options.BaseDataFile) == "" && MessageBox.Show("Base File Name is Blank. No data will be saved. Continue?", "Validate File Names", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
			{
				return false;
			}
			if (!Directory.Exists(dataFolder))
			{
				try
				{
					Directory.CreateDirectory(dataFolder);
				}
				catch (Exception ex)
				{
					MessageBox.Show("Cannot create Data Folder:\n\n" + dataFolder + "\n\n" + ex.Message, "Validate File Names", MessageBoxButton.OK, MessageBoxImage.Error);
					return false;
				}
			}
			int runNo = options.BaseDataFileRunNo;
			// Pads to at least two digits, so run 3 becomes "03" and run 123 stays "123".
			string runText = runNo.ToString().PadLeft(2, '0');
			archiveFile = $"{dataFolder}{baseName}_Run{runText}_ArchiveSetup.fc5";
			if (File.Exists(archiveFile))
			{
				string nextRunText = "";
				string nextArchiveFile = "";
				// Finds the first free run number above the configured one, so the Yes option can
				// offer it.
				do
				{
					runNo++;
					nextRunText = runNo.ToString().PadLeft(2, '0');
					nextArchiveFile = $"{dataFolder}{baseName}_Run{nextRunText}_ArchiveSetup.fc5";
				}
				while (File.Exists(nextArchiveFile));
				MessageBoxResult result = MessageBox.Show($"{dataFolder}{baseName}_Run{runText} already exists. Increment Run Number?" + $"\n\nYes - Use Run #{nextRunText}\n\nNo - Overwrite/Append Run #{runText}\n\nCancel - Do not start experiments\n\n", "Validate File Names", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
				if (result == MessageBoxResult.Cancel)
				{
					return false;
				}
				// Only Yes changes and stores the run number. No keeps the existing run, so its
				// files may be overwritten or appended.
				if (result == MessageBoxResult.Yes)
				{
					options.BaseDataFileRunNo = runNo;
					runText = runNo.ToString().PadLeft(2, '0');
					archiveFile = nextArchiveFile;
				}
			}
			prefixPath = "";
			List<string> prefixList = new List<string>();
			// Inserts act as a prefix stack. Nested inserts "A" and "B" give "_A_B", and each
			// insert end pops the last pushed part.
			foreach (ExpItem item in ExpListwithEnd)
			{
				if (item is ExpInsert_DVM insert)
				{
					prefix = insert.Prefix.Value;
					if (prefix.Length > 0)
					{
						string part = "_" + prefix;
						prefixPath += part;
						prefixList.Add(part);
					}
				}
				else if (item is ExpInsertEnd_DVM && prefixList.Count > 0)
				{
					prefixList.RemoveAt(prefixList.Count - 1);
					prefixPath = string.Concat(prefixList);
				}
				if (item.DataFileH.DataName.Value?.Length > 0)
				{
					string extension = "";
					// The comparison is case sensitive, so any other extension gets ".fcd"
					// appended: "cv.txt" becomes "Cell1_Run03_A_cv.txt.fcd".
					if (string.Compare(Path.GetExtension(item.DataFileH.DataName.Value), ".fcd", false) != 0)
					{
						extension = ".fcd";
					}
					string fileName = Path.GetFileName(item.DataFileH.DataName.Value) ?? string.Empty;
					item.RunDataFile = $"{dataFolder}{baseName}_Run{runText}{prefixPath}_{fileName}{extension}";
				}
			}
		}
		else
		{
			// Without a base file, each step keeps its own folder and name, with the insert
			// prefixes added before the extension.
			int repeatDepth = 0;
			prefixPath = "";
			List<string> prefixList = new List<string>();
			List<string> appendList = new List<string>();
			foreach (ExpItem item in ExpListwithEnd)
			{
				if (item.ExpType == eExpType.RepeatBegin)
				{
					repeatDepth++;
				}
				if (item.ExpType == eExpType.RepeatEnd)
				{
					repeatDepth--;
				}
				if (item is ExpInsert_DVM insert)
				{
					prefix = insert.Prefix.Value;
					if (prefix.Length > 0)
					{
						string part = "_" + prefix;
						prefixPath += part;
						prefixList.Add(part);
					}
				}
				else if (item is ExpInsertEnd_DVM && prefixList.Count > 0)
				{
					prefixList.RemoveAt(prefixList.Count - 1);
					prefixPath = string.Concat(prefixList);
				}
				string dataFile = item.DataFileH.DataName.Value;
				string directory = Path.GetDirectoryName(dataFile) ?? string.Empty;
				string fileName = Path.GetFileNameWithoutExtension(dataFile) ?? string.Empty;
				string extension = Path.GetExtension(dataFile) ?? string.Empty;
				string repeatSuffix = "";
				if (fileName != "")
				{
					// For separate saves inside repeats, the existence check uses the name with
					// one "_Rp001" per nesting level. Depth 2 gives "cv_A_Rp001_Rp001.fcd".
					if ((eSaveType)item.DataFileH.DataSaveMultiple.Value == eSaveType.Separate && repeatDepth != 0)
					{
						for (int i = 0; i < repeatDepth; i++)
						{
							repeatSuffix += "_Rp001";
						}
					}
					dataFile = $"{directory}{Path.DirectorySeparatorChar}{fileName}{prefixPath}{repeatSuffix}{extension}";
					// Existing files are split by the step's append flag: appended files go to one
					// prompt, files to be overwritten to another.
					if (File.Exists(dataFile))
					{
						if (item.DataFileH.DataAppend.Value)
						{
							if (!fileList.Contains(dataFile))
							{
								appendList.Add(dataFile);
							}
						}
						else
						{
							fileList.Add(dataFile);
						}
					}
					// RunDataFile is stored without the repeat suffix that the existence check
					// used.
					item.RunDataFile = $"{directory}{Path.DirectorySeparatorChar}{fileName}{prefixPath}{extension}";
				}
			}
			if (appendList.Count > 0 && MessageBox.Show("The following data files already exist. Append new data?\n\n" + string.Join("\n", appendList), "Validate File Names", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
			{
				return false;
			}
			if (fileList.Count > 0 && MessageBox.Show("The following data files already exist. Overwrite?\n\n" + string.Join("\n", fileList), "Validate File Names", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
			{
				return false;
			}
		}
		fileList.Clear();
		// Checks that each new path can be created by writing and then deleting a test file. Paths
		// that already exist are not tested.
		foreach (ExpItem item in ExpList)
		{
			if (item.RunDataFile.Length > 0 && !File.Exists(item.RunDataFile))
			{
				try
				{
					// Any failure, whether a bad path, a missing folder or denied access, lands in
					// the catch and marks the path invalid.
					using (StreamWriter writer = File.CreateText(item.RunDataFile))
					{
						writer.WriteLine("FuelCell File Test");
					}
					File.Delete(item.RunDataFile);
				}
				catch
				{
					fileList.Add(item.RunDataFile);
				}
			}
		}
		if (fileList.Count > 0)
		{
			MessageBox.Show("The following data files are invalid or cannot be created. Correct the error ands restart.\n\n" + string.Join("\n", fileList), "Validate File Names", MessageBoxButton.OK, MessageBoxImage.Error);
			return false;
		}
		fileList.Clear();
		// Each arbitrary control step must load its setup file now, before the run starts.
		foreach (ExpItem item in ExpList)
		{
			if (item.ExpType == eExpType.ArbControl)
			{
				ExpArbControl_DVM arbControl = (ExpArbControl_DVM)item;
				if (!arbControl.LoadArbList(arbControl.SetupName.Value, out bool _))
				{
					fileList.Add(arbControl.SetupName.Value);
				}
			}
		}
		if (fileList.Count > 0)
		{
			MessageBox.Show("The following Arbitrary control files (.fcc) are invalid and cannot be loaded. Correct the error and restart.\n\n" + string.Join("\n", fileList), "Validate File Names", MessageBoxButton.OK, MessageBoxImage.Error);
			return false;
		}
		List<string> usedFiles = new List<string>();
		fileList.Clear();
		int loopDepth = 0;
		// Duplicate names are only reported for non-append steps outside every repeat. Steps
		// inside repeats are skipped by the depth check.
		foreach (ExpItem item in ExpListwithEnd)
		{
			if (item.ExpType == eExpType.RepeatBegin)
			{
				loopDepth++;
			}
			if (item.ExpType == eExpType.RepeatEnd)
			{
				loopDepth--;
			}
			if (item.RunDataFile.Length > 0 && !item.DataFileH.DataAppend.Value && loopDepth == 0)
			{
				if (usedFiles.Contains(item.RunDataFile))
				{
					fileList.Add(item.RunDataFile);
				}
				else
				{
					usedFiles.Add(item.RunDataFile);
				}
			}
		}
		if (fileList.Count > 0 && MessageBox.Show("The following data files are duplicates. Overwrite?\n\n" + string.Join("\n", fileList), "Validate File Names", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
		{
			return false;
		}
		bool hasImpedance = false;
		foreach (ExpItem item in ExpList)
		{
			eExpType expType = item.ExpType;
			if (expType == eExpType.ZFreq || expType == eExpType.PstatZFreq)
			{
				hasImpedance = true;
			}
		}
		bool recordsImpedance = false;
		foreach (JalteMex.Point point in usedPoints)
		{
			if (point.DataType.Equals(E_DataType.ZFreq))
			{
				recordsImpedance = true;
				break;
			}
		}
		if (hasImpedance && !recordsImpedance && MessageBox.Show("Impedance experiments are included in the list.\nImpedance data is not recorded. Continue?", "Validate Data Recording", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
		{
			return false;
		}
		// Checks the narrower range first, so a type from 444 to 446 reports the Gstat message
		// even when both options are off.
		if (!options.Enable885Gstat)
		{
			foreach (ExpItem item in ExpList)
			{
				int expType = (int)item.ExpType;
				if (expType >= FirstGstatExpType && expType <= LastPstatExpType)
				{
					MessageBox.Show("Cannot run Pstat Controlled Current steps, Ralritec 885g required.", "Validate Experiments", MessageBoxButton.OK, MessageBoxImage.Error);
					return false;
				}
			}
		}
		if (!options.Enable885Pstat)
		{
			foreach (ExpItem item in ExpList)
			{
				int expType = (int)item.ExpType;
				if (expType >= FirstPstatExpType && expType <= LastPstatExpType)
				{
					MessageBox.Show("Cannot run Pstat/Gstat steps, Ralritec 885 required.", "Validate Experiments", MessageBoxButton.OK, MessageBoxImage.Error);
					return false;
				}
			}
		}
		// The archive copy of the step list is written only in base-file mode, after all checks
		// have passed.
		if (options.BaseDataFileUse && archiveFile.Length > 0)
		{
			ObservableCollection<ExpItem> archiveList = new ObservableCollection<ExpItem>();
			foreach (ExpItem item in ExpList)
			{
				archiveList.Add(item);
			}
			try
			{
				ExpUtils.WriteFC(archiveFile, archiveList, new List<Window>());
			}
			catch (Exception ex)
			{
				MessageBox.Show("Cannot create Archive Setup File:\n\n" + archiveFile + "\n\n" + ex.Message, "Validate File Names", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
		}
		return true;
	}

	public int FlatIndex => FlatIndexCached;

	public ExpItem? FlatExp => FlatExpCached;

	/// <summary>
	/// Two loops at passes 2 and 1 with cycle "5" give "Rp:2,1,Cycle:5". With no loops and no cycle
	/// the result is "-----".
	/// </summary>
	public string RpMessage
	{
		get
		{
			string text = "";
			foreach (LoopItem loop in LoopList)
			{
				if (text.Length == 0)
				{
					text = "Rp:";
				}
				else
				{
					text += ",";
				}
				text += loop.RepeatCount;
			}
			if (CycleMessageCached.Length > 0)
			{
				if (text.Length > 0)
				{
					text += ",";
				}
				text = text + "Cycle:" + CycleMessageCached;
			}
			if (text == "")
			{
				text = "-----";
			}
			return text;
		}
	}

	/// <summary>
	/// Current pass of each active loop, outermost first. It is passed to each step's RunStart.
	/// </summary>
	public List<int> RpList
	{
		get
		{
			List<int> list = new List<int>();
			foreach (LoopItem loop in LoopList)
			{
				list.Add(loop.RepeatCount);
			}
			return list;
		}
	}

	/// <summary>
	/// Resets both time baselines to this point and the index to -1, then advances to the first
	/// step.
	/// </summary>
	public eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
	{
		ListStartMS = aPoint.TimeMS;
		GraphStartMS = aPoint.TimeMS;
		FlatIndexCached = -1;
		if (ExpList.Count > 0)
		{
			return RunNext(aStatus, aPoint, ref aRunState, eGoto.NextStep);
		}
		return eGoto.NextStep;
	}

	/// <summary>
	/// When no step is active, the goto is handed back unchanged.
	/// </summary>
	public eGoto RunGoto(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, eGoto isGoto)
	{
		if (FlatExp == null)
		{
			return isGoto;
		}
		return RunNext(aStatus, aPoint, ref aRunState, isGoto);
	}

	/// <summary>
	/// Delegates saving to the current step. It then restamps every point in aSaveList against the
	/// list and graph start times.
	/// </summary>
	public eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
	{
		if (FlatExp == null)
		{
			return eGoto.Continue;
		}
		eGoto result = ExpList[FlatIndex].RunSave(aStatus, aPoint, ref aRunState, ref aDataList, ref aSaveList);
		CycleMessageCached = ExpList[FlatIndex].CycleMessage;
		foreach (DataPoint point in aSaveList)
		{
			point.CalcTime(ListStartMS, GraphStartMS);
		}
		return result;
	}

	/// <summary>
	/// Applies goto codes until one resolves to the default value, which means the current step
	/// keeps running, or until the index passes the end. Each NextStep starts a step, and that
	/// step's RunStart return value can chain into a further goto.
	/// </summary>
	private eGoto RunNext(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, eGoto isGoto)
	{
		while (isGoto != default && FlatIndex < ExpList.Count)
		{
			switch (isGoto)
			{
			case eGoto.NextStep:
			{
				bool searching = true;
				while (searching)
				{
					LoopItem? loop = null;
					if (LoopList.Count > 0)
					{
						loop = LoopList.Last();
					}
					// Reaching a loop's last index either starts the next pass at its first index
					// or pops it. After a pop, the search repeats, so an outer loop ending at the
					// same index is handled in the same call.
					if (loop != null && FlatIndex >= loop.FlatIndexEnd)
					{
						if (loop.RepeatCount < loop.RepeatTotal)
						{
							loop.RepeatCount++;
							FlatIndexCached = loop.FlatIndexStart;
							searching = false;
						}
						else
						{
							LoopList.Remove(loop);
						}
					}
					else
					{
						FlatIndexCached++;
						searching = false;
					}
				}
				if (FlatIndexCached < ExpList.Count)
				{
					// The previous step is stopped before the next one starts.
					if (FlatExpCached != null)
					{
						FlatExpCached.RunStop(aStatus, aPoint, ref aRunState);
					}
					FlatExpCached = ExpList[FlatIndexCached];
					FC5Utils.LogMessage($"RunStartNext: {FlatIndexCached}of{ExpList.Count} {FlatExpCached.GetDescription}");
					// RpList is read before a repeat's own LoopItem is pushed, so the repeat step
					// sees only the enclosing loops' counts.
					isGoto = FlatExpCached.RunStart(aStatus, aPoint, ref aRunState, RpList);
					if (FlatExpCached is ExpRepeat_DVM repeat)
					{
						// For a repeat at index 3 with two leaf children, this pushes start 4 and
						// end 5 with RepeatCount 1.
						LoopList.Add(new LoopItem(repeat, FlatIndex + 1, FlatIndex + ExpTotalCount(repeat)));
					}
					if (aRunState.DataFileExp.FileName.Length > 0 && DataFileCached != aRunState.DataFileExp.FileName)
					{
						GraphStartMS = aPoint.TimeMS;
						DataFileCached = aRunState.DataFileExp.FileName;
					}
				}
				break;
			}
			// Jumps to the loop's last index. NextStep then either repeats the loop or leaves it.
			case eGoto.EndLoop:
			{
				LoopItem? loop = null;
				if (LoopList.Count > 0)
				{
					loop = LoopList.Last();
				}
				if (loop != null)
				{
					FlatIndexCached = loop.FlatIndexEnd;
				}
				isGoto = eGoto.NextStep;
				break;
			}
			// Pops the loop after jumping to its end, so the following NextStep moves past the
			// block without another pass.
			case eGoto.ExitLoop:
			{
				LoopItem? loop = null;
				if (LoopList.Count > 0)
				{
					loop = LoopList.Last();
				}
				if (loop != null)
				{
					FlatIndexCached = loop.FlatIndexEnd;
					LoopList.Remove(loop);
				}
				isGoto = eGoto.NextStep;
				break;
			}
			// Pushes the index past the end. The while condition then fails and the tail ends the
			// list.
			case eGoto.ExitList:
				FlatIndexCached = ExpList.Count + 1;
				isGoto = eGoto.NextStep;
				break;
			// Scans forward one step per iteration for a Marker whose number equals the absolute
			// value of the goto code. Steps passed over are not started, and running off the end
			// finishes the list.
			case eGoto.Marker8:
			case eGoto.Marker7:
			case eGoto.Marker6:
			case eGoto.Marker5:
			case eGoto.Marker4:
			case eGoto.Marker3:
			case eGoto.Marker2:
			case eGoto.Marker1:
				FlatIndexCached++;
				if (FlatIndexCached >= ExpList.Count)
				{
					isGoto = eGoto.NextStep;
				}
				else
				{
					ExpItem item = ExpList[FlatIndexCached];
					if (item.ExpType == eExpType.Marker && (int)(eMarker)((ExpMarker_DVM)item).MarkerNo.Value == Math.Abs((int)isGoto))
					{
						isGoto = eGoto.NextStep;
					}
				}
				break;
			}
		}
		// Ending the list stops the last step, clears the current step and resets the index to -1,
		// then reports ExitList to the caller.
		if (FlatIndexCached >= ExpList.Count)
		{
			FlatIndexCached = -1;
			if (FlatExpCached != null)
			{
				FlatExpCached.RunStop(aStatus, aPoint, ref aRunState);
			}
			FlatExpCached = null;
			isGoto = eGoto.ExitList;
		}
		return isGoto;
	}
}

public class RunScanSeg
{
	public double StartPol;

	public double EndPol;

	public double StepPol;

	public RunScanSeg(double aStartPol, double aEndPol, double aStepPol)
	{
		StartPol = aStartPol;
		EndPol = aEndPol;
		StepPol = aStepPol;
	}
}

public static class FC5Utils
{
	public static void LogMessage(string message)
	{
		// Each line becomes its own trace entry in the "FC5" category. A "\r\n" message leaves a
		// trailing '\r' on every line but the last.
		string[] array = message.Split('\n');
		foreach (string line in array)
		{
			Trace.WriteLine(line, "FC5");
		}
	}
}
