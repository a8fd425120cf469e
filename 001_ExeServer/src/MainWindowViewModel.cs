/*
 * WPF view model for the server's main window. Any thread can post status, warning and error text
 * into static concurrent queues, and a 200 ms dispatcher timer moves it into the bound collections
 * on the UI thread. When an error arrives, the timer restores the window and brings it forward no
 * more than once every 10 seconds. Two WMI watchers react to device arrival and removal, passing
 * matching IDs to LoadBase. The COM server object comes from a CLSID in settings, and the manual
 * connect command stores the id it returns in comID, which the send commands use as their
 * LoadsDict key.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ExeServer.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ExeServer;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Static so that the static logging methods and every instance share one list; entries are
    /// added only by TimerWinUpdate, which runs on the UI thread.
    /// </summary>
    private static readonly ObservableCollection<string> statusList = new();
    private static readonly ObservableCollection<string> errorList = new();
    private readonly DispatcherTimer timerWinTitle = new();
    private readonly DispatcherTimer timerPreventDelay = new();
    /// <summary>
    /// These static flags are read by the static logging methods. isLogEnable decides whether
    /// LogErrorMessageIf shows a message or only stores it in history, isBoostError makes errors
    /// and warnings flush that history first, and isDbg890 gates DbgMsgIf.
    /// </summary>
    private static bool isManualConnect = false;
    private static bool isBoostError = false;
    private static bool isLogEnable = false;
    private static bool isDbg890 = false;
    /// <summary>
    /// Can be written from any thread and is emptied only by TimerWinUpdate.
    /// </summary>
    public static readonly ConcurrentQueue<string> LogQueue = new();
    public static readonly ConcurrentQueue<string> ErrorQueue = new();
    /// <summary>
    /// Holds at most 100 "Log:" messages that were held back while logging was off.
    /// </summary>
    public static ConcurrentQueue<string> LogErrorHistory = new();
    private readonly List<string> logTypes = ["Normal log", "Errors/Alarms log"];
    private DateTime lastWindowShown = DateTime.MinValue;

    [ObservableProperty]
    private bool test890Visible;

    [ObservableProperty]
    private bool logEnabled;

    [ObservableProperty]
    private bool debugViewEnabled;

    [ObservableProperty]
    private int selectedLogType;

    [ObservableProperty]
    private bool isManualConnectEnabled;

    [ObservableProperty]
    private bool isManualDisconnectEnabled;

    [ObservableProperty]
    private bool addCR;

    [ObservableProperty]
    private string sendRS485Text;

    [ObservableProperty]
    private string sendLinesText;

    private int comID;
    private readonly IServer890 iServer;

    public MainWindowViewModel()
    {
        Application.Current.MainWindow.Title = TitleBar();

        // Copies the property into the static flag so that DbgMsgIf starts in step with the
        // checkbox.
        isDbg890 = DebugViewEnabled;
        AddCR = false;

        DbgMsg(TitleBar());

        timerWinTitle.Tick += TimerWinUpdate;
        timerWinTitle.Interval = new TimeSpan(0, 0, 0, 0, 200);
        timerWinTitle.Start();

        //Subscribe to Device Connect/Remove event
        WqlEventQuery arrivalEvent = new("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
        // WITHIN 2 makes WMI poll about every two seconds. Events are raised on a WMI worker
        // thread, not the UI thread.
        ManagementEventWatcher managementEventWatcher1 = new(arrivalEvent);
        managementEventWatcher1.EventArrived += Watcher_EventArrived;
        managementEventWatcher1.Start();

        WqlEventQuery removalEvent = new("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
        ManagementEventWatcher managementEventWatcher2 = new(removalEvent);
        managementEventWatcher2.EventArrived += Watcher_EventArrived2;
        managementEventWatcher2.Start();
        // Lets ErrorList_CollectionChanged turn logging off once the list gets too large.
        ErrorList.CollectionChanged += ErrorList_CollectionChanged;

        // If the class is not registered, the exception comes out of this constructor.
        var type = Type.GetTypeFromCLSID(Settings.Default.S890COMS);
        iServer = (IServer890)Activator.CreateInstance(type!)!;
        // Manual connect is available only when IsStartedByClient(false) returns false.
        IsManualConnectEnabled = !iServer.IsStartedByClient(false); //スタートアップアプリケーションで起動したかどうか

        //タイマー精度向上
        JalteMex.Utils.WinUtils.DisableCurrentProcessPowerThrottling();
        // The 1 ms period is released with TimeEndPeriod(1) in MainWindowClosing.
        JalteMex.Utils.WinUtils.TimeBeginPeriod(1);
    }

    /// <summary>
    /// After an add takes the list past 2000 entries (for example the 2001st), verbose logging is
    /// switched off, so LogErrorMessageIf sends later messages to the history buffer. Errors and
    /// warnings are still added.
    /// </summary>
    private void ErrorList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add) return;
        if (errorList.Count <= 2000) return;

        isLogEnable = false;
        LogEnabled = false;
    }

    public static ObservableCollection<string> StatusList => statusList;
    public static ObservableCollection<string> ErrorList => errorList;
    public static bool IsManualConnect { get => isManualConnect; set => isManualConnect = value; }
    public string IniFile { get; set; }
    public List<string> LogTypes => logTypes;

    [RelayCommand]
    private void LogSelChanged(object o)
    {
        //ログタイプ変更
        var cmb = o as ComboBox;
        // Index 1 matches "Errors/Alarms log" in logTypes.
        if (cmb != null)
            isBoostError = cmb.SelectedIndex == 1;
    }

    [RelayCommand]
    private static void ClearErrorClicked() => errorList.Clear();

    [RelayCommand]
    private static void CopyToClipboardClicked()
    {
        try
        {
            Clipboard.SetText(string.Join("\n", ErrorList));
        }
        catch (System.Runtime.InteropServices.COMException e)
        {
            // Clipboard access can fail with a COMException when another process holds the
            // clipboard; the failure is reported in the error list.
            LogErrorMessage("Error copying to clipboard: " + e.Message);
        }
    }

    [RelayCommand]
    private void LogEnableClicked() => isLogEnable = LogEnabled;

    [RelayCommand]
    private void DebugViewEnableClicked() => isDbg890 = DebugViewEnabled;

    [RelayCommand]
    private void SendRS485()
    {
        // comID stays 0 until ManualConnect succeeds, so before then the lookup uses key 0.
        if (!LoadBase.LoadsDict.TryGetValue(comID, out var d890))
        {
            LogErrorMessage("No active Load890 instance found.");
            return;
        }

        if (string.IsNullOrWhiteSpace(SendRS485Text)) return;
        // The optional carriage return is added only on this RS485 path.
        var ext = AddCR ? "\r" : "";
        d890.SendRS485Direct(SendRS485Text + ext);
    }

    [RelayCommand]
    private void SendLines()
    {
        if (string.IsNullOrWhiteSpace(SendLinesText)) return;
        if (!LoadBase.LoadsDict.TryGetValue(comID, out var d890))
        {
            LogErrorMessage("No active Load890 instance found.");
            return;
        }

        d890.SendLinesDirect(SendLinesText);
    }

    [RelayCommand]
    private void SendSelected(object o)
    {
        var tbox = o as TextBox;
        // Only the highlighted part of the TextBox passed as the command parameter is sent.
        var cmd = tbox!.SelectedText;
        if (string.IsNullOrWhiteSpace(cmd)) return;
        if (!LoadBase.LoadsDict.TryGetValue(comID, out var d890))
        {
            LogErrorMessage("No active Load890 instance found.");
            return;
        }

        d890.SendLinesDirect(cmd);
    }

    private void Watcher_EventArrived(object? sender, EventArrivedEventArgs e)
    {
        var targetInstance = (ManagementBaseObject)e.NewEvent!["TargetInstance"];
        Trace.WriteLine($"Device added: {targetInstance.Properties["PNPDeviceID"].Value}");
        // The PNPDeviceID is split on backslashes. For example, "USB\VID_03EB&PID_8007\12" gives
        // portType "VID_03EB&PID_8007" and serial "12", which leads to ActivateDevice(12).
        var deviceID = (targetInstance.Properties["PNPDeviceID"].Value.ToString() ?? string.Empty).Split('\\');
        var portType = deviceID[1];

        // Only two ID patterns go on; the second also requires the bus part to be "USB". Every
        // other device returns here.
        switch (portType)
        {
            case @"VID_03EB&PID_8007": //気圧計かもしれない
                break;

            case @"VID_FFFF&PID_FFFF" when deviceID[0] == "USB": //S890かもしれない
                break;

            default:
                return;
        }

        var serial = deviceID[2];

        //S890のポートが使用された
        if (portType == @"VID_FFFF&PID_FFFF" && deviceID[0] == "USB")
        {
            // This device type passes the raw serial string, while the other type needs a serial
            // that parses as an integer.
            LoadBase.ActivatePstat(serial);
            return;
        }

        if (int.TryParse(serial, out var idx))
        {
            LoadBase.ActivateDevice(idx);
        }
        else
            Trace.WriteLine("Failed to parse serial number: " + serial);
    }

    /// <summary>
    /// Mirrors Watcher_EventArrived for removal, calling the matching Deactivate methods.
    /// </summary>
    private void Watcher_EventArrived2(object? sender, EventArrivedEventArgs e)
    {
        var targetInstance = (ManagementBaseObject)e.NewEvent!["TargetInstance"];
        Trace.WriteLine($"Device removed: {targetInstance.Properties["PNPDeviceID"].Value}");
        var deviceID = (targetInstance.Properties["PNPDeviceID"].Value.ToString() ?? string.Empty).Split('\\');
        var portType = deviceID[1];

        switch (portType)
        {
            case @"VID_03EB&PID_8007": //気圧計かもしれない
                break;

            case @"VID_FFFF&PID_FFFF" when deviceID[0] == "USB": //S890かもしれない
                break;

            default:
                return;
        }

        var serial = deviceID[2];

        //S890のポートが使用された
        if (portType == @"VID_FFFF&PID_FFFF" && deviceID[0] == "USB")
        {
            LoadBase.DeactivatePstat(serial);
            return;
        }

        if (int.TryParse(serial, out var idx))
        {
            LoadBase.DeactivateDevice(idx);
        }
        else
            Trace.WriteLine("Failed to parse serial number: " + serial);
    }

    private void TimerWinUpdate(object? sender, EventArgs e)
    {
        // Draining both queues on each tick keeps every change to the bound collections on the UI
        // thread.
        while (LogQueue.TryDequeue(out var msg))
        {
            statusList.Add(msg);
        }
    
        while (ErrorQueue.TryDequeue(out var msg))
        {
            errorList.Add(msg);

            // A minimized window is restored for every error, but Show/Activate is throttled.
            // Because lastWindowShown starts at MinValue, the first error brings the window
            // forward at once.
            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                Application.Current.MainWindow.WindowState = WindowState.Normal;

            if (!Application.Current.MainWindow.IsActive)
            {
                if (DateTime.Now - lastWindowShown > TimeSpan.FromSeconds(10))
                {
                    lastWindowShown = DateTime.Now;
                    Application.Current.MainWindow.Show();
                    Application.Current.MainWindow.Activate();    //Bring to front
                }
            }
        }
    }

    public static void LogErrorMessageIf(string msg)
    {
        // With logging off, messages go into a rolling history. When the count is above 99 the
        // oldest is dropped before the new one is queued, so at most 100 are kept.
        if (isLogEnable) ErrorQueue.Enqueue("Log: " + msg);
        else
        {
            if (LogErrorHistory.Count > 99)
                LogErrorHistory.TryDequeue(out _);      //直近100件を保存

            LogErrorHistory.Enqueue("Log: " + msg);
        }
        // The debug trace runs whichever branch was taken, gated only by isDbg890.
        DbgMsgIf(msg);
    }

    public static void LogErrorMessage(string msg)
    {
        // In the Errors/Alarms mode, held-back log lines are queued ahead of the error so they
        // appear as its lead-up. The history is left empty afterwards.
        if (isBoostError)
            while (LogErrorHistory.Count > 0)
            {
                if (LogErrorHistory.TryDequeue(out var s))
                    ErrorQueue.Enqueue(s);
            }

        ErrorQueue.Enqueue("Error: " + msg);
        DbgMsgE(msg);
    }

    public static void LogWarningMessage(string msg)
    {
        if (isBoostError)
            while (LogErrorHistory.Count > 0)
            {
                if (LogErrorHistory.TryDequeue(out var s))
                    ErrorQueue.Enqueue(s);
            }

        ErrorQueue.Enqueue("Warning: " + msg);
        DbgMsgE(msg);
    }

    public static void LogStatusMessage(string msg)
    {
        // Status text is queued regardless of any flag.
        LogQueue.Enqueue(msg);
        DbgMsg(msg);
    }

    [RelayCommand]
    private void ManualConnect()
    {
        var args = Environment.GetCommandLineArgs();
        // A first command-line argument replaces whatever IniFile already holds.
        if (args.Length > 1) IniFile = args[1];
        IsManualConnect = true;
        comID = iServer.Connect(IniFile);
        // A returned id of 0 counts as failure, and the buttons stay as they are; IsManualConnect
        // has already been set to true.
        if (comID == 0) return;
        IsManualConnectEnabled = false;
        IsManualDisconnectEnabled = true;
        var ini = new JalteMex.TORVAVOConfigIni(IniFile, false);
        // A value of 1 for Program/Test890USB in the INI file shows the test controls and turns
        // verbose logging on.
        Test890Visible = ini.Read(0, "Program", "Test890USB") == 1;
        if (Test890Visible) isLogEnable = true;
    }

    [RelayCommand]
    private void ManualDisconnect()
    {
        // Does nothing unless a connection id is held, so repeated clicks are harmless.
        if (comID > 0)
        {
            Test890Visible = false;
            iServer.Disconnect(comID);
            comID = 0;
            IsManualConnectEnabled = true;
            IsManualDisconnectEnabled = false;
            isLogEnable = false;
        }
    }

    private static string TitleBar() => "S890 COM v1.0.38  (e9f5a8a)";

    public ICommand ShowWindowCommand
    { 
        get
        {
            // Each get builds a new command. CanExecute follows window visibility, so Show is
            // enabled only while the window is hidden, and Hide only while it is visible.
            return new DelegateCommand
            {
                CommandAction = () =>
                {
                    Application.Current.MainWindow.Show();
                },
                
                CanExecuteFunc = () => 
                {
                    if (Application.Current.MainWindow != null)
                        return !Application.Current.MainWindow.IsVisible;
                    return false;
                }
            };
        }
    }

    public ICommand HideWindowCommand
    { 
        get
        {
            return new DelegateCommand
            {
                CommandAction = () =>
                {
                    Application.Current.MainWindow.Hide();
                },
                
                CanExecuteFunc = () => 
                {
                    if (Application.Current.MainWindow != null)
                        return Application.Current.MainWindow.IsVisible;
                    return false;
                }
            };
        }
    }

    public ICommand ExitApplicationCommand
    {
        get
        {
            return new DelegateCommand
            {
                CommandAction = () =>
                { 
                    Application.Current.Shutdown();
                }
            };
        }
    }

    [RelayCommand]
    private void MainWindowClosing(CancelEventArgs e)
    {
        // The confirmation appears only while the server reports a reference count above 0.
        // Answering No cancels the close; otherwise closing goes ahead.
        if (iServer.GetRefCount() > 0)
        {
            var result = MessageBox.Show($"One or more FuelCell5 clients may be connected to this\nCOM Server.\n\nManually closing this application may cause those\nclient application(s) to fail.\n\nAre you sure you want to close this application?", "COM Server Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }
            JalteMex.Utils.WinUtils.TimeEndPeriod(1); //解除
        }
    }

    /// <summary>
    /// Separate trace categories keep status, error/warning and optional log output apart in a
    /// trace listener.
    /// </summary>
    public static void DbgMsg(string msg) => Trace.WriteLine(msg, "FC5COM");
    public static void DbgMsgE(string msg) => Trace.WriteLine(msg, "FC5COME");
    public static void DbgMsgIf(string msg) => Trace.WriteLineIf(isDbg890, msg, "FC5COML");
}
