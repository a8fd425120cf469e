/*
 * Starts a WPF application that hosts an out-of-process COM server on a background worker, and
 * defines plain data holders for calibration records and FRA measurement state. When launched with
 * a regserver or unregserver switch (slash or dash prefix, any case), the constructor registers or
 * unregisters the server class and exits at once. Otherwise it hooks unhandled-exception logging
 * and starts a worker that registers the Server class, blocks in LocalServer.Run, then shuts the
 * application down on the UI thread. Parse failures and crashes are reported through
 * MainWindowViewModel.LogErrorMessage. FRA880Point sizes its mux arrays from FRAState.MuxMaxCount,
 * so both types share that limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;   // added for Trace logging
using System.Numerics;

using COMRegistration;

namespace ExeServer
    {
    public partial class App : Application {
        // Launch the COM Server in the background
        private static System.ComponentModel.BackgroundWorker? _myBackgroundWorker1;
         
        public App() {
            // InitCOMServer runs before InitializeComponent, so a registration switch ends the
            // process before any XAML is loaded. Application.Current already refers to this
            // instance here because the base Application constructor has run.
            InitCOMServer();
            InitializeComponent();
        }

        private static void InitCOMServer() {
            Trace.WriteLine("calling from App");
            // args[0] is the executable path, so the switch is read from args[1]. Any other
            // argument, or none, falls through to normal server start.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1) {
                string arg = args[1];
                if (arg.Equals("/regserver", StringComparison.OrdinalIgnoreCase) || arg.Equals("-regserver", StringComparison.OrdinalIgnoreCase)) {
                    // Records ExeServer.exe from the application base directory as the local
                    // server for the class GUID, together with the type library name.
                    LocalServer.Register(ContractGuids.ServerClassGuid, System.IO.Path.Combine(AppContext.BaseDirectory, "ExeServer.exe"), "Server.Contract.tlb");
                    Environment.Exit(0);
                    }
                else if (arg.Equals("/unregserver", StringComparison.OrdinalIgnoreCase) || arg.Equals("-unregserver", StringComparison.OrdinalIgnoreCase)) {
                    LocalServer.Unregister(ContractGuids.ServerClassGuid, System.IO.Path.Combine(AppContext.BaseDirectory, "Server.Contract.tlb"));
                    Environment.Exit(0);
                    }
                }

            // Two hooks are needed: dispatcher exceptions come from the UI thread, and AppDomain
            // exceptions from other threads such as the background worker.
            Current.DispatcherUnhandledException += UnhandledExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The worker is kept in a static field so it stays referenced for the life of the
            // program. RunWorkerAsync returns at once, and OnDoWork runs on a thread-pool thread.
            _myBackgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            _myBackgroundWorker1.DoWork += OnDoWork;
            _myBackgroundWorker1.RunWorkerAsync();
            }

        private static void UnhandledExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)         
            {
            // When there is no inner exception this becomes an empty string, so the message simply
            // ends after the outer error text.
            string subError = e.Exception.InnerException != null ? e.Exception.InnerException.Message : "";
            string message = $"Unhandled exception just occurred in {e.Exception.Source} \n\n DMP file will be generated in {Environment.GetEnvironmentVariable("LOCALAPPDATA")}\\CrashDumps after the application exits.\n";
            message += $" Error: {e.Exception.Message} \n\n{subError}";

            // The modal box blocks the UI thread until it is closed, and the two log calls run
            // only after that. e.Handled is not set, so WPF then applies its default handling of
            // the exception.
            MessageBox.Show(message, "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            MainWindowViewModel.LogErrorMessage($"Unhandled exception just occured in {e.Exception.Source} Error: {e.Exception.Message} {subError}");
            MainWindowViewModel.LogErrorMessage("Stack Trace: " + e.Exception.StackTrace);
            }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
            {
            Exception ex = e.ExceptionObject as Exception;
            // The inner exception object is written in full after the outer source and message.
            // The stack trace logged next is the inner exception's, and it is empty when there is
            // none.
            MainWindowViewModel.LogErrorMessage($"Uncaught Thread exception: {ex.Source}  Error: {ex.Message} {ex.InnerException}");
            MainWindowViewModel.LogErrorMessage("Stack Trace: " + ex.InnerException?.StackTrace);
            }

        /// <summary>
        /// The LocalServer is disposed as soon as Run returns, whether it returns normally or by an
        /// exception. Run returns on LocalServer.Shutdown, when the last client of a server a client
        /// started leaves, and the program then ends.
        /// </summary>
        private static void OnDoWork(object? sender, System.ComponentModel.DoWorkEventArgs e) {
            // In-proc COM Local server             
            using (LocalServer inprocAsynch = new LocalServer()) {
                // Registration comes before Run, which blocks this worker thread until the server
                // shuts down.
                inprocAsynch.RegisterClass<Server>(ContractGuids.ServerClassGuid);
                inprocAsynch.Run();              //Start COM Local server
                }
            // Run returned on the worker thread, but Shutdown belongs to the dispatcher's thread,
            // so it is marshalled with Invoke. This is how the WPF process ends once the COM
            // clients are gone.
            Current.Dispatcher.Invoke(() => Current.Shutdown());
            }

        protected override void OnStartup(StartupEventArgs e) {           
            base.OnStartup(e);
            }

        protected override void OnExit(ExitEventArgs e) {
            base.OnExit(e);
            }
        }


    /// <summary>
    /// GLOBAL PROGRAM CONSTANTS, CLASSES and UTILITIES
    /// </summary>
    public class UTILS {

        /// <summary>
        /// Uses the current culture. For example, "12" gives 12, while "" or "x" logs the text and
        /// returns aDef.
        /// </summary>
        public static int ParseOrDef(string aStr, int aDef) {
            int resultI;
            if (int.TryParse(aStr, out resultI))
                return resultI;
            MainWindowViewModel.LogErrorMessage("Int parsing error: " + aStr);
            return aDef;
        }

        public static double ParseOrDef(string aStr, double aDef) {
            double resultD;
            // Invariant culture means "1.5" parses as 1.5 whatever the machine's locale. A failure
            // logs the raw text and returns aDef.
            if (double.TryParse(aStr, System.Globalization.CultureInfo.InvariantCulture, out resultD))
                return resultD;
            MainWindowViewModel.LogErrorMessage("Double parsing error: " + aStr);
            return aDef;
        }
    }


    /// <summary>
    /// Delta timer
    /// </summary>
    public class DeltaTimer {
        private readonly Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        private long lastTime;
        /// <summary>
        /// While this is false, Reset does nothing and DeltaMS is always an empty string. Setting
        /// it to true makes DeltaMS report the milliseconds since the last Reset.
        /// </summary>
        private static readonly bool USEDELTA = false;

        public void Reset() {
            if (USEDELTA)
                lastTime = timer.ElapsedMilliseconds;
            }

        public string DeltaMS {
            get {
                if (USEDELTA) {
                    // D2 pads to at least two digits, so 7 ms since Reset gives "07 mS ". Larger
                    // values print in full.
                    return (timer.ElapsedMilliseconds - lastTime).ToString("D2") + " mS ";
                    }
                return "";
                }
            }
        }

    /// <summary>
    /// FRA Gain Calibration point
    /// </summary>
    public class FRACalPoint {
        private double mag = 1;
        private double magOffset = 0;
        private double phaseOffset = 0;

        public double Mag {
            get { return mag; }
            set { mag = value; }
            }
        public double MagOffset {
            get { return magOffset; }
            set { magOffset = value; }
            }

        public double PhaseOffset {
            get { return phaseOffset; }
            set { phaseOffset = value; }
            }
        }

    /// <summary>
    /// Gain caal array
    /// </summary>
    public class GainArray {
        private double freq = 1e20;
        /// <summary>
        /// Each channel gets three points, all created in the constructor so none is null. The
        /// setters accept arrays of any length, so after a set the count may differ from three.
        /// </summary>
        private FRACalPoint[] v1 = new FRACalPoint[3];
        private FRACalPoint[] v2 = new FRACalPoint[3];

        public GainArray() {
            for (int i = 0; i < v1.Length; i++) {
                v1[i] = new FRACalPoint();
                v2[i] = new FRACalPoint();
                }
            }

        public double Freq {
            get { return freq; }
            set { freq = value; }
            }

        public FRACalPoint[] V1 {
            get { return v1; }
            set { v1 = value; }
            }

        public FRACalPoint[] V2 {
            get { return v2; }
            set { v2 = value; }
            }
        }

    /// <summary>
    /// Cal record array
    /// </summary>
    public class CalRecord {
        private string calDate = "";
        private int calCount = 0;
        private int calDownloadCount = 0;
        /// <summary>
        /// All 100 entries are created in the constructor. CalCount and CalDownloadCount are
        /// separate fields that this class does not keep in step with the array.
        /// </summary>
        private GainArray[] calArray = new GainArray[100];

        public CalRecord() {
            for (int i = 0; i < calArray.Length; i++)
                calArray[i] = new GainArray();
            }

        public string CalDate {
            get { return calDate; }
            set { calDate = value; }
            }

        public int CalCount {
            get { return calCount; }
            set { calCount = value; }
            }

        public int CalDownloadCount {
            get { return calDownloadCount; }
            set { calDownloadCount = value; }
            }

        public GainArray[] CalArray {
            get { return calArray; }
            set { calArray = value; }
            }
        }

    #region FRA STATE

    /// <summary>
    /// Definition of FRA-880 point. 
    /// </summary>
    public class FRA880Point {
        public bool Updated;

        public double Freq;
        public double AmplPercent;
        public double AmplMinI;
        public double AmplMaxI;
        public double AmplMaxV;
        public double IntegS;
        public int IntegC;

        public int RangeV1;
        public int RangeV2;
        public double AmplI;
        public int AmplmV;
        public bool OverloadV1;
        public bool OverloadV2;
        public double Ampl;

        public Complex Z1;
        public Complex Z2;
        public Complex Z;

        // MUX readings
        public int[] MuxRangeV1;
        public int[] MuxRangeV2;
        public Complex[] MuxZ;
        public Complex[] MuxZ1;
        public Complex[] MuxZ2;

        /// <summary>
        /// aMux indexes arrays of FRAState.MuxMaxCount (8) entries, so only 0 to 7 are valid, and
        /// anything else throws IndexOutOfRangeException. Only ranges and impedances are stored per
        /// slot; overload flags and amplitudes are not.
        /// </summary>
        public void CopyToMux(int aMux) {
            MuxRangeV1[aMux] = RangeV1;
            MuxRangeV2[aMux] = RangeV2;
            MuxZ[aMux] = Z;
            MuxZ1[aMux] = Z1;
            MuxZ2[aMux] = Z2;               
            }

        public FRA880Point() {
            Clear();
            }

        /// <summary>
        /// Clear runs first so this copy gets its own fresh, zeroed mux arrays, because CopyFrom
        /// copies only the scalar and Z fields.
        /// </summary>
        public FRA880Point(FRA880Point point) {
            Clear();
            CopyFrom(point);
            }
       
        public void Clear() {
            Updated = false;
            Freq = 0.0;
            AmplPercent = 0.0;
            AmplMinI = 0.0;
            AmplMaxI = 0.0;
            // AmplMaxV 0.01, IntegS 1.0 and IntegC 1 are the only nonzero defaults. All other
            // scalars, flags and impedances start at zero or false.
            AmplMaxV = 0.01;
            IntegS = 1.0;
            IntegC = 1;
            RangeV1 = 0;
            RangeV2 = 0;
            AmplI = 0.0;
            AmplmV = 0;
            OverloadV1 = false;
            OverloadV2 = false;
            Ampl = 0.0;
            Z1 = new Complex(0, 0);
            Z2 = new Complex(0, 0);
            Z = new Complex(0, 0);

            // Clear allocates new arrays rather than zeroing the existing ones. Any caller still
            // holding a reference to the old arrays keeps the old values.
            MuxRangeV1 = new int[FRAState.MuxMaxCount];
            MuxRangeV2 = new int[FRAState.MuxMaxCount];

            MuxZ = new Complex[FRAState.MuxMaxCount];
            MuxZ1 = new Complex[FRAState.MuxMaxCount];
            MuxZ2 = new Complex[FRAState.MuxMaxCount];
            for (int i = 0; i < FRAState.MuxMaxCount; i ++) {
                MuxZ[i] = new Complex(0, 0);
                MuxZ1[i] = new Complex(0, 0);
                MuxZ2[i] = new Complex(0, 0);
                }
            }

        /// <summary>
        /// Mux arrays are not copied, so this point keeps its own per-channel readings. Complex is
        /// a struct, so the Z values are copied by value.
        /// </summary>
        public void CopyFrom(FRA880Point aPoint) {
            Updated = aPoint.Updated;
            Freq = aPoint.Freq;
            AmplPercent = aPoint.AmplPercent;
            AmplMinI = aPoint.AmplMinI;
            AmplMaxI = aPoint.AmplMaxI;
            AmplMaxV = aPoint.AmplMaxV;
            IntegS = aPoint.IntegS;
            IntegC = aPoint.IntegC;
            RangeV1 = aPoint.RangeV1;
            RangeV2 = aPoint.RangeV2;
            AmplI = aPoint.AmplI;
            AmplmV = aPoint.AmplmV;
            OverloadV1 = aPoint.OverloadV1;
            OverloadV2 = aPoint.OverloadV2;
            Ampl = aPoint.Ampl;
            Z1 = aPoint.Z1;
            Z2 = aPoint.Z2;
            Z = aPoint.Z;
            }
        };


    public class FRAState {
        /// <summary>
        /// MuxMaxCount is static, so it is set before any instance field initializer runs, and this
        /// array always has 8 entries.
        /// </summary>
        public bool[] MuxUse = new bool[MuxMaxCount];
        public static readonly int MuxMaxCount = 8;

        public int MuxIndex;
        public FRA880Point SetHFRPoint = new FRA880Point();     // HFR point setup
        public FRA880Point ResultHFRPoint = new FRA880Point();  // HFR point result
        public FRA880Point SetSweepPoint = new FRA880Point();   // Sweep point setup
        public FRA880Point ResultSweepPoint = new FRA880Point();// Sweep point result
        public FRA880Point LastPoint = new FRA880Point();       // Last sweep point (for interpolation)
        public FRA880Point NextPoint = new FRA880Point();       // Next sweep point (for interpolation)
        public long HFRNextTimeMS;                              // HFR old time ms
        public long HFRIntervalMS;                              // HFR time duration ms
        public long SettleStartTimeMS;                          // Settle start time ms
        public long SettleEndTimeMS;                            // Settle end time ms
        public long SettleBetweenTimeMS;                        // Settle time between ranges MS

        public bool RangeV1Auto;                                // V1 Range Auto
        public bool RangeV2Auto;                                // V2 Range Auto

        public int RangeV1Min;                                  // Range V1 mimimum                     
        public int RangeV2Min;                                  // Range V2 mimimum                     

        public int MaxCodeV1;                                  // Range V1 max code                   
        public int MaxCodeV2;                                  // Range V2 max code                   
        public bool StatusMeasuring;                            // Status - Measuring
        public bool StatusZ1Overload;                           // Status - Z1 Overload
        public bool StatusZ2Overload;                           // STatus - Z2 Overload
        public E_FRAStatus MeasureStatus;                       // measuremet status
        public bool Abort;                                      // Abort measurement

        /// <summary>
        /// A new state enables only mux channel 0 and sets both range minimums to 4. The auto-range
        /// flags and time fields start false and zero.
        /// </summary>
        public FRAState() {
            RangeV1Min = 4;
            RangeV2Min = 4;

            for (int i = 0; i < MuxMaxCount; i ++)
                MuxUse[i] = false;
            MuxUse[0] = true;
          }
        }

    #endregion
    }
