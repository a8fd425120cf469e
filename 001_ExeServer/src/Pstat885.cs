/*
 * Drives a USB HID potentiostat through one worker thread per instance, which runs a list of
 * measurement steps. Discover enumerates HID devices and builds one instance per serial number.
 * Connect reads range calibration, creates the FRA helper and starts ThreadExecute, which passes
 * queued commands to the Set methods and then advances a state machine held in
 * m_ExecutionLogic.Point.ConnectState: Start, Cell, OC1, OC2, Next, Measure, Paused, Stopping,
 * Stopped and Load. Every device exchange goes through OutIn, which sends one output report and
 * reads one input report, or through OutOk, which expects the reply "A". Other threads read
 * measured points through Get885EIPoint, ResultPoint and daStatus, the state shared between
 * threads.
 */
using HidSharp;
using JalteMex;
using JalteMex.S890;
using static JalteMex.S890.IMessages;
using JalteMex.Utils;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using PstatStep = ExeServer.Properties.PstatLogic.Step;
using PstatExecutionState = ExeServer.Properties.PstatLogic.ExecutionState;
using PstatStepSettings = ExeServer.Properties.PstatSettings.StepSettings;
using PstatStepType = ExeServer.Properties.PstatSettings.StepType;
using PstatBandwidth = ExeServer.Properties.PstatSettings.Bandwidth;
using PstatStaticStep = ExeServer.Properties.PstatStaticSteps.StaticStep;
using PstatCycleStep = ExeServer.PstatCycleSteps.CycleStep;
using PstatRepeatStep = ExeServer.PstatRepeatSteps.RepeatStep;

namespace ExeServer {
    /// <summary>
    /// Models numbered above 8850 take the RomIsG branches: they read their status string from the
    /// READEI reply, accept device-side current and potential alarm limits and can switch to
    /// galvanostatic mode. Model 886 reads a separate STATUS reply, stays in potentiostatic mode
    /// and reports only an overload flag.
    /// </summary>
    public class Pstat885 {
        /// <summary>
        /// Keyed by the serial number the constructor reads, and filled by Discover. When Discover
        /// sees a known key again it rebinds the HidDevice on the existing instance instead of
        /// replacing it, so that instance keeps its step list, its settings and its running thread.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<int, Pstat885> PstatDict = new System.Collections.Generic.Dictionary<int, Pstat885>();
        public static readonly System.Collections.Generic.HashSet<int> PstatInUse = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Both the getter and the setter build a new PstatPoint under m_SyncResultPoint, so a
        /// reader on another thread never holds the object the worker is writing. The worker stores
        /// the current point here on every pass through DoSaveStatus, and Get885EIPoint falls back
        /// to it when no queued points are left.
        /// </summary>
        public PstatPoint ResultPoint {
            get {
                lock (m_SyncResultPoint) {
                    return new PstatPoint(m_ResultPoint);
                }
            }
            set {
                lock (m_SyncResultPoint) {
                    m_ResultPoint = new PstatPoint(value);
                }
            }
        }
        /// <summary>
        /// Together with IsPstatLockChanging this forms a handshake with outside code, guarded by
        /// one shared lock object. DoStart sets both true, and DoCell waits until Changing has been
        /// set false through the public setter. DoStopped waits for Changing to be false again,
        /// then sets Locked false and Changing true.
        /// </summary>
        public bool IsPstatLocked {
            get {
                lock (m_SyncPstatLock) {
                    return m_IsPstatLocked;
                }
            }
            set {
                lock (m_SyncPstatLock) {
                    m_IsPstatLocked = value;
                }
            }
        }
        public bool IsPstatLockChanging {
            get {
                lock (m_SyncPstatLock) {
                    return m_IsPstatLockChanging;
                }
            }
            set {
                lock (m_SyncPstatLock) {
                    m_IsPstatLockChanging = value;
                }
            }
        }
        /// <summary>
        /// True for model numbers 8851 and 8852, false for 886. Most command choices in this class
        /// branch on this flag, so a new model number above 8850 gets the G behaviour everywhere.
        /// </summary>
        private bool RomIsG => m_ModelNumberG > 8850;
        /// <summary>
        /// Clamps a potential to plus or minus m_MaxVRange: with the default of 3, a level of 3.4
        /// becomes 3 and -5 becomes -3. LimitI does the same with the full-scale current of the
        /// range now held in CommandSettings, using the value Connect read into
        /// m_IRangeAndBandwidth.
        /// </summary>
        private double LimitE(double aVal) => Math.Clamp(aVal, -m_MaxVRange, m_MaxVRange);
        private double LimitI(double aVal) => Math.Clamp(aVal, -m_IRangeAndBandwidth[(int)m_ExecutionLogic.CommandSettings.IRange], m_IRangeAndBandwidth[(int)m_ExecutionLogic.CommandSettings.IRange]);
        /// <summary>
        /// On G firmware the status string arrives as the fifth field of the READEI reply, so no
        /// request is made and "" is returned. The other model needs a STATUS round trip, and
        /// CmdGet then decodes that reply in place of a status field.
        /// </summary>
        private string CmdSts() {
            if (RomIsG) return "";
            else return OutIn(HID_885G.STATUS);
        }
        /// <summary>
        /// Sends READEI and splits the space-separated reply into current, potential, buffered
        /// sample count, scan state and, on G firmware, the status string. The device reports both
        /// values with the opposite sign, so they are negated here. A parse or index failure, such
        /// as a status string shorter than 9 characters on G firmware, is caught and logged. The
        /// result then has IsValid false and keeps whatever fields were already set. m_Validate is
        /// cleared first so OutIn does not log this routine reply.
        /// </summary>
        private ReadEIValues CmdGet(string status) {
            m_Validate = false;
            string got = OutIn(HID_885G.READEI);
            ReadEIValues ret = new ReadEIValues {
                IsValid = true
            };
            try {
                string[] split = got.Split(new char[] { ' ' });
                ret.I = -UTILS.ParseOrDef(split[0], 0d);
                ret.E = -UTILS.ParseOrDef(split[1], 0d);
                ret.BufferCount = UTILS.ParseOrDef(split[2], 0);
                ret.ScanState = (E_PstatScanState)UTILS.ParseOrDef(split[3], 0);
                if (RomIsG) status = split[4];
                // Status characters are read by position. Index 1 equal to '1' means cell on, and
                // index 3 equal to 'L' overrides that with Load. On G firmware, index 5 equal to
                // 'I' selects Gstat mode and characters 7 and 8 hold a hex alarm byte. On the
                // other model, index 5 equal to '1' is the overload flag and all four limit alarms
                // stay false.
                ret.CellState = (status[1] == '1') ? E_CellState.CellOn : E_CellState.CellOff;
                if (status[3] == 'L')
                    ret.CellState = E_CellState.Load;
                if (RomIsG) {
                    ret.CellMode = (status[5] == 'I') ? E_CellMode.Gstat : E_CellMode.Pstat;
                    // Example: the two characters "05" give v = 5. Bits 1 and 4 are set, so
                    // AlarmMaxE and AlarmMaxI are true and AlarmMinE and AlarmMinI are false. The
                    // value 0x10 sets AlarmHost.
                    int v = Convert.ToInt32(status.Substring(7, 2), 16);
                    ret.AlarmOverload = false;
                    ret.AlarmMaxE = ((v & 1) == 1);
                    ret.AlarmMinE = ((v & 2) == 2);
                    ret.AlarmMaxI = ((v & 4) == 4);
                    ret.AlarmMinI = ((v & 8) == 8);
                    ret.AlarmHost = ((v & 0x10) == 0x10);
                } else {
                    ret.CellMode = E_CellMode.Pstat;
                    ret.AlarmOverload = status[5] == '1';
                    ret.AlarmMinE = false;
                    ret.AlarmMaxE = false;
                    ret.AlarmMinI = false;
                    ret.AlarmMaxI = false;
                }
                // A count equal to uint.MaxValue is treated as a lost buffer. The device buffer is
                // flushed, one more READEI reply is read and dropped, and the sample is returned
                // invalid with count 0, which ends DoMeasure's read loop for this pass.
                if (ret.BufferCount == uint.MaxValue) {
                    MainWindowViewModel.LogErrorMessage(LogName + $"Pstat: READEIValues {got} buffer lost");
                    OutOk(HID_885G.FLUSH, "");
                    OutIn(HID_885G.READEI, "");
                    ret.BufferCount = 0;
                    ret.IsValid = false;
                }
                // A count of 9 or more is logged and marked invalid, but BufferCount keeps its
                // value. DoMeasure therefore skips this sample and still keeps reading, because it
                // continues while the count is above zero.
                if (ret.BufferCount >= 9) {
                    MainWindowViewModel.LogErrorMessage(LogName + $"Pstat: READEIValues {got} buffer > 8");
                    ret.IsValid = false;
                }
                if (ret.IsValid && ret.BufferCount > 0)
                    MainWindowViewModel.LogErrorMessageIf(LogName + $"Pstat: READEI {got}");
            } catch (Exception e) {
                MainWindowViewModel.LogErrorMessage($"{LogName}Pstat: ReadEIValues: {e.Message}\n{e.ToString()}");
                ret.IsValid = false;
            }
            return ret;
        }
        private const int kMaxStepState = 1000;
        /// <summary>
        /// Delays in milliseconds measured against MathUtils.UtcNowMS. Stopped waits kStopDelayMS
        /// before entering Load, OC1 runs until kCellDelayMS after the relay switch, and OC2 runs
        /// for kOCDelayMS. kMinStepTime is the smallest time, in seconds, that one reported sample
        /// (n readings of dt) may span.
        /// </summary>
        private const int kStopDelayMS = 1000;
        private const int kCellDelayMS = 1500;
        private const int kOCDelayMS = 500;
        private const double kMinStepTime = 0.01;
        /// <summary>
        /// m_ADCPRD is the number of milliseconds one reported sample covers, n * dt * 1000, set by
        /// DoNext and added to Point.TimeMS for every sample in DoMeasure. m_EndTime is the
        /// Point.TimeMS at which an OC or static step ends. m_WaitTimeMS gathers settling time
        /// during step setup.
        /// </summary>
        private long m_ADCPRD;
        private long m_EndTime;
        private long m_WaitTimeMS;
        private LoadShared m_Load;
        /// <summary>
        /// Prefix placed before every log line from this instance and passed on to the FRA helper,
        /// so messages from several devices can be told apart.
        /// </summary>
        public string LogName = "";
        /// <summary>
        /// Letters sent with the 'I' and 'W' commands, indexed by the integer value of the range or
        /// bandwidth. DoStart sends index 1 while recording IRange High, and index 2 while
        /// recording Bandwidth Low, so CommandSettings must match these positions.
        /// </summary>
        private readonly char[] m_FRange = new char[] { 'U', 'H', 'M', 'L' };
        private readonly char[] m_Bandwidth = new char[] { 'U', 'H', 'L' };
        public bool Available;
        /// <summary>
        /// Status block published by DoSaveStatus, with a layout described there. Readers on other
        /// threads must lock the array itself, as DoSaveStatus does, to see a consistent set of
        /// values.
        /// </summary>
        public readonly double[] daStatus = new double[32];
        private HidDevice m_HidDevice;
        public FRA880 Fra;
        private readonly System.Collections.Generic.List<PstatStep> m_ListOfSteps = new System.Collections.Generic.List<PstatStep>();
        private readonly object m_SyncResultPoint = new object();
        private PstatPoint m_ResultPoint = new PstatPoint();
        /// <summary>
        /// Carries point snapshots from the worker to Get885EIPoint. DoSaveData caps it at the 100
        /// newest entries, and SetClear empties it.
        /// </summary>
        private readonly ConcurrentQueue<PstatPoint> m_SavedStates = new ConcurrentQueue<PstatPoint>();
        /// <summary>
        /// Full-scale current per range index 1 to 3, read with RRATEI in Connect. Index 0 is never
        /// written here and stays 0. m_IScaleFRA holds the FRA current scale for the same indexes
        /// and is written only on G firmware.
        /// </summary>
        private readonly double[] m_IRangeAndBandwidth = new double[4];
        private readonly double[] m_IScaleFRA = new double[4];
        /// <summary>
        /// Largest potential magnitude accepted by LimitE and by the G limit commands. The default
        /// of 3 holds for the other model, while G firmware replaces it with its RRATEV reply in
        /// Connect.
        /// </summary>
        private double m_MaxVRange = 3;
        private double m_VScaleFRA = 1;
        /// <summary>
        /// The last measured potential and current, copied in DoSaveStatus only while the FRA
        /// reports Idle. SetZMux writes these to the analog outputs, so during a sweep it uses the
        /// values from before the sweep began.
        /// </summary>
        private double m_ReportingE;
        private double m_ReportingI;
        private readonly object m_SyncPstatLock = new object();
        private bool m_IsPstatLocked;
        private bool m_IsPstatLockChanging;
        /// <summary>
        /// Other threads enqueue commands here, and only ThreadExecute dequeues them. The Set
        /// methods, and every change to the step list, therefore run on the worker thread between
        /// state-machine passes.
        /// </summary>
        public readonly ConcurrentQueue<MsgAsyncBase> MsgAsyncQueue = new ConcurrentQueue<MsgAsyncBase>();
        private Thread m_Thread;
        /// <summary>
        /// Holds the running state: the current point, the step index and current step, the
        /// settings the device was last given (CommandSettings), the settings wanted by the current
        /// step (StepSettings), the defaults for new steps, and the filter and scan counters used
        /// in DoMeasure.
        /// </summary>
        private readonly PstatExecutionState m_ExecutionLogic = new PstatExecutionState();
        private readonly double m_Version;
        private readonly int m_SN;
        private readonly int m_ModelNumberG;
        private readonly string m_DescriptionG;
        /// <summary>
        /// One-shot flag. When false, OutIn skips the debug log of the next reply and then sets it
        /// back to true, so each clear suppresses exactly one log line.
        /// </summary>
        private bool m_Validate = true;
        /// <summary>
        /// Reset before each write and read so the log text can show how long the exchange took.
        /// </summary>
        private readonly DeltaTimer m_DT = new DeltaTimer();
        /// <summary>
        /// Queries the ID and the version, then reads the serial number with a request chosen by
        /// model: the raw text "n" for "886" and RSNUM_GTYPE for "8851" and "8852". An unknown ID
        /// gets the "unknown: " prefix, so its integer parse fails and the constructor throws;
        /// Discover catches and logs that.
        /// </summary>
        public Pstat885(HidDevice hiddev) {
            m_HidDevice = hiddev;
            string id = OutIn(HID_885G.ID);
            string ver = OutIn(HID_885G.VER);
            string sn = "";
            switch (id) {
            case "886":
                sn = OutIn((HID_885G)0, "n");
                break;
            case "8851":
            case "8852":
                sn = OutIn(HID_885G.RSNUM_GTYPE);
                break;
            default:
                MainWindowViewModel.LogErrorMessage("Unknown model " + id);
                id = "unknown: " + id;
                break;
            }
            // All three replies must parse as integers or the constructor throws. The version is
            // given in hundredths, so a reply of "123" becomes 1.23. OutIn returns "" on any
            // exchange failure, which also ends up in the throw.
            if (int.TryParse(ver, out int version) && int.TryParse(sn, out int serial) && int.TryParse(id, out int model)) {
                m_Version = version / 100.0;
                m_SN = serial;
                m_ModelNumberG = model;
                m_DescriptionG = $"Ralritec Pstat {(m_ModelNumberG == 886 ? "885-HS" : "885g")} ID:{m_ModelNumberG} VER:{m_Version} SN:{m_SN} ";
                MainWindowViewModel.LogStatusMessage("Pstat found: " + m_DescriptionG);
            } else
                throw new Exception($"Pstat not defined: {id} {ver} {sn}");
        }
        /// <summary>
        /// Callback for FRA880. Only attenuator number 1 counts as on. When the request matches the
        /// cached ZAtten1 state nothing is sent, so repeated calls cost no device exchange. It
        /// always returns true.
        /// </summary>
        public bool SetZAtten(int aAttenNo) {
            bool aActivityId = aAttenNo == 1;
            if (aActivityId == m_ExecutionLogic.ZAtten1) return true;
            m_ExecutionLogic.ZAtten1 = aActivityId;
            OutOk($"ZATTEN {aAttenNo}");
            return true;
        }
        /// <summary>
        /// Writes the last reported current and potential to analog outputs 1 and 2 as values
        /// between -5 and 5. The current is scaled to its share of the full scale of the active
        /// range: 0.05 in a range of 0.1 gives 2.5, and 0.3 gives 15, which is clamped to 5. The
        /// potential is only clamped. The method returns false.
        /// </summary>
        public bool SetZMux(int aMuxNo) {
            double v = m_ReportingI * 5 / m_IRangeAndBandwidth[(int)m_ExecutionLogic.CommandSettings.IRange];
            if (v < -5) v = -5;
            if (v > 5) v = 5;
            string s = LoadComms.FloatToStr(v, 8, 4);
            OutIn(HID_885G.SA, "1 " + s);
            v = m_ReportingE;
            if (v < -5) v = -5;
            if (v > 5) v = 5;
            s = LoadComms.FloatToStr(v, 8, 4);
            OutIn(HID_885G.SA, "2 " + s);
            return false;
        }
        /// <summary>
        /// These methods are passed to FRA880 as callbacks. The amplitude methods divide by the FRA
        /// scale of the range now in CommandSettings, or by the potential scale, both read in
        /// Connect. GetLoadIsCC reports true only while the cell is in Gstat mode.
        /// </summary>
        public double GetZamplitudeI(double newAmpl, double newFreq) => newAmpl / m_IScaleFRA[(int)m_ExecutionLogic.CommandSettings.IRange];
        public double GetZamplitudeV(double newAmpl, double newFreq) => newAmpl / m_VScaleFRA;
        public double GetScaleIToFRA() => m_IScaleFRA[(int)m_ExecutionLogic.CommandSettings.IRange];
        public double GetScaleVToFRA() => m_VScaleFRA;
        public bool GetLoadAllowsHFR() => false;
        public bool GetLoadIsCC() => m_ExecutionLogic.CellMode == E_CellMode.Gstat;
        /// <summary>
        /// Each pass first handles queued commands, then runs the handler for the current
        /// ConnectState, hands the latest point to the FRA and publishes status. A cancellation
        /// request only clears go, so the pass already under way still finishes before the loop
        /// ends.
        /// </summary>
        private void ThreadExecute(CancellationToken ct) {
            try {
                bool go = true;
                while (go) {
                    if (ct.IsCancellationRequested) go = false;
                    bool msgChangedMode = false;
                    // Reading stops after a mode message so the state machine acts on the new mode
                    // before any command queued behind it. Those commands are read on the next
                    // pass, where CanSet judges them against the new state.
                    while (!msgChangedMode && !MsgAsyncQueue.IsEmpty) {
                        if (MsgAsyncQueue.TryDequeue(out var msg)) {
                            // Each continue returns only to the test of the inner loop. After
                            // MsgTerminate, the messages still in the queue are handled in this
                            // pass and the state handler runs once more before the outer loop
                            // ends. Term and Booster messages are taken and ignored, and any other
                            // type is logged as unknown.
                            if (msg is MsgTerminate) { Disconnect(); go = false; continue; } else if (msg is MsgSet885Clear) { SetClear(); continue; } else if (msg is MsgSet885AddOC) { SetAddOC(msg as MsgSet885AddOC); continue; } else if (msg is MsgSet885AddPStatic) { SetAddPStatic(msg as MsgSet885AddPStatic); continue; } else if (msg is MsgSet885AddPCycle) { SetAddPCycle(msg as MsgSet885AddPCycle); continue; } else if (msg is MsgSet885AddGStatic) { SetAddGStatic(msg as MsgSet885AddGStatic); continue; } else if (msg is MsgSet885AddGCycle) { SetAddGCycle(msg as MsgSet885AddGCycle); continue; } else if (msg is MsgSet885AddRepeatBegin) { SetAddRepeatBegin(msg as MsgSet885AddRepeatBegin); continue; } else if (msg is MsgSet885AddRepeatEnd) { SetAddRepeatEnd(msg as MsgSet885AddRepeatEnd); continue; } else if (msg is MsgSet885Pstat) { SetPstat(msg as MsgSet885Pstat); continue; } else if (msg is MsgSet885Limits) { SetLimits(msg as MsgSet885Limits); continue; } else if (msg is MsgSet885Mode) { SetMode(msg as MsgSet885Mode); msgChangedMode = true; continue; } else if (msg is MsgSet885Term || msg is MsgSet885Booster) { continue; } else if (msg is MsgSet880_885SweepClear) { Fra.Set880SweepClear(); continue; } else if (msg is MsgSet880_885SweepAdd) { Fra.Set880_885SweepAdd(msg as MsgSet880_885SweepAdd); continue; } else if (msg is MsgSet880_885SweepMode) { Fra.Set880_885SweepMode(msg as MsgSet880_885SweepMode); continue; }
                            MainWindowViewModel.LogErrorMessage($"Unknown Command: {msg}");
                        }
                    }
                    // Next and Stopping are passing states. The handler loop runs again at once,
                    // so the state they lead to (Measure, Paused or Stopped) starts in the same
                    // pass without the sleep. Load has no handler, and the worker idles there
                    // until a mode message arrives.
                    do {
                        switch (m_ExecutionLogic.Point.ConnectState) {
                        case E_ConnectState.Start:
                            DoStart(); break;
                        case E_ConnectState.Cell:
                            DoCell(); break;
                        case E_ConnectState.OC1:
                            DoOC1(); break;
                        case E_ConnectState.OC2:
                            DoOC2(); break;
                        case E_ConnectState.Next:
                            DoNext(); break;
                        case E_ConnectState.Measure:
                            DoMeasure(); break;
                        case E_ConnectState.Paused:
                            DoPaused(); break;
                        case E_ConnectState.Stopping:
                            DoStopping(); break;
                        case E_ConnectState.Stopped:
                            DoStopped(); break;
                        case E_ConnectState.Skip:
                            DoSkip(); break;
                        case E_ConnectState.SkipToEnd:
                            DoSkipToEnd(); break;
                        case E_ConnectState.Load:
                            break;
                        default: MainWindowViewModel.LogErrorMessage($"Unknown state: {m_ExecutionLogic.Point.ConnectState}"); break;
                        }
                    } while (m_ExecutionLogic.Point.ConnectState == E_ConnectState.Next || m_ExecutionLogic.Point.ConnectState == E_ConnectState.Stopping);
                    // Runs after the state handler in every state, so the FRA always sees the
                    // time, potential and current set in this pass.
                    Fra.DoWork(m_ExecutionLogic.Point.TimeMS, m_ExecutionLogic.Point.E, m_ExecutionLogic.Point.I);
                    DoSaveStatus();
                    // Measure runs without sleeping so the device buffer is read as fast as the
                    // exchanges allow. Every other state polls about once per millisecond.
                    if (m_ExecutionLogic.Point.ConnectState != E_ConnectState.Measure)
                        Thread.Sleep(1);
                }
            } catch (Exception e) {
                // An exception ends the loop and is thrown again on the UI dispatcher, wrapped
                // with this thread's id, so it reaches the application's exception handling there.
                // Because Invoke is synchronous, the worker waits until the dispatcher has run
                // that callback.
                int threadId = Thread.CurrentThread.ManagedThreadId;
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send,
                    new System.Windows.Threading.DispatcherOperationCallback(_ => throw new Exception($"Exception forwarded from PSTAT worker thread {threadId}.", e)), null);
            }
            // Only the cancellation flag tells the two endings apart. An exception forwarded above
            // also reaches this point and is logged as a terminate stop unless cancellation was
            // requested.
            if (ct.IsCancellationRequested) {
                MainWindowViewModel.DbgMsg("pstat worker stopping on ct request");
            } else {
                MainWindowViewModel.DbgMsg("pstat worker stopping on terminate message");
            }
        }
        /// <summary>
        /// Puts the device into a known idle setup. On G firmware all five alarm sources are
        /// disabled and cleared; on the other model the overload is reset. It then selects range
        /// index 1 and bandwidth index 2, sets the sample and DAC periods and flushes the buffer.
        /// CommandSettings is reset to match what was sent, so DoNext sends range, bandwidth and
        /// limit commands only where a step differs. StepIndex -1 makes the first DoNext pick step
        /// 0.
        /// </summary>
        public void DoStart() {
            if (RomIsG) {
                OutOk(HID_885G.ALMSET, "H 0");
                OutOk(HID_885G.ALMSET, "A 0");
                OutOk(HID_885G.ALMSET, "I 0");
                OutOk(HID_885G.ALMSET, "V 0");
                OutOk(HID_885G.ALMSET, "E 0");
                OutOk(HID_885G.ALMCLR, "H 0");
                OutOk(HID_885G.ALMCLR, "A 0");
                OutOk(HID_885G.ALMCLR, "I 0");
                OutOk(HID_885G.ALMCLR, "V 0");
                OutOk(HID_885G.ALMCLR, "E 0");
            } else {
                OutOk(HID_885G.RSTOVR_HSType);
            }
            OutOk((HID_885G)'I', $"{m_FRange[1]}");
            OutOk((HID_885G)'W', $"{m_Bandwidth[2]}");
            OutOk(HID_885G.SETDWNCVT, "200");
            OutOk(HID_885G.DITHERMODE, "0");
            OutOk(HID_885G.ADCPRD, "0.00100");
            OutOk(HID_885G.DACPRD, "0.001");
            OutOk(HID_885G.FLUSH);
            m_ExecutionLogic.Point.ConnectState = E_ConnectState.Cell;
            m_ExecutionLogic.Point.CellState = E_CellState.Unknown;
            m_ExecutionLogic.Point.StepNo = 0;
            m_ExecutionLogic.Point.OverloadState = false;
            m_ExecutionLogic.Point.AlarmSources = 0;
            m_ExecutionLogic.Point.TermState = false;
            // Starts the lock handshake. DoCell does nothing until IsPstatLockChanging has been
            // set false through its public setter.
            IsPstatLocked = true;
            IsPstatLockChanging = true;
            m_ExecutionLogic.Point.ScanState = E_PstatScanState.NotScanning;
            m_ExecutionLogic.StepSettings = new PstatStepSettings(m_ExecutionLogic.DefaultSettings);
            m_ExecutionLogic.CommandSettings = new PstatStepSettings {
                IRange = E_PstatRangeI.High,
                Bandwidth = PstatBandwidth.Low,
                UseMinI = false,
                UseMaxI = false,
                UseMinE = false,
                UseMaxE = false,
                MinI = 0,
                MaxI = 0,
                MinE = 0,
                MaxE = 0
            };
            // With a non-empty list the first step's settings are used, so DoCell reports that
            // step's range on the point before any step starts.
            if (m_ListOfSteps.Count != 0)
                m_ExecutionLogic.StepSettings = new PstatStepSettings(m_ListOfSteps[0].Settings);
            m_ExecutionLogic.StepIndex = -1;
            m_ExecutionLogic.CurrentStep = null;
            m_WaitTimeMS = 0;
        }
        /// <summary>
        /// Runs only when the pstat is locked and no lock change is pending; otherwise it returns
        /// and is called again on the next pass. It switches the relay to "P", forces
        /// potentiostatic mode on G firmware or resets the overload on the other model, sets the
        /// potential to 0 and gives OC1 kCellDelayMS.
        /// </summary>
        public void DoCell() {
            if (IsPstatLocked && !IsPstatLockChanging) {
                OutOk(HID_885G.RELAY, "P");
                if (RomIsG) {
                    OutOk(HID_885G.MODE, "V");
                } else {
                    OutOk(HID_885G.RSTOVR_HSType);
                }
                OutOk(HID_885G.SETE, "0");
                m_ExecutionLogic.CellMode = E_CellMode.Pstat;
                m_ExecutionLogic.Point.IRange = m_ExecutionLogic.StepSettings.IRange;
                m_ExecutionLogic.Point.ConnectState = E_ConnectState.OC1;
                m_ExecutionLogic.Timer = MathUtils.UtcNowMS() + kCellDelayMS;
            }
        }
        /// <summary>
        /// Measures the open-circuit potential until the cell-delay timer runs out. The cell is
        /// recorded as off, and every pass stores the sample as OcE and LastE with current 0 and
        /// the time taken from m_Load.GlobalTimeMS. When the timer has passed, it sets the
        /// potential to 0 again, reads a status reply, resets the overload on the other model and
        /// gives OC2 kOCDelayMS.
        /// </summary>
        public void DoOC1() {
            m_ExecutionLogic.CellOn = false;
            m_ExecutionLogic.CellMode = E_CellMode.Pstat;
            string got = null;
            // Up to 11 READEI replies shorter than 6 characters are read and dropped before CmdGet
            // takes the sample that is kept. Clearing m_Validate before each call keeps these
            // reads out of the log.
            for (int i = 0; i <= 10 && (got == null || got.Length < 6); i++) {
                m_Validate = false;
                got = OutIn(HID_885G.READEI);
            }
            string status = CmdSts();
            ReadEIValues v = CmdGet(status);
            m_ExecutionLogic.OcE = v.E;
            m_ExecutionLogic.LastE = m_ExecutionLogic.OcE;
            m_ExecutionLogic.LastI = 0;
            m_ExecutionLogic.Point.TimeMS = m_Load.GlobalTimeMS;
            m_ExecutionLogic.Point.E = m_ExecutionLogic.LastE;
            m_ExecutionLogic.Point.I = m_ExecutionLogic.LastI;
            if (MathUtils.UtcNowMS() > m_ExecutionLogic.Timer) {
                OutOk(HID_885G.SETE, "0");
                OutIn(HID_885G.STATUS);
                if (!RomIsG) OutOk(HID_885G.RSTOVR_HSType);
                m_ExecutionLogic.Point.ConnectState = E_ConnectState.OC2;
                m_ExecutionLogic.Timer = MathUtils.UtcNowMS() + kOCDelayMS;
            }
        }
        /// <summary>
        /// Repeats the OC1 measurement for kOCDelayMS and then moves to Next. The OcE left at the
        /// end is the reference for every later level of type 0.
        /// </summary>
        public void DoOC2() {
            string got = null;
            for (int i = 0; i <= 10 && (got == null || got.Length < 6); i++) {
                m_Validate = false;
                got = OutIn(HID_885G.READEI);
            }
            string status = CmdSts();
            ReadEIValues v = CmdGet(status);
            m_ExecutionLogic.OcE = v.E;
            m_ExecutionLogic.LastE = m_ExecutionLogic.OcE;
            m_ExecutionLogic.LastI = 0;
            m_ExecutionLogic.Point.TimeMS = m_Load.GlobalTimeMS;
            m_ExecutionLogic.Point.E = m_ExecutionLogic.LastE;
            m_ExecutionLogic.Point.I = m_ExecutionLogic.LastI;
            if (MathUtils.UtcNowMS() > m_ExecutionLogic.Timer) {
                if (!RomIsG) OutOk(HID_885G.RSTOVR_HSType);
                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
            }
        }
        /// <summary>
        /// Advances StepIndex and sets up the device for the step it lands on. The state is set to
        /// Measure at the top of each pass, and a continue in the step switch jumps to the while
        /// test. The loop therefore goes on only through repeat markers, which set Next, and stops
        /// at the first measuring step. PointCount is cleared so the min and max checks in
        /// DoMeasure skip each step's first point.
        /// </summary>
        public void DoNext() {
            double level = 0, e1 = 0, e2 = 0, e3 = 0, e4 = 0;
            int n = 0, rep = 0, stp = 0;
            double dt = 0, stepTime = 0, rate = 0;
            do {
                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Measure;
                m_ExecutionLogic.Point.IsRunning = true;
                m_ExecutionLogic.StepIndex++;
                // Running past the last step, or starting with an empty list, pauses with
                // StepIndex -1, so a later StartList from Paused begins again at step 0.
                if (m_ExecutionLogic.StepIndex >= m_ListOfSteps.Count || m_ListOfSteps.Count == 0) {
                    m_ExecutionLogic.StepIndex = -1;
                    m_ExecutionLogic.Point.StepNo = 0;
                    m_ExecutionLogic.Point.IsRunning = false;
                    m_ExecutionLogic.Point.ScanState = E_PstatScanState.NotScanning;
                    m_ExecutionLogic.Point.ConnectState = E_ConnectState.Paused;
                } else {
                    m_ExecutionLogic.CurrentStep = m_ListOfSteps[m_ExecutionLogic.StepIndex];
                    m_ExecutionLogic.StepSettings = new PstatStepSettings(m_ExecutionLogic.CurrentStep.Settings);
                    m_ExecutionLogic.Point.StepNo = m_ExecutionLogic.StepIndex + 1;
                    m_ExecutionLogic.Point.TermState = false;
                    m_ExecutionLogic.ScanRepeats = 0;
                    // Mode handling before the step runs. An OC step only turns the cell off. On G
                    // firmware, a potentiostatic step coming from Gstat mode, or a galvanostatic
                    // step coming from Pstat mode or changing range, turns the cell off first and
                    // then sends the new mode. The other model never changes mode here.
                    switch (m_ExecutionLogic.CurrentStep.Type) {
                    case PstatStepType.OC:
                        if (m_ExecutionLogic.CellOn) {
                            OutOk(HID_885G.CELL, "0");
                            m_ExecutionLogic.CellOn = false;
                        }
                        break;
                    case PstatStepType.PStatic:
                    case PstatStepType.PCycle:
                        if (RomIsG && (m_ExecutionLogic.CellMode == E_CellMode.Gstat)) {
                            if (m_ExecutionLogic.CellOn) {
                                OutOk(HID_885G.CELL, "0");
                                m_ExecutionLogic.CellOn = false;
                            }
                            OutOk(HID_885G.MODE, "V");
                            m_ExecutionLogic.CellMode = E_CellMode.Pstat;
                        }
                        break;
                    case PstatStepType.GStatic:
                    case PstatStepType.GCycle:
                        if (RomIsG && (m_ExecutionLogic.CellMode == E_CellMode.Pstat || m_ExecutionLogic.StepSettings.IRange != m_ExecutionLogic.CommandSettings.IRange)) {
                            if (m_ExecutionLogic.CellOn) {
                                OutOk(HID_885G.CELL, "0");
                                m_ExecutionLogic.CellOn = false;
                            }
                            OutOk(HID_885G.MODE, "I");
                            m_ExecutionLogic.CellMode = E_CellMode.Gstat;
                        }
                        break;
                    }
                    // CommandSettings mirrors what the device was last told, so a range or
                    // bandwidth is sent only when the step's value differs. Point.IRange follows
                    // the range that was sent.
                    if (m_ExecutionLogic.StepSettings.IRange != m_ExecutionLogic.CommandSettings.IRange) {
                        m_ExecutionLogic.CommandSettings.IRange = m_ExecutionLogic.StepSettings.IRange;
                        m_ExecutionLogic.Point.IRange = m_ExecutionLogic.CommandSettings.IRange;
                        OutOk((HID_885G)'I', $"{m_FRange[(int)m_ExecutionLogic.CommandSettings.IRange]}");
                    }
                    if (m_ExecutionLogic.StepSettings.Bandwidth != m_ExecutionLogic.CommandSettings.Bandwidth) {
                        m_ExecutionLogic.CommandSettings.Bandwidth = m_ExecutionLogic.StepSettings.Bandwidth;
                        OutOk((HID_885G)'W', $"{m_Bandwidth[(int)m_ExecutionLogic.CommandSettings.Bandwidth]}");
                    }
                    // On G firmware only limits that changed are sent. Current limits are clamped
                    // to 1.04999 times the full scale at range index 1, potential limits to
                    // m_MaxVRange, and both are sent negated to match the device's sign. Example:
                    // a full scale of 0.1 and a MaxI of 0.2 give lim 0.104999, sent as -0.104999.
                    // Enable flags go out as 'j' with A, I, V or E followed by 1 or 0.
                    if (RomIsG) {
                        PstatStepSettings want = m_ExecutionLogic.StepSettings;
                        PstatStepSettings have = m_ExecutionLogic.CommandSettings;
                        double lim;
                        if (want.MaxI != have.MaxI) {
                            have.MaxI = want.MaxI;
                            lim = have.MaxI;
                            if (lim > m_IRangeAndBandwidth[1] * 1.04999) lim = m_IRangeAndBandwidth[1] * 1.04999;
                            if (lim < -m_IRangeAndBandwidth[1] * 1.04999) lim = -m_IRangeAndBandwidth[1] * 1.04999;
                            OutOk((HID_885G)'q', $"{LoadComms.FloatToStr(-lim, 8, 4)}");
                        }
                        if (want.MinI != have.MinI) {
                            have.MinI = want.MinI;
                            lim = have.MinI;
                            if (lim > m_IRangeAndBandwidth[1] * 1.04999) lim = m_IRangeAndBandwidth[1] * 1.04999;
                            if (lim < -m_IRangeAndBandwidth[1] * 1.04999) lim = -m_IRangeAndBandwidth[1] * 1.04999;
                            OutOk((HID_885G)'o', $"{LoadComms.FloatToStr(-lim, 8, 4)}");
                        }
                        if (want.MaxE != have.MaxE) {
                            have.MaxE = want.MaxE;
                            lim = have.MaxE;
                            if (lim > m_MaxVRange) lim = m_MaxVRange;
                            if (lim < -m_MaxVRange) lim = -m_MaxVRange;
                            OutOk((HID_885G)'l', $"{LoadComms.FloatToStr(-lim, 8, 4)}");
                        }
                        if (want.MinE != have.MinE) {
                            have.MinE = want.MinE;
                            lim = have.MinE;
                            if (lim > m_MaxVRange) lim = m_MaxVRange;
                            if (lim < -m_MaxVRange) lim = -m_MaxVRange;
                            OutOk((HID_885G)'h', $"{LoadComms.FloatToStr(-lim, 8, 4)}");
                        }
                        if (want.UseMaxI != have.UseMaxI) {
                            have.UseMaxI = want.UseMaxI;
                            OutOk((HID_885G)'j', $"A {(have.UseMaxI ? 1 : 0)}");
                        }
                        if (want.UseMinI != have.UseMinI) {
                            have.UseMinI = want.UseMinI;
                            OutOk((HID_885G)'j', $"I {(have.UseMinI ? 1 : 0)}");
                        }
                        if (want.UseMaxE != have.UseMaxE) {
                            have.UseMaxE = want.UseMaxE;
                            OutOk((HID_885G)'j', $"V {(have.UseMaxE ? 1 : 0)}");
                        }
                        if (want.UseMinE != have.UseMinE) {
                            have.UseMinE = want.UseMinE;
                            OutOk((HID_885G)'j', $"E {(have.UseMinE ? 1 : 0)}");
                        }
                    }
                    // Cleared so alarm flags raised during the previous step are not reported on
                    // this step's points.
                    m_ExecutionLogic.Point.AlarmSources = 0;
                    switch (m_ExecutionLogic.CurrentStep.Type) {
                    // Resets the counter of every RepeatEnd after this marker that has the same
                    // id, then leaves the state at Next, so the loop moves straight on to the
                    // first step inside the block.
                    case PstatStepType.RepeatBegin:
                        PstatRepeatStep begin = m_ExecutionLogic.CurrentStep as PstatRepeatStep;
                        for (int p = m_ExecutionLogic.StepIndex + 1; p < m_ListOfSteps.Count; p++)
                            if (m_ListOfSteps[p].Type == PstatStepType.RepeatEnd && (m_ListOfSteps[p] as PstatRepeatStep).RepeatId == begin.RepeatId)
                                (m_ListOfSteps[p] as PstatRepeatStep).RepeatCount = 0;
                        m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                        continue;
                    // Counts passes through the block. Below RepeatNo, StepIndex moves to the
                    // matching RepeatBegin (the last one in the list if ids repeat), and the next
                    // increment lands on the step after it, so the begin marker does not reset the
                    // counter. With RepeatNo 3 the block runs three times: counts 1 and 2 jump
                    // back and count 3 falls through. If no matching begin exists, no jump
                    // happens.
                    case PstatStepType.RepeatEnd:
                        PstatRepeatStep end = m_ExecutionLogic.CurrentStep as PstatRepeatStep;
                        end.RepeatCount++;
                        if (end.RepeatCount < end.RepeatNo) {
                            for (int r = 0; r < m_ListOfSteps.Count; r++)
                                if (m_ListOfSteps[r].Type == PstatStepType.RepeatBegin && (m_ListOfSteps[r] as PstatRepeatStep).RepeatId == end.RepeatId)
                                    m_ExecutionLogic.StepIndex = r;
                        }
                        m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                        continue;
                    // Sample timing: n readings of dt seconds make one reported sample. An
                    // Interval of 0.5 gives n 500, dt 0.001 and m_ADCPRD 500 ms. An Interval of
                    // 0.004 gives n 4, which kMinStepTime raises to 10, so dt is 0.0004 and
                    // m_ADCPRD is 4. For OC steps n is capped at 10000, so an Interval of 20 gives
                    // dt 0.002.
                    case PstatStepType.OC:
                        PstatStaticStep oc = m_ExecutionLogic.CurrentStep as PstatStaticStep;
                        m_EndTime = m_ExecutionLogic.Point.TimeMS + MathUtils.RoundAway(oc.Duration * 1000);
                        dt = 0.001;
                        n = MathUtils.RoundAway(oc.Interval / dt);
                        if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                        n = Math.Min(n, 10000);
                        dt = oc.Interval / n;
                        m_ADCPRD = MathUtils.RoundAway(n * dt * 1000);
                        // Sends the reading count 'X' and the reading period 'U', then flushes, so
                        // the first sample read in DoMeasure was taken with the new settings.
                        OutOk((HID_885G)'X', $"{n}");
                        OutOk(HID_885G.DITHERMODE, "0");
                        OutOk((HID_885G)'U', $"{LoadComms.FloatToStr(dt, 8, 5)}");
                        OutOk(HID_885G.DACPRD, "0.001");
                        OutOk(HID_885G.FLUSH);
                        m_ExecutionLogic.Point.ScanState = E_PstatScanState.NotScanning;
                        // Resets the delta filter. A previous average of 1000000 makes the
                        // relative change of the first window large for ordinary values, so the
                        // first window does not end the step. The first window closes DeltaT
                        // seconds after the step's start time.
                        m_ExecutionLogic.PrevFilterAvg = 1000000;
                        m_ExecutionLogic.FilterSum = 0;
                        m_ExecutionLogic.FilterCount = 0;
                        m_ExecutionLogic.FilterEndTime = m_ExecutionLogic.Point.TimeMS + MathUtils.RoundAway(oc.DeltaT * 1000);
                        // Settling time: on the other model one sample period is added, 10 ms is
                        // always added, and any cell-on time gathered above is included. The
                        // step's time base jumps by that total and the accumulator is cleared.
                        if (!RomIsG) m_WaitTimeMS += m_ADCPRD;
                        m_WaitTimeMS += 10;
                        m_ExecutionLogic.Point.TimeMS += m_WaitTimeMS;
                        m_WaitTimeMS = 0;
                        m_ExecutionLogic.ReadyState = E_PstatScanState.NotScanning;
                        continue;
                    // Level types: 0 adds the open-circuit potential, 2 adds the last potential,
                    // and any other value uses the level as given. Example: OcE 0.25 and a level
                    // of 0.1 with type 0 give 0.35. The clamped level becomes LastE for the next
                    // relative step and is sent as -level / ScaleE.
                    case PstatStepType.PStatic:
                        PstatStaticStep ps = m_ExecutionLogic.CurrentStep as PstatStaticStep;
                        m_EndTime = m_ExecutionLogic.Point.TimeMS + MathUtils.RoundAway(ps.Duration * 1000);
                        level = ps.Level;
                        switch (ps.LevelType) {
                        case 0: level += m_ExecutionLogic.OcE; break;
                        case 2: level += m_ExecutionLogic.LastE; break;
                        }
                        m_ExecutionLogic.LastE = level = LimitE(level);
                        OutOk((HID_885G)'E', $"{LoadComms.FloatToStr(-level / m_ExecutionLogic.ScaleE, 8, 4)}");
                        // The cell is switched on 10 ms after the setpoint, and 20 ms is added to
                        // the settling time. It then stays on through later potentiostatic and
                        // galvanostatic steps until an OC step, a mode change or stopping turns it
                        // off.
                        if (!m_ExecutionLogic.CellOn) {
                            Thread.Sleep(10);
                            OutOk(HID_885G.CELL, "1");
                            m_ExecutionLogic.CellOn = true;
                            m_WaitTimeMS += 20;
                        }
                        // Same timing as the OC step, except that n is not capped at 10000 here.
                        dt = 0.001;
                        n = MathUtils.RoundAway(ps.Interval / dt);
                        if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                        dt = ps.Interval / n;
                        m_ADCPRD = MathUtils.RoundAway(n * dt * 1000);
                        OutOk((HID_885G)'X', $"{n}");
                        OutOk(HID_885G.DITHERMODE, "0");
                        OutOk((HID_885G)'U', $"{LoadComms.FloatToStr(dt, 8, 5)}");
                        OutOk(HID_885G.DACPRD, "0.001");
                        OutOk(HID_885G.FLUSH);
                        m_ExecutionLogic.Point.ScanState = E_PstatScanState.NotScanning;
                        m_ExecutionLogic.PrevFilterAvg = 1000000;
                        m_ExecutionLogic.FilterSum = 0;
                        m_ExecutionLogic.FilterCount = 0;
                        m_ExecutionLogic.FilterEndTime = m_ExecutionLogic.Point.TimeMS + MathUtils.RoundAway(ps.DeltaT * 1000);
                        if (!RomIsG) m_WaitTimeMS += m_ADCPRD;
                        m_WaitTimeMS += 10;
                        m_ExecutionLogic.Point.TimeMS += m_WaitTimeMS;
                        m_WaitTimeMS = 0;
                        m_ExecutionLogic.ReadyState = E_PstatScanState.NotScanning;
                        continue;
                    // Level type 1 adds the last current; other types use the level as given. The
                    // result is clamped to the active range by LimitI, becomes LastI, and is sent
                    // with SETI as -level / ScaleI in exponent form.
                    case PstatStepType.GStatic:
                        PstatStaticStep gs = m_ExecutionLogic.CurrentStep as PstatStaticStep;
                        m_EndTime = m_ExecutionLogic.Point.TimeMS + MathUtils.RoundAway(gs.Duration * 1000);
                        level = gs.Level;
                        if (gs.LevelType == 1) level += m_ExecutionLogic.LastI;
                        m_ExecutionLogic.LastI = level = LimitI(level);
                        OutOk("SETI " + LoadComms.FloatToE8Str(-level / m_ExecutionLogic.ScaleI));
                        if (!m_ExecutionLogic.CellOn) {
                            Thread.Sleep(10);
                            OutOk(HID_885G.CELL, "1");
                            m_ExecutionLogic.CellOn = true;
                            m_WaitTimeMS += 20;
                        }
                        dt = 0.001;
                        n = MathUtils.RoundAway(gs.Interval / dt);
                        if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                        dt = gs.Interval / n;
                        m_ADCPRD = MathUtils.RoundAway(n * dt * 1000);
                        OutOk((HID_885G)'X', $"{n}");
                        OutOk(HID_885G.DITHERMODE, "0");
                        OutOk((HID_885G)'U', $"{LoadComms.FloatToStr(dt, 8, 5)}");
                        OutOk(HID_885G.DACPRD, "0.001");
                        OutOk(HID_885G.FLUSH);
                        m_ExecutionLogic.Point.ScanState = E_PstatScanState.NotScanning;
                        m_ExecutionLogic.PrevFilterAvg = 1000000;
                        m_ExecutionLogic.FilterSum = 0;
                        m_ExecutionLogic.FilterCount = 0;
                        m_ExecutionLogic.FilterEndTime = m_ExecutionLogic.Point.TimeMS + MathUtils.RoundAway(gs.DeltaT * 1000);
                        if (!RomIsG) m_WaitTimeMS += m_ADCPRD;
                        m_WaitTimeMS += 10;
                        m_ExecutionLogic.Point.TimeMS += m_WaitTimeMS;
                        m_WaitTimeMS = 0;
                        m_ExecutionLogic.ReadyState = E_PstatScanState.NotScanning;
                        continue;
                    // Vertices e1 and e2 are always resolved; e3 is used only when VertexCount is
                    // above 0 and e4 only when it is above 1. Type 0 adds OcE and type 2 adds
                    // LastE, which by then holds the previous vertex. Example: OcE 0.2, Value1 0
                    // with type 0 and Value2 0.5 with type 2 give e1 0.2 and e2 0.7. LastE ends at
                    // the last active vertex.
                    case PstatStepType.PCycle:
                        PstatCycleStep pc = m_ExecutionLogic.CurrentStep as PstatCycleStep;
                        e1 = pc.Value1;
                        switch (pc.Type1) {
                        case 0: e1 += m_ExecutionLogic.OcE; break;
                        case 2: e1 += m_ExecutionLogic.LastE; break;
                        }
                        m_ExecutionLogic.LastE = e1 = LimitE(e1);
                        e2 = pc.Value2;
                        switch (pc.Type2) {
                        case 0: e2 += m_ExecutionLogic.OcE; break;
                        case 2: e2 += m_ExecutionLogic.LastE; break;
                        }
                        m_ExecutionLogic.LastE = e2 = LimitE(e2);
                        e3 = pc.Value3;
                        switch (pc.Type3) {
                        case 0: e3 += m_ExecutionLogic.OcE; break;
                        case 2: e3 += m_ExecutionLogic.LastE; break;
                        }
                        if (pc.VertexCount > 0) m_ExecutionLogic.LastE = e3 = LimitE(e3);
                        e4 = pc.Value4;
                        switch (pc.Type4) {
                        case 0: e4 += m_ExecutionLogic.OcE; break;
                        case 2: e4 += m_ExecutionLogic.LastE; break;
                        }
                        if (pc.VertexCount > 1) m_ExecutionLogic.LastE = e4 = LimitE(e4);
                        OutOk((HID_885G)'E', $"{LoadComms.FloatToStr(-e1 / m_ExecutionLogic.ScaleE, 8, 4)}");
                        if (!m_ExecutionLogic.CellOn) {
                            Thread.Sleep(10);
                            OutOk(HID_885G.CELL, "1");
                            m_ExecutionLogic.CellOn = true;
                            m_WaitTimeMS = m_ADCPRD + 20;
                        }
                        // Scan definition in the form "VertexCount e1 e2 [e3] [e4]", each value
                        // negated and divided by ScaleE. 'Y' sends the cycle count, and the dither
                        // mode is set to P before the scan-type branch.
                        string scanDefE = $"{pc.VertexCount} {LoadComms.FloatToStr(-e1 / m_ExecutionLogic.ScaleE, 8, 4)} {LoadComms.FloatToStr(-e2 / m_ExecutionLogic.ScaleE, 8, 4)}";
                        if (pc.VertexCount > 0) scanDefE = scanDefE + " " + LoadComms.FloatToStr(-e3 / m_ExecutionLogic.ScaleE, 8, 4);
                        if (pc.VertexCount > 1) scanDefE = scanDefE + " " + LoadComms.FloatToStr(-e4 / m_ExecutionLogic.ScaleE, 8, 4);
                        OutOk(HID_885G.SCANDEF, scanDefE);
                        OutOk((HID_885G)'Y', $"{pc.CycleNo}");
                        OutOk(HID_885G.DITHERMODE, "P");
                        dt = 0.001;
                        stepTime = 0.00025;
                        // ScanType 0 is a ramp whose rate is ScanRate clamped to the range 0.002
                        // to 1000. With DataType 0, Rate1 is the sample time; otherwise the sample
                        // time is Rate1 / ScanRate. stp is n - 1 and rep is round((1 - Rate2/100)
                        // * n), capped at stp: n 100 with Rate2 75 gives rep 25, and Rate2 0 gives
                        // 100, capped to 99.
                        if (pc.ScanType == 0) {
                            rate = pc.ScanRate;
                            if (rate < 0.002) rate = 0.002;
                            if (rate > 1000) rate = 1000;
                            if (pc.DataType == 0) {
                                dt = 0.001;
                                n = MathUtils.RoundAway(pc.Rate1 / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = pc.Rate1 / n;
                            } else {
                                dt = 0.001;
                                n = MathUtils.RoundAway(pc.Rate1 / pc.ScanRate / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = pc.Rate1 / pc.ScanRate / n;
                            }
                            stp = n - 1;
                            rep = MathUtils.RoundAway((1.0 - pc.Rate2 / 100.0) * n);
                            if (rep > stp) rep = stp;
                            // A dt below 0.00103 is set to 0.001 after n has been fixed, so
                            // m_ADCPRD uses 0.001. Example: a Rate1 of 0.0105 gives n 11 and dt
                            // about 0.000955, which becomes 0.001, giving an m_ADCPRD of 11 ms.
                            if (dt < 0.00103) dt = 0.001;
                        } else {
                            // Other scan types step in stairs with dithering off. The rate is
                            // ScanRate / StepTime, clamped to the range 0.002 to 1000. The stair
                            // time is rounded to whole milliseconds and held between 0.001 and 150
                            // seconds.
                            OutOk(HID_885G.DITHERMODE, "0");
                            rate = pc.ScanRate / pc.StepTime;
                            if (rate < 0.002) rate = 0.002;
                            if (rate > 1000) rate = 1000;
                            stepTime = MathUtils.RoundAway(pc.StepTime * 1000) / 1000.0;
                            if (stepTime < 0.001) stepTime = 0.001;
                            if (stepTime > 150) stepTime = 150;
                            // With DataType 0, Rate1 is the sample time and rep is 0. On G
                            // firmware, ScanRepeats counts the extra samples per stair: a StepTime
                            // of 0.1 with a Rate1 of 0.05 gives n 50, dt 0.001, stp 49 and
                            // ScanRepeats 1.
                            if (pc.DataType == 0) {
                                dt = 0.001;
                                n = MathUtils.RoundAway(pc.Rate1 / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = pc.Rate1 / n;
                                rep = 0;
                                stp = n - 1;
                                if (RomIsG && pc.Rate1 > 0) m_ExecutionLogic.ScanRepeats = MathUtils.RoundAway(pc.StepTime / pc.Rate1) - 1;
                            } else if (MathUtils.RoundAway(pc.Rate1) <= 1) {
                                dt = 0.001;
                                n = MathUtils.RoundAway(stepTime / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = stepTime / n;
                                stp = n - 1;
                                rep = MathUtils.RoundAway((1.0 - pc.Rate2 / 100.0) * n);
                                if (rep > stp) rep = stp;
                            } else {
                                // Rate1 samples per stair: a stair time of 0.1 with a Rate1 of 4
                                // gives n 25 and dt 0.001, and on G firmware ScanRepeats 3.
                                dt = 0.001;
                                n = MathUtils.RoundAway(stepTime / pc.Rate1 / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = stepTime / pc.Rate1 / n;
                                stp = n - 1;
                                rep = MathUtils.RoundAway((1.0 - pc.Rate2 / 100.0) * n);
                                if (rep > stp) rep = stp;
                                if (RomIsG) m_ExecutionLogic.ScanRepeats = MathUtils.RoundAway(pc.Rate1) - 1;
                            }
                        }
                        // Parameters are sent in this order: 'T' rate / ScaleE, 'X' n, '0' rep,
                        // '1' stp, 'U' dt and 'Z' stair time, and then SCAN 1 starts the scan.
                        // Here the settling time is only added to m_WaitTimeMS. It reaches the
                        // time base at the next OC or static step setup, which clears it.
                        m_ADCPRD = MathUtils.RoundAway(n * dt * 1000);
                        OutOk((HID_885G)'T', $"{LoadComms.FloatToStr(rate / m_ExecutionLogic.ScaleE, 8, 5)}");
                        OutOk((HID_885G)'X', $"{n}");
                        OutOk((HID_885G)'0', $"{rep}");
                        OutOk((HID_885G)'1', $"{stp}");
                        OutOk((HID_885G)'U', $"{LoadComms.FloatToStr(dt, 8, 5)}");
                        OutOk((HID_885G)'Z', $"{LoadComms.FloatToStr(stepTime, 8, 5)}");
                        OutOk(HID_885G.SCAN, "1");
                        if (!RomIsG) m_WaitTimeMS += m_ADCPRD;
                        m_WaitTimeMS += 20;
                        m_ExecutionLogic.ReadyState = E_PstatScanState.InitToV1;
                        continue;
                    // Mirrors the potentiostatic cycle with currents. Type 1 adds the last
                    // current, each vertex is clamped by LimitI, the first vertex goes out with
                    // SETI, the scan definition uses exponent form, and the rate is divided by
                    // ScaleI.
                    case PstatStepType.GCycle:
                        PstatCycleStep gc = m_ExecutionLogic.CurrentStep as PstatCycleStep;
                        e1 = gc.Value1;
                        if (gc.Type1 == 1) e1 += m_ExecutionLogic.LastI;
                        m_ExecutionLogic.LastI = e1 = LimitI(e1);
                        e2 = gc.Value2;
                        if (gc.Type2 == 1) e2 += m_ExecutionLogic.LastI;
                        m_ExecutionLogic.LastI = e2 = LimitI(e2);
                        e3 = gc.Value3;
                        if (gc.Type3 == 1) e3 += m_ExecutionLogic.LastI;
                        if (gc.VertexCount > 0) m_ExecutionLogic.LastI = e3 = LimitI(e3);
                        e4 = gc.Value4;
                        if (gc.Type4 == 1) e4 += m_ExecutionLogic.LastI;
                        if (gc.VertexCount > 1) m_ExecutionLogic.LastI = e4 = LimitI(e4);
                        OutOk("SETI " + LoadComms.FloatToE8Str(-e1 / m_ExecutionLogic.ScaleI));
                        if (!m_ExecutionLogic.CellOn) {
                            Thread.Sleep(10);
                            OutOk(HID_885G.CELL, "1");
                            m_ExecutionLogic.CellOn = true;
                            m_WaitTimeMS += 20;
                        }
                        string scanDefI = $"{gc.VertexCount} {LoadComms.FloatToE8Str(-e1 / m_ExecutionLogic.ScaleI)} {LoadComms.FloatToE8Str(-e2 / m_ExecutionLogic.ScaleI)}";
                        if (gc.VertexCount > 0) scanDefI = scanDefI + " " + LoadComms.FloatToE8Str(-e3 / m_ExecutionLogic.ScaleI);
                        if (gc.VertexCount > 1) scanDefI = scanDefI + " " + LoadComms.FloatToE8Str(-e4 / m_ExecutionLogic.ScaleI);
                        OutOk(HID_885G.SCANDEF, scanDefI);
                        OutOk((HID_885G)'Y', $"{gc.CycleNo}");
                        OutOk(HID_885G.DITHERMODE, "P");
                        dt = 0.001;
                        stepTime = 0.00025;
                        if (gc.ScanType == 0) {
                            rate = gc.ScanRate;
                            if (rate < 0.002) rate = 0.002;
                            if (rate > 1000) rate = 1000;
                            if (gc.DataType == 0) {
                                dt = 0.001;
                                n = MathUtils.RoundAway(gc.Rate1 / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = gc.Rate1 / n;
                            } else {
                                dt = 0.001;
                                n = MathUtils.RoundAway(gc.Rate1 / gc.ScanRate / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = gc.Rate1 / gc.ScanRate / n;
                            }
                            stp = n - 1;
                            rep = MathUtils.RoundAway((1.0 - gc.Rate2 / 100.0) * n);
                            if (rep > stp) rep = stp;
                            if (dt < 0.00103) dt = 0.001;
                        } else {
                            OutOk(HID_885G.DITHERMODE, "0");
                            rate = gc.ScanRate / gc.StepTime;
                            if (rate < 0.002) rate = 0.002;
                            if (rate > 1000) rate = 1000;
                            stepTime = MathUtils.RoundAway(gc.StepTime * 1000) / 1000.0;
                            if (stepTime < 0.001) stepTime = 0.001;
                            if (stepTime > 150) stepTime = 150;
                            if (gc.DataType == 0) {
                                dt = 0.001;
                                n = MathUtils.RoundAway(gc.Rate1 / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = gc.Rate1 / n;
                                rep = 0;
                                stp = n - 1;
                                if (RomIsG && gc.Rate1 > 0) m_ExecutionLogic.ScanRepeats = MathUtils.RoundAway(gc.StepTime / gc.Rate1) - 1;
                            } else if (MathUtils.RoundAway(gc.Rate1) <= 1) {
                                dt = 0.001;
                                n = MathUtils.RoundAway(stepTime / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = stepTime / n;
                                stp = n - 1;
                                rep = MathUtils.RoundAway((1.0 - gc.Rate2 / 100.0) * n);
                                if (rep > stp) rep = stp;
                            } else {
                                dt = 0.001;
                                n = MathUtils.RoundAway(stepTime / gc.Rate1 / dt);
                                if (n * dt < kMinStepTime) n = MathUtils.RoundAway(kMinStepTime / dt);
                                n = Math.Min(n, 10000);
                                dt = stepTime / gc.Rate1 / n;
                                stp = n - 1;
                                rep = MathUtils.RoundAway((1.0 - gc.Rate2 / 100.0) * n);
                                if (rep > stp) rep = stp;
                                if (RomIsG) m_ExecutionLogic.ScanRepeats = MathUtils.RoundAway(gc.Rate1) - 1;
                            }
                        }
                        m_ADCPRD = MathUtils.RoundAway(n * dt * 1000);
                        OutOk((HID_885G)'T', $"{LoadComms.FloatToStr(rate / m_ExecutionLogic.ScaleI, 8, 5)}");
                        OutOk((HID_885G)'X', $"{n}");
                        OutOk((HID_885G)'0', $"{rep}");
                        OutOk((HID_885G)'1', $"{stp}");
                        OutOk((HID_885G)'U', $"{LoadComms.FloatToStr(dt, 8, 5)}");
                        OutOk((HID_885G)'Z', $"{LoadComms.FloatToStr(stepTime, 8, 5)}");
                        OutOk(HID_885G.SCAN, "1");
                        if (!RomIsG) m_WaitTimeMS += m_ADCPRD;
                        m_WaitTimeMS += 20;
                        m_ExecutionLogic.ReadyState = E_PstatScanState.InitToV1;
                        continue;
                    }
                    // Reached only by a step type that no case above handles; the list pauses and
                    // the type is logged.
                    m_ExecutionLogic.Point.ConnectState = E_ConnectState.Paused;
                    MainWindowViewModel.LogErrorMessage($"Unknown step type: {m_ExecutionLogic.CurrentStep.Type}");
                }
            } while (m_ExecutionLogic.Point.ConnectState == E_ConnectState.Next);
            m_ExecutionLogic.PointCount = 0;
        }
        /// <summary>
        /// Reads samples until the device reports an empty buffer or a sample changes the state. On
        /// the other model the status is read once and reused for every sample in this call. Alarms
        /// found in a valid sample are latched into AlarmSources, a snapshot is queued and the
        /// alarm is cleared on the device, so each alarm shows up in at least one queued point. At
        /// the end the step time is copied to m_Load.GlobalTimeMS.
        /// </summary>
        public void DoMeasure() {
            bool more;
            string status = CmdSts();
            do {
                ReadEIValues v = CmdGet(status);
                if (v.IsValid) {
                    m_ExecutionLogic.Point.CellState = v.CellState;
                    if (v.AlarmOverload) {
                        m_ExecutionLogic.Point.OverloadState = true;
                        DoSaveData();
                        OutOk(HID_885G.RSTOVR_HSType);
                    }
                    // After the snapshot above, OverloadState follows the current sample, so it
                    // clears on the next valid sample that reports no overload.
                    m_ExecutionLogic.Point.OverloadState = v.AlarmOverload;
                    if (v.AlarmMinE) {
                        m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.PSTATMinE;
                        DoSaveData();
                        OutOk(HID_885G.ALMCLR, "E");
                    }
                    if (v.AlarmMaxE) {
                        m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.PSTATMaxE;
                        DoSaveData();
                        OutOk(HID_885G.ALMCLR, "V");
                    }
                    if (v.AlarmMinI) {
                        m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.PSTATMinI;
                        DoSaveData();
                        OutOk(HID_885G.ALMCLR, "I");
                    }
                    if (v.AlarmMaxI) {
                        m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.PSTATMaxI;
                        DoSaveData();
                        OutOk(HID_885G.ALMCLR, "A");
                    }
                    if (v.AlarmHost) {
                        m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.Gpib;
                        DoSaveData();
                        OutOk(HID_885G.ALMCLR, "H");
                    }
                }
                // Only valid samples with data are recorded. OC steps report a current of 0,
                // values are divided by ScaleE and ScaleI, and time grows by m_ADCPRD for each
                // sample, so the time is derived from the sample count and not from a clock. With
                // m_ADCPRD 500, four samples advance it by 2000 ms.
                if (v.IsValid && v.BufferCount > 0) {
                    m_ExecutionLogic.PointCount++;
                    m_ExecutionLogic.Point.I = m_ExecutionLogic.CurrentStep.Type == PstatStepType.OC ? 0 : v.I / m_ExecutionLogic.ScaleI;
                    m_ExecutionLogic.Point.E = v.E / m_ExecutionLogic.ScaleE;
                    m_ExecutionLogic.Point.TimeMS += m_ADCPRD;
                    DoSaveData();
                    if (m_ExecutionLogic.CurrentStep != null) {
                        switch (m_ExecutionLogic.CurrentStep.Type) {
                        case PstatStepType.OC:
                        case PstatStepType.PStatic:
                        case PstatStepType.GStatic:
                            // Static and OC steps end once the sample time reaches m_EndTime.
                            // Setting Next lets ThreadExecute run DoNext in the same pass.
                            if (m_ExecutionLogic.Point.TimeMS >= m_EndTime)
                                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                            break;
                        case PstatStepType.PCycle:
                        case PstatStepType.GCycle:
                            // While ScanRepeats is 0, ReadyState takes the device's scan state
                            // from every sample. While it is above NotScanning, the point reports
                            // it, or the fixed ScanState of a ToFinal step. A NotScanning sample
                            // with repeats left uses up one repeat instead. Once ReadyState is
                            // NotScanning, the next sample moves to Next.
                            PstatCycleStep cycle = m_ExecutionLogic.CurrentStep as PstatCycleStep;
                            if (m_ExecutionLogic.ScanRepeats == 0)
                                m_ExecutionLogic.ReadyState = v.ScanState;
                            if (m_ExecutionLogic.ReadyState > E_PstatScanState.NotScanning) {
                                m_ExecutionLogic.Point.ScanState = cycle.ScanState != E_PstatScanState.NotScanning ? cycle.ScanState : m_ExecutionLogic.ReadyState;
                                if (v.ScanState == E_PstatScanState.NotScanning)
                                    if (m_ExecutionLogic.ScanRepeats > 0) m_ExecutionLogic.ScanRepeats--; else m_ExecutionLogic.ReadyState = v.ScanState;
                            } else
                                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                            break;
                        }
                        switch (m_ExecutionLogic.CurrentStep.Type) {
                        case PstatStepType.OC:
                        case PstatStepType.GStatic:
                            // OC and galvanostatic steps end early on potential, and
                            // potentiostatic steps on current. A min or max crossing ends the step
                            // with TermState true, but only from the step's second point, since
                            // PointCount is cleared in DoNext.
                            PstatStaticStep staticE = m_ExecutionLogic.CurrentStep as PstatStaticStep;
                            if (staticE.UseMin == 1 && m_ExecutionLogic.Point.E < staticE.Min && m_ExecutionLogic.PointCount > 1 ||
                            staticE.UseMax == 1 && m_ExecutionLogic.Point.E > staticE.Max && m_ExecutionLogic.PointCount > 1) {
                                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                                m_ExecutionLogic.Point.TermState = true;
                            }
                            // With the delta option on, values are summed until FilterEndTime and
                            // then averaged. The step ends when the average is 0 or when |(avg -
                            // prev) / (avg * 100)| is below Delta. Example: prev 1.000 and avg
                            // 1.002 give 0.002 / 100.2, about 0.00002. The next window ends DeltaT
                            // after the previous window's end, not after the current time.
                            if (staticE.UseDelta != 1) break;
                            m_ExecutionLogic.FilterSum += m_ExecutionLogic.Point.E;
                            m_ExecutionLogic.FilterCount++;
                            if (m_ExecutionLogic.Point.TimeMS < m_ExecutionLogic.FilterEndTime) break;
                            m_ExecutionLogic.FilterSum /= m_ExecutionLogic.FilterCount;
                            if (m_ExecutionLogic.FilterSum == 0 || Math.Abs((m_ExecutionLogic.FilterSum - m_ExecutionLogic.PrevFilterAvg) / (m_ExecutionLogic.FilterSum * 100)) < staticE.Delta) {
                                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                                m_ExecutionLogic.Point.TermState = true;
                            }
                            m_ExecutionLogic.PrevFilterAvg = m_ExecutionLogic.FilterSum;
                            m_ExecutionLogic.FilterSum = 0;
                            m_ExecutionLogic.FilterCount = 0;
                            m_ExecutionLogic.FilterEndTime += Convert.ToInt64(staticE.DeltaT * 1000);
                            break;
                        case PstatStepType.PStatic:
                            PstatStaticStep staticI = m_ExecutionLogic.CurrentStep as PstatStaticStep;
                            if (staticI.UseMin == 1 && m_ExecutionLogic.Point.I < staticI.Min && m_ExecutionLogic.PointCount > 1 ||
                            staticI.UseMax == 1 && m_ExecutionLogic.Point.I > staticI.Max && m_ExecutionLogic.PointCount > 1) {
                                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                                m_ExecutionLogic.Point.TermState = true;
                            }
                            // The same delta filter as above, applied to the current.
                            if (staticI.UseDelta != 1) break;
                            m_ExecutionLogic.FilterSum += m_ExecutionLogic.Point.I;
                            m_ExecutionLogic.FilterCount++;
                            if (m_ExecutionLogic.Point.TimeMS < m_ExecutionLogic.FilterEndTime) break;
                            m_ExecutionLogic.FilterSum /= m_ExecutionLogic.FilterCount;
                            if (m_ExecutionLogic.FilterSum == 0 || Math.Abs((m_ExecutionLogic.FilterSum - m_ExecutionLogic.PrevFilterAvg) / (m_ExecutionLogic.FilterSum * 100)) < staticI.Delta) {
                                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                                m_ExecutionLogic.Point.TermState = true;
                            }
                            m_ExecutionLogic.PrevFilterAvg = m_ExecutionLogic.FilterSum;
                            m_ExecutionLogic.FilterSum = 0;
                            m_ExecutionLogic.FilterCount = 0;
                            m_ExecutionLogic.FilterEndTime += Convert.ToInt64(staticI.DeltaT * 1000);
                            break;
                        case PstatStepType.PCycle:
                        case PstatStepType.GCycle:
                            // Termination is ignored while no scan is running or while TermType is
                            // 0 or less. Otherwise a current above TermPol1 or below TermPol2
                            // stops the scan. TermType 1 then puts a single sweep to the final
                            // vertex (Value2, Value3 or Value4, chosen by VertexCount) in the
                            // current step's place and steps StepIndex back one, so DoNext starts
                            // that sweep in the same slot.
                            PstatCycleStep term = m_ExecutionLogic.CurrentStep as PstatCycleStep;
                            if (m_ExecutionLogic.Point.ScanState <= E_PstatScanState.NotScanning || term.TermType <= 0 ||
                                !(m_ExecutionLogic.Point.I > term.TermPol1) && !(m_ExecutionLogic.Point.I < term.TermPol2)) break;
                            OutOk(HID_885G.SCAN, "0");
                            if (term.TermType != 1) break;
                            // Value1 0 with Type1 2 makes a potentiostatic sweep start from LastE,
                            // the last measured potential. The sweep is marked ToFinal, has no
                            // termination and keeps a copy of the step's settings. It stays in the
                            // list, so running the list again runs the sweep in place of the
                            // original cycle.
                            PstatCycleStep toFinal = new PstatCycleStep {
                                Type = term.Type,
                                Value1 = 0,
                                Type1 = 2
                            };
                            switch (term.VertexCount) {
                            case 0:
                                toFinal.Value2 = term.Value2;
                                toFinal.Type2 = term.Type2;
                                break;
                            case 1:
                                toFinal.Value2 = term.Value3;
                                toFinal.Type2 = term.Type3;
                                break;
                            case 2:
                                toFinal.Value2 = term.Value4;
                                toFinal.Type2 = term.Type4;
                                break;
                            }
                            toFinal.VertexCount = 0;
                            toFinal.CycleNo = 1;
                            toFinal.ScanType = term.ScanType;
                            toFinal.ScanRate = term.ScanRate;
                            toFinal.StepTime = term.StepTime;
                            toFinal.DataType = term.DataType;
                            toFinal.Rate1 = term.Rate1;
                            toFinal.Rate2 = term.Rate2;
                            toFinal.TermType = 0;
                            toFinal.TermPol1 = 0;
                            toFinal.TermPol2 = 0;
                            toFinal.ScanState = E_PstatScanState.ToFinal;
                            toFinal.Settings = new PstatStepSettings(m_ExecutionLogic.CurrentStep.Settings);
                            m_ListOfSteps.RemoveAt(m_ExecutionLogic.StepIndex);
                            m_ListOfSteps.Insert(m_ExecutionLogic.StepIndex, toFinal);
                            m_ExecutionLogic.ReadyState = E_PstatScanState.NotScanning;
                            m_ExecutionLogic.CurrentStep = toFinal;
                            m_ExecutionLogic.StepIndex--;
                            m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                            break;
                        }
                    } else
                        m_ExecutionLogic.Point.I = 0;
                    // Software limit check, done on the other model, or on G firmware while the
                    // cell is off; G firmware is otherwise given these limits in DoNext. Each
                    // crossing is queued as a snapshot. AlarmSources is cleared right after, so
                    // the flags appear only in snapshots queued during this sample.
                    if (!RomIsG || !m_ExecutionLogic.CellOn) {
                        PstatStepSettings limits = m_ExecutionLogic.CurrentStep.Settings;
                        if (limits.UseMinI && m_ExecutionLogic.Point.I < limits.MinI) {
                            m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.PSTATMinI;
                            DoSaveData();
                        }
                        if (limits.UseMaxI && m_ExecutionLogic.Point.I > limits.MaxI) {
                            m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.PSTATMaxI;
                            DoSaveData();
                        }
                        if (limits.UseMinE && m_ExecutionLogic.Point.E < limits.MinE) {
                            m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.PSTATMinE;
                            DoSaveData();
                        }
                        if (limits.UseMaxE && m_ExecutionLogic.Point.E > limits.MaxE) {
                            m_ExecutionLogic.Point.AlarmSources |= E_AlarmSources.PSTATMaxE;
                            DoSaveData();
                        }
                    }
                    m_ExecutionLogic.Point.AlarmSources = 0;
                }
                // The values measured, not the values commanded, become the base for relative
                // levels in the next step. This also runs for invalid samples, which leave the
                // point values unchanged.
                switch (m_ExecutionLogic.CurrentStep.Type) {
                case PstatStepType.OC:
                case PstatStepType.GStatic:
                    m_ExecutionLogic.LastE = m_ExecutionLogic.Point.E;
                    break;
                case PstatStepType.PStatic:
                    m_ExecutionLogic.LastI = m_ExecutionLogic.Point.I;
                    break;
                case PstatStepType.PCycle:
                case PstatStepType.GCycle:
                    m_ExecutionLogic.LastI = m_ExecutionLogic.Point.I;
                    m_ExecutionLogic.LastE = m_ExecutionLogic.Point.E;
                    break;
                }
                // While the cell reads as off, the measured potential also becomes the
                // open-circuit reference for later type 0 levels.
                if (m_ExecutionLogic.Point.CellState == E_CellState.CellOff) {
                    m_ExecutionLogic.OcE = m_ExecutionLogic.Point.E;
                    m_ExecutionLogic.LastE = m_ExecutionLogic.Point.E;
                }
                // The loop goes on while the device reports buffered samples, including the
                // invalid case where the count is 9 or more, and stops as soon as a step change
                // has set another state.
                more = v.BufferCount > 0;
            } while (more && m_ExecutionLogic.Point.ConnectState == E_ConnectState.Measure);
            m_Load.GlobalTimeMS = m_ExecutionLogic.Point.TimeMS;
        }
        /// <summary>
        /// Queues the current point, stops any scan and moves to Next, so DoNext starts the
        /// following step in the same pass. DoSkipToEnd also sets StepIndex to the list length, so
        /// DoNext's increment goes past the end and pauses.
        /// </summary>
        public void DoSkip() {
            DoSaveData();
            OutOk(HID_885G.SCAN, "0");
            m_ExecutionLogic.Point.ScanState = E_PstatScanState.NotScanning;
            m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
        }
        public void DoSkipToEnd() {
            DoSaveData();
            OutOk(HID_885G.SCAN, "0");
            m_ExecutionLogic.Point.ScanState = E_PstatScanState.NotScanning;
            m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
            m_ExecutionLogic.StepIndex = m_ListOfSteps.Count;
        }
        /// <summary>
        /// Adds a snapshot of the current point and drops the oldest entries beyond 100, so a
        /// reader that falls behind loses the earliest points and not the newest.
        /// </summary>
        public void DoSaveData() {
            PstatPoint pt = new PstatPoint(m_ExecutionLogic.Point);
            m_SavedStates.Enqueue(pt);
            while (m_SavedStates.Count > 100) m_SavedStates.TryDequeue(out pt);
        }
        /// <summary>
        /// Fills daStatus under its lock: 1 available, 2 model number, 3 version, 4 cell state, 5
        /// overload, 6 range, 7 step number, 8 scan state, 9 queued points, 10 running, 11 full
        /// scale at range index 1, 12 maximum potential. Entries 21 to 23 are written only while
        /// the FRA is available and are never cleared.
        /// </summary>
        public void DoSaveStatus() {
            lock (daStatus) {
                daStatus[0] = 0.0;
                daStatus[1] = Available ? 1.0 : 0.0;
                daStatus[2] = m_ModelNumberG;
                daStatus[3] = m_Version;
                daStatus[4] = (int)m_ExecutionLogic.Point.CellState;
                daStatus[5] = m_ExecutionLogic.Point.OverloadState ? 1.0 : 0.0;
                daStatus[6] = (int)m_ExecutionLogic.Point.IRange;
                daStatus[7] = m_ExecutionLogic.Point.StepNo;
                daStatus[8] = (int)m_ExecutionLogic.Point.ScanState;
                daStatus[9] = m_SavedStates.Count;
                daStatus[10] = m_ExecutionLogic.Point.IsRunning ? 1 : 0;
                daStatus[11] = m_IRangeAndBandwidth[1];
                daStatus[12] = m_MaxVRange;
                if (Fra.Available) {
                    daStatus[21] = 1;
                    daStatus[22] = Fra.RomID;
                    daStatus[23] = Fra.RomVersion;
                }
            }
            ResultPoint = m_ExecutionLogic.Point;
            // The reporting values are updated only while the FRA reports Idle, so SetZMux during
            // a sweep uses the values from before the sweep began.
            if (Fra.GetStatus() == E_FRAStatus.Idle) {
                m_ReportingE = m_ExecutionLogic.Point.E;
                m_ReportingI = m_ExecutionLogic.Point.I;
            }
        }
        /// <summary>
        /// Keeps the cell state and overload flag current while the list is paused, without
        /// recording points or advancing the step time.
        /// </summary>
        public void DoPaused() {
            string status = CmdSts();
            ReadEIValues v = CmdGet(status);
            if (v.IsValid) {
                m_ExecutionLogic.Point.CellState = v.CellState;
                m_ExecutionLogic.Point.OverloadState = v.AlarmOverload;
            }
        }
        /// <summary>
        /// Unless the state is Start, this turns the scan and the cell off, restores the sample
        /// settings DoStart uses, switches the relay to "L", clears the step position and gives
        /// Stopped kStopDelayMS. Otherwise it only clears the timer. In both cases the cell state
        /// becomes Unknown and the current step is dropped.
        /// </summary>
        public void DoStopping() {
            if (m_ExecutionLogic.Point.ConnectState != E_ConnectState.Start) {
                OutOk(HID_885G.SCAN, "0");
                OutOk(HID_885G.CELL, "0");
                OutOk(HID_885G.SETDWNCVT, "200");
                OutOk(HID_885G.DITHERMODE, "0");
                OutOk(HID_885G.ADCPRD, "0.00100");
                OutOk(HID_885G.DACPRD, "0.001");
                OutOk(HID_885G.FLUSH);
                OutOk(HID_885G.RELAY, "L");
                m_ExecutionLogic.StepIndex = -1;
                m_ExecutionLogic.Point.StepNo = 0;
                m_ExecutionLogic.Point.IsRunning = false;
                m_ExecutionLogic.Point.ScanState = E_PstatScanState.NotScanning;
                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Stopped;
                m_ExecutionLogic.Timer = MathUtils.UtcNowMS() + kStopDelayMS;
            } else
                m_ExecutionLogic.Timer = 0;
            m_ExecutionLogic.Point.CellState = E_CellState.Unknown;
            m_ExecutionLogic.CurrentStep = null;
        }
        /// <summary>
        /// Waits for the stop delay and for no pending lock change, then enters Load with the flags
        /// cleared and starts the unlock side of the handshake by setting IsPstatLockChanging.
        /// </summary>
        public void DoStopped() {
            if (!IsPstatLockChanging && MathUtils.UtcNowMS() >= m_ExecutionLogic.Timer) {
                m_ExecutionLogic.Point.CellState = E_CellState.Load;
                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Load;
                m_ExecutionLogic.Point.OverloadState = false;
                m_ExecutionLogic.Point.AlarmSources = 0;
                m_ExecutionLogic.Point.TermState = false;
                IsPstatLocked = false;
                IsPstatLockChanging = true;
            }
        }
        /// <summary>
        /// Step-list and settings edits are accepted only in Start, Load, Paused and Stopped. In
        /// any other state the Set methods return without acting and without logging, so a list
        /// must be built before starting or while paused.
        /// </summary>
        private bool CanSet {
            get {
                switch (m_ExecutionLogic.Point.ConnectState) {
                case E_ConnectState.Start:
                case E_ConnectState.Load:
                case E_ConnectState.Paused:
                case E_ConnectState.Stopped:
                    return true;
                default:
                    return false;
                }
            }
        }
        /// <summary>
        /// Also drops the points still queued for Get885EIPoint, so a client must read them before
        /// clearing.
        /// </summary>
        public void SetClear() {
            if (!CanSet) return;
            m_SavedStates.Clear();
            m_ListOfSteps.Clear();
        }
        /// <summary>
        /// Every added step copies DefaultSettings as they are at that moment. SetLimits therefore
        /// affects only steps added after it, and SetPstat changes the most recently added step. An
        /// OC step ends early on potential limits and on the potential delta filter.
        /// </summary>
        public void SetAddOC(MsgSet885AddOC msg) {
            if (!CanSet) return;
            PstatStaticStep step = new PstatStaticStep {
                Duration = msg.Duration,
                Interval = msg.Interval,
                UseMin = msg.UseMinE,
                Min = msg.MinE,
                UseMax = msg.UseMaxE,
                Max = msg.MaxE,
                UseDelta = msg.UseDelta,
                Delta = msg.DeltaE,
                DeltaT = msg.DeltaT,
                Type = PstatStepType.OC,
                Settings = new PstatStepSettings(m_ExecutionLogic.DefaultSettings)
            };
            m_ListOfSteps.Add(step);
        }
        /// <summary>
        /// A potentiostatic step holds a potential and ends early on current limits and on the
        /// current delta filter, as used in DoMeasure.
        /// </summary>
        public void SetAddPStatic(MsgSet885AddPStatic msg) {
            if (!CanSet) return;
            PstatStaticStep step = new PstatStaticStep {
                Type = PstatStepType.PStatic,
                Level = msg.E1,
                LevelType = msg.E1Type,
                Duration = msg.Duration,
                Interval = msg.Interval,
                UseMin = msg.UseMinI,
                UseMax = msg.UseMaxI,
                Min = msg.MinI,
                Max = msg.MaxI,
                UseDelta = msg.UseDelta,
                Delta = msg.DeltaI,
                DeltaT = msg.DeltaT,
                Settings = new PstatStepSettings(m_ExecutionLogic.DefaultSettings)
            };
            m_ListOfSteps.Add(step);
        }
        /// <summary>
        /// ScanState NotScanning marks an ordinary cycle. Only the replacement sweeps built in
        /// DoMeasure carry ToFinal.
        /// </summary>
        public void SetAddPCycle(MsgSet885AddPCycle msg) {
            if (!CanSet) return;
            PstatCycleStep step = new PstatCycleStep {
                Type = PstatStepType.PCycle,
                Value1 = msg.E1,
                Value2 = msg.E2,
                Value3 = msg.E3,
                Value4 = msg.E4,
                Type1 = msg.E1Type,
                Type2 = msg.E2Type,
                Type3 = msg.E3Type,
                Type4 = msg.E4Type,
                VertexCount = msg.VertexCount,
                CycleNo = msg.CycleNo,
                ScanType = msg.ScanType,
                ScanRate = msg.ScanRate,
                StepTime = msg.StepTime,
                DataType = msg.DataType,
                Rate1 = msg.Rate1,
                Rate2 = msg.Rate2,
                TermType = msg.TermType,
                TermPol1 = msg.TermPol1,
                TermPol2 = msg.TermPol2,
                ScanState = E_PstatScanState.NotScanning,
                Settings = new PstatStepSettings(m_ExecutionLogic.DefaultSettings)
            };
            m_ListOfSteps.Add(step);
        }
        /// <summary>
        /// A galvanostatic step holds a current and ends early on potential limits and on the
        /// potential delta filter.
        /// </summary>
        public void SetAddGStatic(MsgSet885AddGStatic msg) {
            if (!CanSet) return;
            PstatStaticStep step = new PstatStaticStep {
                Type = PstatStepType.GStatic,
                Level = msg.I1,
                LevelType = msg.I1Type,
                Duration = msg.Duration,
                Interval = msg.Interval,
                UseMin = msg.UseMinE,
                UseMax = msg.UseMaxE,
                Min = msg.MinE,
                Max = msg.MaxE,
                UseDelta = msg.UseDelta,
                Delta = msg.DeltaE,
                DeltaT = msg.DeltaT,
                Settings = new PstatStepSettings(m_ExecutionLogic.DefaultSettings)
            };
            m_ListOfSteps.Add(step);
        }
        /// <summary>
        /// The current-driven counterpart of SetAddPCycle. Its vertex types are read in DoNext with
        /// type 1 meaning relative to the last current.
        /// </summary>
        public void SetAddGCycle(MsgSet885AddGCycle msg) {
            if (!CanSet) return;
            PstatCycleStep step = new PstatCycleStep {
                Type = PstatStepType.GCycle,
                Value1 = msg.I1,
                Value2 = msg.I2,
                Value3 = msg.I3,
                Value4 = msg.I4,
                Type1 = msg.I1Type,
                Type2 = msg.I2Type,
                Type3 = msg.I3Type,
                Type4 = msg.I4Type,
                VertexCount = msg.VertexCount,
                CycleNo = msg.CycleNo,
                ScanType = msg.ScanType,
                ScanRate = msg.ScanRate,
                StepTime = msg.StepTime,
                DataType = msg.DataType,
                Rate1 = msg.Rate1,
                Rate2 = msg.Rate2,
                TermType = msg.TermType,
                TermPol1 = msg.TermPol1,
                TermPol2 = msg.TermPol2,
                ScanState = E_PstatScanState.NotScanning,
                Settings = new PstatStepSettings(m_ExecutionLogic.DefaultSettings)
            };
            m_ListOfSteps.Add(step);
        }
        /// <summary>
        /// Begin and end markers are matched only by RepeatId in DoNext. The repeat count lives on
        /// the end marker.
        /// </summary>
        public void SetAddRepeatBegin(MsgSet885AddRepeatBegin msg) {
            if (!CanSet) return;
            PstatRepeatStep step = new PstatRepeatStep {
                Type = PstatStepType.RepeatBegin,
                RepeatId = msg.RepeatId,
                Settings = new PstatStepSettings(m_ExecutionLogic.DefaultSettings)
            };
            m_ListOfSteps.Add(step);
        }
        public void SetAddRepeatEnd(MsgSet885AddRepeatEnd msg) {
            if (!CanSet) return;
            PstatRepeatStep step = new PstatRepeatStep {
                Type = PstatStepType.RepeatEnd,
                RepeatId = msg.RepeatId,
                RepeatNo = msg.RepeatNo,
                Settings = new PstatStepSettings(m_ExecutionLogic.DefaultSettings)
            };
            m_ListOfSteps.Add(step);
        }
        /// <summary>
        /// Ranges 1 to 3 and bandwidths 1 to 2 are accepted; any other value ignores the whole
        /// message. The settings go to the most recently added step, or to the defaults while the
        /// list is empty, so a range message must follow the step it belongs to.
        /// </summary>
        public void SetPstat(MsgSet885Pstat msg) {
            if (!CanSet) return;
            if (msg.Range < 1 || msg.Range > 3) return;
            if (msg.Bandwidth < 1 || msg.Bandwidth > 2) return;
            if (m_ListOfSteps.Count != 0) {
                m_ListOfSteps.Last().Settings.IRange = (E_PstatRangeI)msg.Range;
                m_ListOfSteps.Last().Settings.Bandwidth = (PstatBandwidth)msg.Bandwidth;
            } else {
                m_ExecutionLogic.DefaultSettings.IRange = (E_PstatRangeI)msg.Range;
                m_ExecutionLogic.DefaultSettings.Bandwidth = (PstatBandwidth)msg.Bandwidth;
            }
        }
        /// <summary>
        /// Each enable flag counts as on only when it equals 1. Only the defaults change, so these
        /// limits reach steps added afterwards.
        /// </summary>
        public void SetLimits(MsgSet885Limits msg) {
            if (!CanSet) return;
            m_ExecutionLogic.DefaultSettings.UseMinI = msg.UseShutdownMinI == 1;
            m_ExecutionLogic.DefaultSettings.UseMaxI = msg.UseShutdownMaxI == 1;
            m_ExecutionLogic.DefaultSettings.UseMinE = msg.UseShutdownMinE == 1;
            m_ExecutionLogic.DefaultSettings.UseMaxE = msg.UseShutdownMaxE == 1;
            m_ExecutionLogic.DefaultSettings.MinI = msg.ShutdownMinI;
            m_ExecutionLogic.DefaultSettings.MaxI = msg.ShutdownMaxI;
            m_ExecutionLogic.DefaultSettings.MinE = msg.ShutdownMinE;
            m_ExecutionLogic.DefaultSettings.MaxE = msg.ShutdownMaxE;
        }
        /// <summary>
        /// Load stops the run unless the state is Start. StartList from Start, Load or Stopped
        /// restarts through DoStart and the open-circuit sequence. From Paused it runs the list
        /// again from step 0 through Next, without the relay and open-circuit steps. IsRunning is
        /// set for every StartList. Skip requests act only during Measure, and DoSaveStatus
        /// publishes the change at once.
        /// </summary>
        public void SetMode(MsgSet885Mode msg) {
            MainWindowViewModel.DbgMsgIf($"Pstat: SetMode: {msg.RunMode} {m_ExecutionLogic.Point.ConnectState}");
            switch ((E_PstatRunMode)msg.RunMode) {
            case E_PstatRunMode.Load:
                if (m_ExecutionLogic.Point.ConnectState == E_ConnectState.Start) return;
                m_ExecutionLogic.Point.ConnectState = E_ConnectState.Stopping;
                break;
            case E_PstatRunMode.StartList:
                if (m_ExecutionLogic.Point.ConnectState == E_ConnectState.Start
                 || m_ExecutionLogic.Point.ConnectState == E_ConnectState.Load
                 || m_ExecutionLogic.Point.ConnectState == E_ConnectState.Stopped) {
                    m_ExecutionLogic.Point.ConnectState = E_ConnectState.Start;
                    m_ExecutionLogic.StepIndex = -1;
                    m_ExecutionLogic.Point.StepNo = 0;
                    m_ExecutionLogic.Point.OverloadState = false;
                    m_ExecutionLogic.Point.CellState = E_CellState.Unknown;
                } else if (m_ExecutionLogic.Point.ConnectState == E_ConnectState.Paused) {
                    m_ExecutionLogic.Point.ConnectState = E_ConnectState.Next;
                    m_ExecutionLogic.StepIndex = -1;
                }
                m_ExecutionLogic.Point.IsRunning = true;
                break;
            case E_PstatRunMode.SkipToNext:
                if (m_ExecutionLogic.Point.ConnectState == E_ConnectState.Measure)
                    m_ExecutionLogic.Point.ConnectState = E_ConnectState.Skip;
                break;
            case E_PstatRunMode.SkipToEnd:
                if (m_ExecutionLogic.Point.ConnectState == E_ConnectState.Measure)
                    m_ExecutionLogic.Point.ConnectState = E_ConnectState.SkipToEnd;
                break;
            default:
                MainWindowViewModel.LogErrorMessage($"Unknown Run mode: {msg.RunMode}");
                break;
            }
            DoSaveStatus();
        }
        /// <summary>
        /// Returns the oldest queued point, with res[1] set to the number of queued points
        /// including it: three queued give 3 and leave 2. With an empty queue res[1] is 0 and the
        /// current ResultPoint is returned instead. Time is given in seconds, and entries 0 and 12
        /// to 19 stay 0.
        /// </summary>
        public double[] Get885EIPoint() {
            double[] res = new double[20];
            int n = 0;
            if (m_SavedStates.TryDequeue(out PstatPoint pt))
                n = m_SavedStates.Count + 1;
            else
                pt = new PstatPoint(ResultPoint);
            res[0] = 0;
            res[1] = n;
            res[2] = (int)pt.CellState;
            res[3] = pt.OverloadState ? 1 : 0;
            res[4] = (int)pt.IRange;
            res[5] = pt.StepNo;
            res[6] = (int)pt.ScanState;
            res[7] = pt.E;
            res[8] = pt.I;
            res[9] = pt.TimeMS / 1000.0;
            res[10] = pt.IsRunning ? 1 : 0;
            res[11] = pt.TermState ? 1 : 0;
            return res;
        }
        /// <summary>
        /// Needs the model number from the constructor, since RomIsG picks the commands. It resets
        /// the device to idle, reads calibration for each range, creates FRA880 and starts the
        /// worker.
        /// </summary>
        public bool Connect(LoadConfig lc, LoadShared lh) {
            string aCmd = "";
            // A second call while the thread runs returns false and does not start it again. Once
            // a terminate message has ended the thread, Connect starts a new one.
            if (m_Thread?.IsAlive == true) return false;
            m_Load = lh;
            OutOk(HID_885G.SCAN, "0");
            OutOk(HID_885G.CELL, "0");
            OutOk(HID_885G.RELAY, "L");
            if (!RomIsG)
                OutOk(HID_885G.RSTOVR_HSType, "0");
            OutOk(HID_885G.IRANGE, "H");
            aCmd = OutIn(HID_885G.RRATEI);
            // A range's full scale is the absolute value of the RRATEI reply, or 1 when the reply
            // does not parse: "-0.1" gives 0.1. Ranges are read in the order H, M, L with pauses
            // between, and the device is then set back through M to H.
            m_IRangeAndBandwidth[1] = Math.Abs(UTILS.ParseOrDef(aCmd, 1d));
            // On G firmware each range also provides its FRA current scale through SCALEI. The
            // current limits are set to -2 and 2 once, while range H is selected.
            if (RomIsG) {
                aCmd = OutIn((HID_885G)0, "SCALEI");
                m_IScaleFRA[1] = Math.Abs(UTILS.ParseOrDef(aCmd, 1d));
                OutOk(HID_885G.MINI, "-2");
                OutOk(HID_885G.MAXI, "2");
            }
            System.Threading.Thread.Sleep(80);
            OutOk(HID_885G.IRANGE, "M");
            aCmd = OutIn(HID_885G.RRATEI);
            m_IRangeAndBandwidth[2] = Math.Abs(UTILS.ParseOrDef(aCmd, 1d));
            if (RomIsG) {
                aCmd = OutIn((HID_885G)0, "SCALEI");
                m_IScaleFRA[2] = Math.Abs(UTILS.ParseOrDef(aCmd, 1d));
            }
            System.Threading.Thread.Sleep(80);
            OutOk(HID_885G.IRANGE, "L");
            aCmd = OutIn(HID_885G.RRATEI);
            m_IRangeAndBandwidth[3] = Math.Abs(UTILS.ParseOrDef(aCmd, 1d));
            if (RomIsG) {
                aCmd = OutIn((HID_885G)0, "SCALEI");
                m_IScaleFRA[3] = Math.Abs(UTILS.ParseOrDef(aCmd, 1d));
            }
            System.Threading.Thread.Sleep(100);
            OutOk(HID_885G.IRANGE, "M");
            System.Threading.Thread.Sleep(100);
            OutOk(HID_885G.IRANGE, "H");
            aCmd = OutIn(HID_885G.DEV_TIMESTAMP);
            if (string.IsNullOrEmpty(aCmd))
                MainWindowViewModel.LogErrorMessage($"Pstat device timestamp is bad");
            // On G firmware the potential range comes from RRATEV, the FRA potential scale from
            // SCALEV, the potential limits are set to -3 and 3, and attenuator 1 is selected. The
            // other model uses a fixed range of 3.
            if (RomIsG) {
                aCmd = OutIn(HID_885G.RRATEV);
                m_MaxVRange = UTILS.ParseOrDef(aCmd, 1d);
                aCmd = OutIn((HID_885G)0, "SCALEV");
                m_VScaleFRA = Math.Abs(UTILS.ParseOrDef(aCmd, 1d));
                OutOk(HID_885G.MINV, "-3");
                OutOk(HID_885G.MAXV, "3");
                OutOk("ZATTEN 1");
            } else
                m_MaxVRange = 3;
            Available = true;
            MainWindowViewModel.LogStatusMessage($"Pstat connected: {m_DescriptionG}");
            // The FRA calibration file is named by serial number and placed in the directory of
            // lc.FcIni. Any model other than 8852 has lc.PstatFraType forced to None, which
            // changes the caller's config object.
            string fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(lc.FcIni), $"FRA881Cal_Pstat{m_SN}.json");
            if (m_ModelNumberG != 8852) lc.PstatFraType = E_FraType.None;
            // The FRA uses OutIn485 as its transport and the scale and state methods as callbacks.
            // During DoWork these run on the worker thread, so they share the device exchange with
            // the state machine.
            Fra = new FRA880(LogName + "Pstat", lc.PstatFraAddress, lc.PstatFraType,
                fileName, OutIn485, GetScaleIToFRA, GetScaleVToFRA, SetZAtten, SetZMux,
                GetZamplitudeI, GetZamplitudeV, GetLoadAllowsHFR, GetLoadIsCC);
            DoSaveStatus();
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            // This is a foreground thread, so it keeps the process alive until a terminate message
            // or cancellation ends its loop. It is made here, once Fra and m_Load are set, because
            // the loop uses both.
            m_Thread = new Thread(() => ThreadExecute(ct)) {
                Name = m_DescriptionG + " Thread",
                IsBackground = false,
                Priority = ThreadPriority.AboveNormal
            };
            m_Thread.Start();
            Available = true;
            return true;
        }
        /// <summary>
        /// Only clears Available and logs. It returns false when the device is already unavailable.
        /// ThreadExecute calls it on MsgTerminate before its loop ends.
        /// </summary>
        public bool Disconnect() {
            if (!Available) return false;
            MainWindowViewModel.LogStatusMessage($"Pstat disconnected");
            Available = false;
            return true;
        }
        /// <summary>
        /// Checks each HID device's ids, manufacturer string and a product name containing "885".
        /// The serial is read from the device with a raw request for HS products, and from the USB
        /// serial string otherwise. A known serial rebinds the device and marks it available. A new
        /// one is built by the constructor and stored under the serial the constructor read.
        /// Failures are logged for that device and the scan continues.
        /// </summary>
        public static void Discover() {
            var deviceList = DeviceList.Local;
            var devices = deviceList.GetHidDevices();
            foreach (var device in devices) {
                try {
                    //Search for Vendor ID and Product ID
                    if (device.VendorID != 0x0ffff || device.ProductID != 0x0ffff) continue;
                    if (!device.GetManufacturer().Contains("Ralritec")) continue;
                    string ProductName;
                    ProductName = device.GetProductName();
                    if (!ProductName.Contains("885")) continue;
                    int Key = 0;
                    Pstat885 pstat;
                    if (ProductName.Contains("HS")) {
                        using var hidStream = device.Open();

                        byte[] outBuffer = new byte[device.GetMaxOutputReportLength()];
                        byte[] inBuffer = new byte[device.GetMaxInputReportLength()];

                        // Report id 0 followed by a single request byte. The reply is decoded as
                        // ASCII with trailing zeros removed, and a reply that is not a whole
                        // number makes int.Parse throw, which the catch below logs.
                        outBuffer[0] = 0;
                        outBuffer[1] = 110;
                        hidStream.Write(outBuffer);
                        hidStream.Read(inBuffer);
                        string n = System.Text.Encoding.ASCII.GetString(inBuffer).Trim('\0');
                        Key = int.Parse(n);
                    } else
                        Key = int.Parse(device.GetSerialNumber());
                    if (Pstat885.PstatDict.ContainsKey(Key)) {
                        Pstat885.PstatDict.TryGetValue(Key, out Pstat885 pstat1);
                        pstat1.m_HidDevice = device;
                        pstat1.Available = true;
                        continue;
                    }
                    pstat = new Pstat885(device);
                    Pstat885.PstatDict.Add(pstat.m_SN, pstat);
                } catch (Exception ex) {
                    MainWindowViewModel.LogErrorMessage($"Error: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// Opens the device for each exchange and disposes the stream in finally. The report holds
        /// id 0, the command byte when cmd is not 0, a space when text follows, then one byte per
        /// character, so the whole command must fit in one output report. With cmd 0 the text goes
        /// out raw. It returns "" when opening fails, when writing or reading throws, or when the
        /// reply is empty or contains "-999"; callers treat "" as failure.
        /// </summary>
        private string OutIn(HID_885G cmd, string outS = "") {
            if (!m_HidDevice.TryOpen(out var stream)) {
                MainWindowViewModel.LogErrorMessage($"{LogName}Pstat OutIn failed to open device");
                return "";
            }

            var outBuffer = new byte[m_HidDevice.GetMaxOutputReportLength()];
            var inBuffer = new byte[m_HidDevice.GetMaxInputReportLength()];

            var i = 0;
            outBuffer[i++] = 0;
            if (cmd != 0) outBuffer[i++] = (byte)cmd;
            if (cmd != 0 && outS.Length > 0) outBuffer[i++] = 32;

            for (var j = 0; j < outS.Length; j++) outBuffer[i++] = (byte)outS[j];

            m_DT.Reset();
            try {
                stream.Write(outBuffer);
                stream.Read(inBuffer);
            } catch (Exception ex) {
                MainWindowViewModel.LogErrorMessage($"{LogName}Pstat OutIn failed to write/read: {ex.Message}");
                return "";
            } finally {
                stream.Dispose();
            }

            var ret = Encoding.ASCII.GetString(inBuffer).Trim(new[] { '\0', '\r' });
            var cmdstr = (cmd == 0) ? "" : $"{cmd} {(char)cmd} ";

            outS = outS.TrimEnd('\r');
            if (ret.Length == 0) {
                MainWindowViewModel.LogErrorMessage($"{LogName}Pstat OutIn {m_DT.DeltaMS}{cmdstr}{outS} length 0");
                return "";
            }

            if (ret.Contains("-999")) {
                MainWindowViewModel.LogErrorMessage($"{LogName}Pstat OutIn {m_DT.DeltaMS}{cmdstr}{outS} {ret}");
                return "";
            }

            // Replies are logged only when m_Validate is set. A cleared flag suppresses exactly
            // one log line and is set again here.
            if (m_Validate)
                MainWindowViewModel.LogErrorMessageIf($"{LogName}Pstat OutIn {m_DT.DeltaMS}{cmdstr}{outS} {ret}");
            else
                m_Validate = true;

            return ret;
        }
        /// <summary>
        /// Sends raw text and expects exactly "A" back. Any other reply, including "" from a failed
        /// exchange, is logged and the caller carries on; nothing is thrown.
        /// </summary>
        private void OutOk(string outS) {
            string got = OutIn((HID_885G)0, outS);
            if (string.Compare(got, "A") != 0)
                MainWindowViewModel.LogErrorMessage($"{LogName}Pstat OutOk {outS} {got}");
        }
        private void OutOk(HID_885G cmd, string outS = "") {
            string got = OutIn(cmd, outS);
            if (string.Compare(got, "A") != 0)
                MainWindowViewModel.LogErrorMessage($"{LogName}Pstat OutOk {cmd} {outS} {got}");
        }
        /// <summary>
        /// Sends the text after command byte 'n', with null treated as empty, and returns the
        /// device's reply; FRA880 uses it as its transport.
        /// </summary>
        protected string OutIn485(string outS) => OutIn((HID_885G)'n', outS ?? "");
    }
}
