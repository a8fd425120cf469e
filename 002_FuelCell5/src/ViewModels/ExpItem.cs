/*
 * ExpItem is the view model for one experiment step in a tree of steps. It holds a name, data-file
 * settings and child steps that link back through parent, and it deep-copies that tree in its copy
 * constructor. During a run, RunStart, RunSave and RunStop track elapsed time, and RunStart also
 * writes the file header. Static helpers switch the potentiostat and power supply through
 * torvavo890 and read potentiostat points from it. When no hardware point comes back, they
 * simulate points from timing that RunPstatSim sets up. All of this shares the static
 * RunPstatDataValid, RunPstatFinished and simulation fields.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MvvmDialogs;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using JalteMex;
using JalteMex.Param;
using System.Text.Json;
using System.Text.Json.Serialization;
using FuelCell5.Models;
using System.Collections.Generic;
using System.Linq;
using JalteMex.Utils;
using System.Threading;

namespace FuelCell5.ViewModels;

public partial class ExpItem : ObservableValidator, IModalDialogViewModel
{
    [ObservableProperty]
    [property: NotNull]
    private DataFileHelper? dataFileH;

    [JsonIgnore] public ExpItem? parent { get; set; }

    [ObservableProperty]
    [property: NotNull]
    private string? name;

    [ObservableProperty]
    private bool isCopyToBkgndVisible;

    [ObservableProperty]
    [property: NotNull]
    private ParamB? copyBackground;
    
    public string RunDataFile = "";
    public eExpType ExpType { get; set; }

    protected InstrInfoOptions IIO { get; set; }

    public ExpItem(string name)
    {
        Name = name;
        AllowDrag = true;
        AllowDrop = false;
        AllowInsert = true;
        // ExpType has not been assigned yet in this constructor, so this reads the enum's default
        // value.
        IsCopyToBkgndVisible = ((ExpType == eExpType.Cell)
                             || (ExpType == eExpType.Fuel)
                             || (ExpType == eExpType.Press)
                             || (ExpType == eExpType.AuxPLC));

        CopyBackground = new (false, "Copy Background", "Copy Background", "Copy Background", "");
        DialogResult = false;
        IIO = InstrInfo.GetOptions;
        DataFileH = new();
        RunDataFile = "";
    }
    /// <summary>
    /// Scalar settings are copied directly, while CopyBackground and DataFileH get their own
    /// copies. The copy starts detached with a null parent until it is passed to Add.
    /// </summary>
    public ExpItem(ExpItem prev)
    {
        parent = null;
        Name = prev.Name;
        AllowDrag = prev.AllowDrag;
        AllowDrop = prev.AllowDrop;
        AllowInsert = prev.AllowInsert;
        ExpType = prev.ExpType;
        IsCopyToBkgndVisible = prev.IsCopyToBkgndVisible;
        CopyBackground = new (prev.CopyBackground);
        DialogResult = false;
        IIO = prev.IIO;
        DataFileH = new(prev.DataFileH);
        RunDataFile = prev.RunDataFile;
        ApplyImmediately = prev.ApplyImmediately;

        // Children are rebuilt through ExpUtils.CreateExp, and any child for which it returns null
        // is dropped. The survivors are then reparented to the new copy.
        if (prev.expItems.Count > 0)
        {
            List<ExpItem> next = prev.expItems.ToList<ExpItem>();
            List<ExpItem> l = [];
            foreach(ExpItem e in next )
            {
                ExpItem? item = ExpUtils.CreateExp(e);
                if (item != null) l.Add(item);
            }
            _expItems = new (l);
            foreach(ExpItem e in expItems) e.parent = this;
        }
    }

    [RelayCommand]
    private void SetDataFileName()
    {
        SaveFileDialog dlg = new()
        {
            Filter = "FuelCell Data (*.fcd)|*.fcd|All Files (*.*)|*.*"
        };
        // If the stored data name has no directory part, the dialog opens in the last directory
        // remembered in IIO.DataFileDir.
        string directoryName = Path.GetDirectoryName(DataFileH.DataName.Value) ?? string.Empty;
        string fileName = Path.GetFileName(DataFileH.DataName.Value) ?? string.Empty;
        if (directoryName == "") directoryName = IIO.DataFileDir;
        dlg.FileName = fileName;
        dlg.InitialDirectory = directoryName;
        if (dlg.ShowDialog() == true)
        {
            DataFileH.DataName.Value = dlg.FileName;
            // The chosen directory is saved to IIO so that the next dialog opens there.
            IIO.DataFileDir = Path.GetDirectoryName(DataFileH.DataName.Value) ?? string.Empty;
        }
    }
    public void Add(ExpItem item)
    {
        // The parent link is set before insertion, so anything reacting to the collection change
        // already sees a linked item.
        item.parent = this;
        expItems.Add(item);
    }
    /// <summary>
    /// Only serialized members are compared. Members marked JsonIgnore and public fields are left
    /// out, since System.Text.Json skips fields by default, so RunDataFile, CycleMessage and
    /// ApplyImmediately never count as changes.
    /// </summary>
    public bool IsModified(ExpItem item)
    {
        string s1 = JsonSerializer.Serialize(this);
        string s2 = JsonSerializer.Serialize(item);
        return string.Compare(s1, s2) != 0;
    }

    // Data collections
    private readonly ObservableCollection<ExpItem> _expItems = [];
    public ObservableCollection<ExpItem> expItems => _expItems;

    /// <summary>
    /// Ok stops without closing the dialog when this returns false.
    /// </summary>
    public virtual bool ExtraValidation(object? o = null) => true; // Over ride this in descendant class(es)

    [ObservableProperty]
    [property: JsonIgnore]
    private bool? dialogResult;

    [ObservableProperty]
    [property: JsonIgnore]
    private string? hintText = "";

    [ObservableProperty]
    [property: JsonIgnore]
    private string? limitText = "";

    [RelayCommand]
    private void Ok(object? o)
    {
        // Focusing the button takes focus away from the edit box, so a binding that updates on
        // lost focus can commit before the checks below run.
        if (o is Button button)
        {
            button.Focus();
            if (!button.IsEnabled) return;
        }

        if (!ExtraValidation(o)) return;

        // The question is asked only for steps without the copy-to-background option, while
        // acquisition is running, and never for PstatLimits. Otherwise ApplyImmediately keeps its
        // earlier value.
        if ((IsCopyToBkgndVisible == false) && IIO.Mwvm.IsRunning && ExpType != eExpType.PstatLimits)
        {
            MessageBoxResult r = MessageBox.Show($"Apply settings immediately?", "Settings changed", MessageBoxButton.YesNo, MessageBoxImage.Question);
            ApplyImmediately = r == MessageBoxResult.Yes;
        }
        // Setting DialogResult is how the modal dialog is closed with acceptance.
        DialogResult = true;
    }

    /// <summary>
    /// For example, description "Run A" with Name "Cell" gives "Run A//Cell". An empty description
    /// gives just Name, or "" when Name is null.
    /// </summary>
    public virtual string GetDescription => DataFileH.DataDescription.Value.Length > 0 ? DataFileH.DataDescription.Value + "//" + Name : Name ?? "";

    public bool AllowDrag { get; set; }
    public bool AllowDrop { get; set; }
    public bool AllowInsert { get; set; }

    /// <summary>
    /// Loads class data from config file.
    /// </summary>
    /// <param name="aCfg">SAIconfig object (SAI configuration file).</param>
    /// <param name="aSection">Section to load.</param>
    public virtual void LoadFromConfig(TORVAVOConfig aCfg, string aSection)
    {
        ExpType = aCfg.Read(ExpType, aSection, "Experiment Type");
        DataFileH.LoadFromConfig(aCfg, aSection);
    }

    /// <summary>
    /// Saves class data to config file.
    /// </summary>
    /// <param name="aCfg">SAIconfig object (SAI configuration file).</param>
    /// <param name="aSection">Section to save.</param>
    public virtual void SaveToConfig(TORVAVOConfig aCfg, string aSection)
    {
        aCfg.Write(ExpType, aSection, "Experiment Type");
        DataFileH.SaveToConfig(aCfg, aSection);
    }
    public virtual string CreateHeader(AcquireRunState aRunState)
    {
        string result = "";
        // Split always returns at least one element, so a blank comment field still yields one
        // empty entry.
        List<string> cList = DataFileH.DataComments.Value.Split(Environment.NewLine).ToList();
        // Comment 1 and comment 2 are written even when empty. For example, "a\r\nb\r\nc" produces
        // comment 1 "a", comment 2 "b" and comment 3 "c".
        if (cList.Count > 0) result += "comment 1: \"" + cList[0] + "\"" + Environment.NewLine;
        else result += "comment 1: \"\"" + Environment.NewLine;
        if (cList.Count > 1) result += "comment 2: \"" + cList[1] + "\"" + Environment.NewLine;
        else result += "comment 2: \"\"" + Environment.NewLine;
        for (int i = 2; i < cList.Count; i++) result += $"comment {i + 1}: \"{cList[i]}\"{Environment.NewLine}";
        result += "Description: \"" + GetDescription + "\"" + Environment.NewLine;
        result += $"SurfaceArea: {aRunState.SurfaceArea}{Environment.NewLine}";
        result += $"StackNumber: {aRunState.StackNumber}{Environment.NewLine}";
        // The UnitSN line is the last one and has no trailing newline.
        result += "UnitSN: " + IIO.UnitSN;
        return result;
    }
    public virtual eGoto RunStart(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState, List<int> aRpList)
    {
        // Timing is measured from the first point's TimeMS, so RunSave elapsed values are relative
        // to it.
        runStartMS = aPoint.TimeMS;
        runElapsedMS = 0;
        runPointNo = 0;

        string headerLines = CreateHeader(aRunState);
        // The output file gets the header together with the append flag, the save mode cast from
        // DataSaveMultiple, the every-Nth setting and the caller's aRpList.
        aRunState.DataFileExp.SetFile(RunDataFile, DataFileH.DataAppend.Value, (eSaveType)DataFileH.DataSaveMultiple.Value, DataFileH.DataSaveNth.Value, aRpList, headerLines);

        return eGoto.Continue;
    }

    public virtual eGoto RunSave(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState,
        ref List<DataPoint> aDataList, ref List<DataPoint> aSaveList)
    {
        runElapsedMS = aPoint.TimeMS - runStartMS;
        return eGoto.Continue;
    }
    public virtual bool RunStop(DataStatus aStatus, DataPoint aPoint, ref AcquireRunState aRunState)
    {
        // The last elapsed value of a finished run becomes the basis for DurationEstimateS.
        runMaxElapsedMS = runElapsedMS;
        return true;
    }
    /// <summary>
    /// Integer division truncates, so 12500 ms gives 12 s. The estimate is 0 until a run has
    /// stopped.
    /// </summary>
    public virtual long DurationEstimateS(double aPrevE, ExpFRA_DVM expFRA) => runMaxElapsedMS / 1000L;
    public virtual long ElapsedS => runElapsedMS / 1000L;

    public string CycleMessage = "";

    protected long runStartMS;
    protected long runElapsedMS;
    private long runMaxElapsedMS;
    protected int runPointNo;
    public int RunPointNo {
        get => runPointNo;
        set => runPointNo = value;
    }
    public bool ApplyImmediately;

    [ObservableProperty]
    private bool isExpanded;

    /// <summary>
    /// These statics are shared by every ExpItem, and RunPstatOn clears them whenever it switches
    /// the potentiostat.
    /// </summary>
    protected static bool RunPstatDataValid = false;
    protected static bool RunPstatFinished = false;
    // The PSTAT firmware only sends correct data after the first segment.
    // The first point of that first segment however, can have weird values
    // that depend on the result of the first point in the list running against
    // the last point of the previous list, which unlike a segments's first point
    // is not half the string of a triangle or trapezoid.
    protected static int RunPstatFirstSeg = 1;

    public enum E_PstatRunMode { Load = 0, StartList = 1, SkipToNext = 2, SkipToEnd = 3 };
    public class PstatPoint
    {
        public long tMS;
        public double tS;
        public double I;
        public double Icm;
        public double P;
        public double Pcm;
        public double E;
        public int PointsAvialable;
        public int RunSegment;
        public int RunVertex;
        public bool Terminated;
        public ePstatAlarms Alarms;
        public PstatPoint(AcquireRunState aRunState)
        {
            double[]? EI = null;
            // EI stays null when the instrument is unavailable or returns no point, and that
            // selects the simulated branch.
            if (aRunState.torvavo890Available) EI = aRunState.torvavo890.Get885EIPoint();
            if (EI == null)
            {
                // Simulated time is the start offset plus elapsed wall-clock time. deltaMS / 1000
                // is integer division, so the sine argument changes once per second; 2500 ms gives
                // Sin(2).
                long deltaMS = MathUtils.UtcNowMS() - acqOffsetMS;
                tMS = simOffsetMS + deltaMS;
                tS = tMS/1000.0;
                I = 0.1 * Math.Sin(deltaMS / 1000);
                E = 0.1 * Math.Cos(deltaMS / 1000);
                // SurfaceArea is a double divisor, so a zero area gives infinite or NaN values
                // rather than an exception.
                Icm = I * 1000 / aRunState.SurfaceArea;
                P = I * E;
                Pcm = P * 1000 / aRunState.SurfaceArea;
                Alarms = 0;
                Terminated = (tMS >= simDurationMS);
                // After RunPstatStopStep sets IsSRev, simulated points report segment 0.
                if (IsSRev) RunSegment = 0;
                else        RunSegment = 1;
                // At most one point is made available per construction, and nextPtMS then advances
                // one interval. With interval 10 and nextPtMS 10, tMS 15 yields a point and moves
                // nextPtMS to 20.
                if (tMS > nextPtMS)
                {
                    PointsAvialable = 1;
                    RunPstatDataValid = true;
                    nextPtMS += intervalMS;
                }

            }
            else
            {
                // The instrument array is read by fixed positions: 1 points available, 3 alarms, 5
                // segment, 6 vertex, 7 E, 8 I, 9 time in seconds and 11 terminated.
                PointsAvialable = (int)EI[1];
                Alarms = (ePstatAlarms)EI[3];
                RunSegment = (int)EI[5];
                RunVertex = (int)EI[6];
                Terminated = (EI[11] > 0);
                tMS = (long)(EI[9] * 1000);
                tS = (tMS / 1000.0);
                I = EI[8];
                E = EI[7];
                Icm = I * 1000 / aRunState.SurfaceArea;
                P = I * E;
                Pcm = P * 1000 / aRunState.SurfaceArea;
                // Data counts as valid only from segment RunPstatFirstSeg onward. A later return
                // to segment 0 after valid data marks the list finished.
                if ((PointsAvialable > 0) && (RunSegment >= RunPstatFirstSeg)) RunPstatDataValid = true;
                if ((RunPstatDataValid) && (RunSegment == 0)) RunPstatFinished = true;
            }
        }

        public DataPoint PstatPointToDataPoint(DataPoint aPoint)
        {
            // Other DataArray slots keep the values from aPoint; only TimeMS and slots 0, 1, 2, 5,
            // 6 and 11 are replaced.
            DataPoint result = new DataPoint(aPoint)
            {
                TimeMS = tMS
            };
            result.DataArray[0] = tS;
            result.DataArray[1] = I;
            result.DataArray[11] = E;
            result.DataArray[2] = Icm;
            result.DataArray[5] = P;
            result.DataArray[6] = Pcm;
            return result;
        }
    }
    /// <summary>
    /// Simulation timing that RunPstatSim overwrites. simDurationMS and nextPtMS are absolute
    /// times, not durations.
    /// </summary>
    private static long simDurationMS = 1000;
    private static long intervalMS = 10;
    private static long simOffsetMS = 0;
    private static long acqOffsetMS = 0;
    private static long nextPtMS = 100;
    private static bool IsSRev = false;

    public static void RunPstatOn(DataStatus aStatus, AcquireRunState aRunState, bool IsOn)
    {
        // Both flags are reset on every call, whether switching on or off.
        RunPstatDataValid = false;
        RunPstatFinished = false;
        if (IsOn)
        {
            aRunState.torvavo890.Set885Mode(1, 0);
            aRunState.PstatOn = true;
        }
        else
        {
            if (aRunState.PstatOn)
            {
                // Switching off happens only if the potentiostat is marked on. Current is set to
                // zero under current control, then the status is polled every 100 ms until S[4] is
                // 0 or status is unavailable.
                aRunState.I = 0;
                aRunState.ControlMode = E_ControlMode.Current;
                aRunState.torvavo890.Set885Mode(0, 0);
                int count = 0;
                while (true)
                {
                    Thread.Sleep(100);
                    count += 1;
                    double[]? S = null;
                    if (aRunState.torvavo890Available) S = aRunState.torvavo890.Get885Status();
                    bool b;
                    if (S == null) b = true;
                    else b = (S[4] == 0);
                    // The poll gives up after 100 tries, about 10 s, and PstatOn is cleared either
                    // way.
                    if (b || (count >= 100)) break; // Pstat is off
                }
                aRunState.PstatOn = false;
            }
        }
    }
    public static void RunPstatSim(
        double aDurationS,
        double aIntervalS,
        long aStartTimeMS)
    {
        // For example, duration 5 s, interval 0.1 s and start 2000 ms give simDurationMS 7000,
        // intervalMS 100 and nextPtMS 2100.
        simOffsetMS = aStartTimeMS;
        acqOffsetMS = MathUtils.UtcNowMS();
        simDurationMS = simOffsetMS + (long)(aDurationS * 1000);
        intervalMS = (long)(aIntervalS * 1000);
        nextPtMS = simOffsetMS + intervalMS;
        IsSRev = false;
    }
    public static void RunPSOn(DataStatus aStatus, AcquireRunState aRunState, bool IsOn)
    {
        if (IsOn)
        {
            // Switching on is skipped when already on. Otherwise the relay closes before the
            // output is enabled, and current starts at zero.
            if (aRunState.PSOn)
            {
                return;
            }
            aRunState.torvavo890.SetPSRelay(1);
            aRunState.torvavo890.SetPSOn(1);
            aRunState.I = 0;
            aRunState.ControlMode = E_ControlMode.Current;
            aRunState.PSOn = true;
        }
        else
        {
            if (aRunState.PSOn)
            {
                // The output is turned off before the relay opens. Polling waits until status flag
                // 14 is not 1 or status is null, up to 100 tries about 100 ms apart.
                aRunState.torvavo890.SetPSOn(0);
                aRunState.torvavo890.SetPSRelay(0);
                int count = 0;
                while (true)
                {
                    Thread.Sleep(100);
                    count += 1;
                    double[]? S = aRunState.torvavo890.GetStatus(true);
                    bool b;
                    if (S == null) b = true;
                    else b = (S[14] != 1);
                    if (b || (count >= 100)) break; // PS is off
                }
                aRunState.PSOn = false;
            }
        }
    }
    public static bool RunPstatStopStep(AcquireRunState aRunState)
    {
        // IsSRev is set first so that simulation ends in segment 0 even when no instrument is
        // present.
        IsSRev = true;
        if (!(aRunState.torvavo890Available)) return true;
            aRunState.torvavo890.Set885Mode(3, 0);
            int spatdataval;
            int count = 0;
            // Points are read back-to-back, with no delay, until segment 0 or no data, for at most
            // 100 reads. The method returns true in every case.
            do
            {
                double[]? EI = aRunState.torvavo890.Get885EIPoint();
                if (EI == null) spatdataval = 0;
                else spatdataval = (int)EI[5];
                count+=1;
            }
            while ((spatdataval > 0) && (count < 100));
            return true;

    }
}
