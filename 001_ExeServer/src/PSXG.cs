/*
 * Drives a serial-port power supply from one worker thread. Connect sets up the port, finds the
 * instrument on the configured port or by scanning every port for an identity reply containing
 * "XG", and starts the worker. Other threads post commands to MsgAsyncQueue; each loop the worker
 * drains the queue, publishes its state into statusPoint under a lock, sends output commands for
 * the requested connect mode and, in power mode, reads voltage and current and checks alarm
 * limits. ResultPoint hands callers a locked copy of that state, and Disconnect cancels the
 * worker, which then closes the port.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using JalteMex.S890;
using ExeServer;

namespace ExeServer
{
    /// <summary>
    /// Queued to the worker to switch connect mode; besides setting the mode, the worker also
    /// requests output on and forces the settings to be sent on the next loop.
    /// </summary>
    public class MsgSetActiveLocal : IMessages.MsgAsyncBase
    {
        public E_PSConnectMode NewMode;

        public MsgSetActiveLocal()
        {
        }
    }

    /// <summary>
    /// Snapshot of measured voltage and current plus the requested settings and alarm bits; the
    /// copy constructor lets ResultPoint return a value the caller can keep while the worker goes
    /// on updating its own instance.
    /// </summary>
    public class PSPoint
    {
        public double E = 0;
        public double I = 0;
        public E_PSConnectState ConnectState = E_PSConnectState.NO_PORT;
        public E_PSConnectMode ConnectMode = E_PSConnectMode.PS_LOAD;
        public E_PSControlMode ControlMode = E_PSControlMode.PS_CC;
        public double controlValue = 0;
        public bool PSOn = false;
        public E_AlarmSources AlarmSources = 0;

        public PSPoint()
        {
        }

        public PSPoint(PSPoint prev)
        {
            this.E = prev.E;
            this.I = prev.I;
            this.ConnectState = prev.ConnectState;
            this.ConnectMode = prev.ConnectMode;
            this.ControlMode = prev.ControlMode;
            this.controlValue = prev.controlValue;
            this.PSOn = prev.PSOn;
            this.AlarmSources = prev.AlarmSources;
        }
    }

    public class PSXG
    {
        /// <summary>
        /// A negative value makes Connect give up without touching any port; zero skips the direct
        /// attempt and goes straight to the scan; a positive value is tried first and is replaced
        /// by the number of the port that answers in a scan.
        /// </summary>
        public int ComPortNumber = -1;
        public int ComBaud = 9600;
        /// <summary>
        /// Milliseconds slept before every serial write and every serial read.
        /// </summary>
        public int ComDelay = 20;

        public Load890 Ld890 = null;
        /// <summary>
        /// The constructor replaces these initial values with 0 and 1.0. RateMaxE is sent as the
        /// voltage ceiling in current control and RateMaxI as the current ceiling in voltage
        /// control; both also cap the boost setpoints.
        /// </summary>
        public double RateMinE;
        public double RateMaxE = 6.0;
        public double RateMinI;
        public double RateMaxI = 100.0;
        /// <summary>
        /// Alarm limits are checked only in power mode while output is requested on, each one only
        /// when its Use flag is set.
        /// </summary>
        public double AlarmMinE;
        public double AlarmMaxE = 6.0;
        public double AlarmMinI;
        public double AlarmMaxI = 105.0;
        public bool UseAlarmMinE = false;
        public bool UseAlarmMaxE = false;
        public bool UseAlarmMinI = false;
        public bool UseAlarmMaxI = false;
        public double BoostSetE = 0;
        public double BoostMaxI = 0;

        public E_PSConnectMode PSRelayMode;
        public bool PSRelayOn;
        /// <summary>
        /// Written by any thread but dequeued only by the worker, so queued commands are applied on
        /// the worker thread in arrival order.
        /// </summary>
        public ConcurrentQueue<IMessages.MsgAsyncBase> MsgAsyncQueue = new ConcurrentQueue<IMessages.MsgAsyncBase>();

        private readonly System.IO.Ports.SerialPort PSComPort = new System.IO.Ports.SerialPort();

        private E_PSConnectMode requestConnectMode = E_PSConnectMode.PS_LOAD;
        private E_PSControlMode requestControlMode = E_PSControlMode.PS_CC;
        /// <summary>
        /// requestOn is the wanted output state; doOn is a one-shot flag that makes the worker
        /// resend the output settings once. Power and boost modes clear doOn after sending; load
        /// mode leaves it set, so the settings go out on the first loop after a switch to power or
        /// boost.
        /// </summary>
        private bool requestOn = false;
        private bool doOn = false;
        private double measureE;
        private double measureI;
        private double requestSetPoint = 0;
        /// <summary>
        /// Written only by the worker and read through ResultPoint; the instance itself serves as
        /// the lock for both.
        /// </summary>
        private readonly PSPoint statusPoint = new PSPoint();
        /// <summary>
        /// Alarm bits found in one loop are published to statusPoint at the start of the next loop
        /// and then cleared, so each published set covers one loop.
        /// </summary>
        private E_AlarmSources alarmSources = 0;
        public bool Connected = false;
        /// <summary>
        /// One token source for the life of the object: Disconnect cancels it, and the thread built
        /// in the constructor can be started only once.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
        private CancellationToken ct;

        /// <summary>
        /// Copies statusPoint under the same lock the worker writes it with, so the fields returned
        /// all come from one loop.
        /// </summary>
        public PSPoint ResultPoint()
        {
            lock (statusPoint)
            {
                return new PSPoint(statusPoint);
            }
        }

        private Thread psThread;

        /// <summary>
        /// Creates but does not start the worker; Connect starts it after a successful connection.
        /// IsBackground false keeps the process alive until the loop ends.
        /// </summary>
        public PSXG()
        {
            Connected = false;

            Ld890 = null;

            RateMinE = 0;
            RateMaxE = 1.0;
            RateMinI = 0;
            RateMaxI = 1.0;
            AlarmMinE = 0;
            AlarmMaxE = 1.0;
            AlarmMinI = 0;
            AlarmMaxI = 1.0;

            UseAlarmMinE = UseAlarmMaxE = UseAlarmMinI = UseAlarmMaxI = false;
            BoostSetE = BoostMaxI = 0;

            // Create a new CancellationToken, passing in the token
            // source. 
            ct = cts.Token;

            // Instantiate a Thread.
            psThread = new Thread(RunPSThread)
            {
                Name = "PS Thread",
                IsBackground = false,
                Priority = ThreadPriority.AboveNormal,
            };
        }

        private void RunPSThread() => PSThread(ct);

        /// <summary>
        /// This method encapsulates the Power Supply Thread.  It runs the timing loop
        /// and executes commands that have been asynchronously queued up to the PS Thread.
        /// </summary>
        /// <param name="ct"></param>
        private void PSThread(CancellationToken ct)
        {
            // Cancellation is checked only at the top of the loop, so a loop already running
            // finishes its serial traffic first; each loop ends with a 10 ms sleep.
            try
            {
                // Was cancellation already requested?
                while (!ct.IsCancellationRequested)
                {
                    // get messages
                    while (MsgAsyncQueue.TryDequeue(out IMessages.MsgAsyncBase msg))
                    {
                        // Dispatch by message type. A control message changes mode and setpoint
                        // and forces a resend but leaves requestOn as it is, so a supply that is
                        // off stays off.
                        switch (msg)
                        {
                            case MsgSetActiveLocal _msg:
                                requestConnectMode = _msg.NewMode;
                                requestOn = true;
                                doOn = true;
                                break;
                            case IMessages.MsgSetPSControl _msg:
                                requestControlMode = (E_PSControlMode)_msg.NewMode;
                                requestSetPoint = _msg.NewSetpoint;
                                doOn = true;
                                break;
                            case IMessages.MsgSetPSLimits _msg:
                                SetAlarmLimits(_msg);
                                break;
                            case IMessages.MsgSetPSBoostLimits _msg:
                                SetBoostLimits(_msg);
                                break;
                            case IMessages.MsgSetPSOn _msg:
                                // Any positive NewMode means on: 1 turns the output on, 0 or -1
                                // turns it off.
                                requestOn = _msg.NewMode > 0;
                                doOn = true;
                                break;
                            default:
                                MainWindowViewModel.LogErrorMessage($"Unknown command {msg}");
                                break;
                        }
                    }
                    // ConnectState follows Connected alone, and PSOn reports the requested state,
                    // not a reading from the instrument.
                    lock (statusPoint)
                    {
                        statusPoint.I = measureI;
                        statusPoint.E = measureE;
                        statusPoint.ConnectMode = requestConnectMode;
                        statusPoint.ConnectState = Connected ? E_PSConnectState.OK : E_PSConnectState.NO_PORT;
                        statusPoint.ControlMode = requestControlMode;
                        statusPoint.controlValue = requestSetPoint;
                        statusPoint.PSOn = requestOn;
                        statusPoint.AlarmSources = alarmSources;
                        alarmSources = 0;
                    }

                    switch (requestConnectMode)
                    {
                        case E_PSConnectMode.PS_POWER:
                            if (doOn)
                            {
                                if (requestOn)
                                {
                                    // Current control sets the current level to the setpoint and
                                    // the voltage level to RateMaxE as its ceiling; voltage
                                    // control swaps the roles, using RateMaxI. Each level is
                                    // followed by an error query whose reply is discarded, and
                                    // output goes on last, after both levels.
                                    switch (requestControlMode)
                                    {
                                        case E_PSControlMode.PS_CC:
                                            OutPS($":SOUR:CURR:LEV {requestSetPoint:F5}");
                                            OutInPS(":SYST:ERR?", out _);
                                            OutPS($":SOUR:VOLT:LEV {RateMaxE:F5}");
                                            OutInPS(":SYST:ERR?", out _);
                                            OutPS(":OUTP:POW:STAT ON");
                                            break;
                                        case E_PSControlMode.PS_CV:
                                            OutPS($":SOUR:VOLT:LEV {requestSetPoint:F5}");
                                            OutInPS(":SYST:ERR?", out _);
                                            OutPS($":SOUR:CURR:LEV {RateMaxI:F5}");
                                            OutInPS(":SYST:ERR?", out _);
                                            OutPS(":OUTP:POW:STAT ON");
                                            break;
                                    }
                                }
                                else
                                {
                                    // Turning off switches the output off first and then sets the
                                    // current level to zero.
                                    OutPS(":OUTP:POW:STAT OFF");
                                    OutPS(":SOUR:CURR:LEV 0.00000");
                                }
                                doOn = false;
                            }
                            // Measurements are polled every loop in power mode only. A reply that
                            // does not parse leaves the previous value in place and is logged.
                            OutInPS(":MEAS:VOLT:DC?", out string pwR);
                            if (double.TryParse(pwR, CultureInfo.InvariantCulture, out double pwD)) measureE = pwD;
                            else MainWindowViewModel.LogErrorMessage("MEAS:VOLT:DC? Bad data format: " + pwR);

                            OutInPS(":MEAS:CURR:DC?", out pwR);
                            if (double.TryParse(pwR, CultureInfo.InvariantCulture, out pwD)) measureI = pwD;
                            else MainWindowViewModel.LogErrorMessage("MEAS:CURR:DC? Bad data format: " + pwR);

                            // Example: with UseAlarmMaxI set and AlarmMaxI 50, a current reading
                            // of 52 adds PSTATMaxI. No checks run while output is requested off.
                            if (requestOn)
                            {
                                if (UseAlarmMinI && measureI < AlarmMinI) alarmSources |= E_AlarmSources.PSTATMinI;
                                if (UseAlarmMaxI && measureI > AlarmMaxI) alarmSources |= E_AlarmSources.PSTATMaxI;
                                if (UseAlarmMinE && measureE < AlarmMinE) alarmSources |= E_AlarmSources.PSTATMinE;
                                if (UseAlarmMaxE && measureE > AlarmMaxE) alarmSources |= E_AlarmSources.PSTATMaxE;
                            }

                            // Any alarm bit switches the output off in the same loop, but
                            // requestOn stays true and doOn is clear, so the output stays off
                            // until a new on or control message arrives while PSOn still reads
                            // true.
                            if (alarmSources != 0)
                            {
                                OutPS(":OUTP:POW:STAT OFF");
                                OutPS(":SOUR:CURR:LEV 0.00000");
                            }

                            break;
                        case E_PSConnectMode.PS_BOOST:
                            if (doOn)
                            {
                                if (requestOn)
                                {
                                    // Boost levels are clipped to the rate limits, e.g. BoostMaxI
                                    // 120 with RateMaxI 100 sends 100. Boost mode reads no
                                    // measurements, so measureE and measureI keep their last
                                    // power-mode values.
                                    var mI = BoostMaxI;
                                    if (mI > RateMaxI) mI = RateMaxI;
                                    OutPS($":SOUR:CURR:LEV {mI:F5}");
                                    OutInPS(":SYST:ERR?", out _);
                                    var mE = BoostSetE;
                                    if (mE > RateMaxE) mE = RateMaxE;
                                    OutPS($":SOUR:VOLT:LEV {mE:F5}");
                                    OutInPS(":SYST:ERR?", out _);
                                    OutPS(":OUTP:POW:STAT ON");
                                }
                                else
                                {
                                    OutPS(":OUTP:POW:STAT OFF");
                                    OutPS(":SOUR:CURR:LEV 0.00000");
                                }
                                doOn = false;
                            }
                            break;
                        // Load mode sends off and zero current on every loop; since OutPS sleeps
                        // 100 ms after each write, a load-mode loop takes at least about 200 ms
                        // plus two ComDelay waits.
                        case E_PSConnectMode.PS_LOAD:
                            OutPS(":OUTP:POW:STAT OFF");
                            OutPS(":SOUR:CURR:LEV 0.00000");
                            break;
                    }
                    Thread.Sleep(10);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop; it is rethrown on the application's UI dispatcher,
                // wrapped with this thread's id, so it surfaces on the UI thread while this thread
                // goes on to close the port.
                var threadId = Environment.CurrentManagedThreadId;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new DispatcherOperationCallback(
                (object arg) =>
                {
                    throw new Exception($"Exception forwarded from PSXG worker thread {threadId}.", ex);
                }), null); //for some reason BeginInvoke requires a param for the delegate.
            }

            if (ct.IsCancellationRequested)
                MainWindowViewModel.LogStatusMessage($"Power Supply XG: Worker Cancelled");
            else
                MainWindowViewModel.LogStatusMessage($"Power Supply XG: Worker Completed");

            if (PSComPort.IsOpen)
            {
                try
                {
                    PSComPort.Close();
                    MainWindowViewModel.LogStatusMessage($"Power Supply XG: closed COM{ComPortNumber}");
                }
                catch (Exception ex)
                {
                    MainWindowViewModel.LogErrorMessage($"Power Supply XG: ComPort Close Error " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each Use field above zero enables its check. Always returns true.
        /// </summary>
        public bool SetAlarmLimits(IMessages.MsgSetPSLimits msg)
        {
            UseAlarmMinI = msg.UseMinI > 0;
            UseAlarmMaxI = msg.UseMaxI > 0;
            UseAlarmMinE = msg.UseMinE > 0;
            UseAlarmMaxE = msg.UseMaxE > 0;
            AlarmMinI = msg.ShutdownMinI;
            AlarmMaxI = msg.ShutdownMaxI;
            AlarmMinE = msg.ShutdownMinE;
            AlarmMaxE = msg.ShutdownMaxE;
            return true;
        }

        /// <summary>
        /// SetE and SetI are stored unclipped; clipping to the rate limits happens when boost
        /// output is sent.
        /// </summary>
        public bool SetBoostLimits(IMessages.MsgSetPSBoostLimits msg)
        {
            BoostSetE = msg.SetE;
            BoostMaxI = msg.SetI;
            return true;
        }

        /// <summary>
        /// Returns false at once when already connected. Port settings are 8 data bits, no parity,
        /// one stop bit, no handshake, 500 ms read and write timeouts and a carriage return as line
        /// end for ReadLine and WriteLine.
        /// </summary>
        public bool Connect()
        {
            if (Connected)
                return false;

            try
            {
                PSComPort.BaudRate = ComBaud;                  //    9600;
                PSComPort.Parity = System.IO.Ports.Parity.None;    //    Parity.None;
                PSComPort.DataBits = 8;                     //    8
                PSComPort.StopBits = System.IO.Ports.StopBits.One; //    StopBits.One;
                PSComPort.Handshake = System.IO.Ports.Handshake.None; //    Handshake.None;
                PSComPort.RtsEnable = false;
                PSComPort.DtrEnable = false;
                PSComPort.ReadTimeout = 500;
                PSComPort.WriteTimeout = 500;
                PSComPort.NewLine = "\r";
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ComPort settings error: " + ex.Message);
                return false;
            }

            bool ps_ok = false;
            E_PSConnectState psState = E_PSConnectState.NO_PORT;
            if (ComPortNumber < 0) return ps_ok;
            if (ComPortNumber > 0)
                psState = ConnectPS(ComPortNumber);

            // The scan also retries the configured port. A name such as COM5 gives 5;
            // ComPortNumber changes only on success, and psState keeps the result of the last port
            // tried.
            if (psState != E_PSConnectState.OK)
            {
                // try all available ports
                string[] ports;
                try
                {
                    ports = System.IO.Ports.SerialPort.GetPortNames();
                }
                catch (Exception ex)
                {
                    MainWindowViewModel.LogErrorMessage("PSComPort Win32 Exception: " + ex.Message);
                    return false;
                }

                foreach (var port in ports)
                {
                    var portnum = Convert.ToInt32(port.Replace("COM", ""));
                    psState = ConnectPS(portnum);
                    if (psState == E_PSConnectState.OK)
                    {
                        ComPortNumber = portnum;
                        break;
                    }
                }
            }

            try
            {
                if (psState == E_PSConnectState.OK)
                    MainWindowViewModel.LogStatusMessage($"Power Supply XG: Connect on COM{ComPortNumber}");
                else
                    MainWindowViewModel.LogStatusMessage("Power Supply XG: Not connected");

                if (psState == E_PSConnectState.NO_PORT)
                    MainWindowViewModel.LogStatusMessage($"PSComPort Open Failed. COM{ComPortNumber} not available");
                if (psState == E_PSConnectState.NO_INSTRUMENT)
                    MainWindowViewModel.LogStatusMessage($"PSComPort *IDN? Failed. COM{ComPortNumber} Baud:{ComBaud}");

                // Connected must be set before the commands below, since OutPS and OutInPS return
                // at once while it is false.
                Connected = (psState == E_PSConnectState.OK);


                // Five error queries read out queued instrument errors, one voltage and one
                // current read follow, and output is switched off before the worker starts.
                if (PSComPort.IsOpen)
                {
                    for (var i = 0; i < 5; i++)
                    {
                        OutInPS(":SYST:ERR?", out string _);
                    }
                    OutInPS(":MEAS:VOLT:DC?", out string _);
                    OutInPS(":MEAS:CURR:DC?", out string _);
                    OutPS(":OUTP:POW:STAT OFF");
                }

            }
            catch (Exception)
            {
                MainWindowViewModel.LogErrorMessage($"PSComPort Open Failed. COM{ComPortNumber} not available");
                return false;
            }

            if (Connected)
                psThread.Start();

            return Connected;
        }

        /// <summary>
        /// Only requests cancellation; the worker ends after its current loop and closes the port,
        /// while Connected stays true. Always returns true.
        /// </summary>
        public bool Disconnect()
        {
            if (Connected)
                cts.Cancel();
            return true;
        }

        /// <summary>
        /// Send the given string and return the response string
        /// </summary>
        /// <param name="outStr"></param>
        /// <param name="inStr">response</param>
        /// <returns>true if response received, false if not</returns>
        public bool OutInPS(string outStr, out string inStr)
        {
            // Up to three attempts; an attempt fails on an empty reply, which a read timeout
            // gives, or on a reply containing "Err". inStr holds only the last attempt's reply.
            // Example: an empty reply then "5.000" returns true after two attempts.
            bool psOK = false;
            inStr = "";
            try
            {
                int retry = 0;
                do
                {
                    psOK = false;
                    inStr = "";
                    if (!Connected) return psOK;
                    if (PSComWriteString(outStr) == 0)
                        MainWindowViewModel.LogErrorMessage(outStr + " CommPS WriteOK failed");
                    var rs = PSComReadString();
                    psOK = (rs.Length > 0);
                    inStr += rs;
                    if (rs.Contains("Err"))
                    {
                        MainWindowViewModel.LogErrorMessage("Err: " + outStr + "-" + rs);
                        psOK = false;
                    }
                    if (!psOK)
                        MainWindowViewModel.LogErrorMessage("OutInPS Comm Error, Out:" + outStr + " In:" + inStr);
                    retry += 1;
                } while (!psOK && (retry < 3));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error in OutInPS: " + ex.Message);
            }
            return psOK;
        }

        /// <summary>
        /// No reply is read, so a 100 ms sleep after each write spaces commands out. Returns true
        /// when the write reported characters sent, false when not connected or on error.
        /// </summary>
        public bool OutPS(string aStr)
        {
            bool psOK = false;
            try
            {
                if (!Connected)
                    return psOK;
                var len = PSComWriteString(aStr);
                Thread.Sleep(100);
                return (len > 0);
            }
            catch (Exception ex)
            {
                MainWindowViewModel.LogErrorMessage("Error in OutPS: " + ex.Message);
            }
            return psOK;
        }

        public bool PSComOpen()
        {
            try
            {
                PSComPort.Open();
            }
            catch (Exception ex)
            {
                MainWindowViewModel.LogErrorMessage("PSComOpen failed: " + ex.Message);
            }
            return PSComPort.IsOpen;
        }

        public bool PSComClose()
        {
            try
            {
                PSComPort.Close();
            }
            catch (Exception ex)
            {
                MainWindowViewModel.LogErrorMessage("PSComClose failed: " + ex.Message);
            }
            return !PSComPort.IsOpen;
        }

        /// <summary>
        /// Sleeps ComDelay, then reads up to the carriage return; a timeout after 500 ms or any
        /// other error yields an empty string, which callers treat as no reply.
        /// </summary>
        private string PSComReadString()
        {
            string str = "";
            try
            {
                Thread.Sleep(ComDelay);
                str = PSComPort.ReadLine();
                MainWindowViewModel.LogErrorMessageIf("PSCom Read: " + str);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error in PSComReadString: " + ex.Message);
            }

            return str;
        }

        /// <summary>
        /// Returns the count of characters sent including the one-character newline, e.g. "*IDN?"
        /// gives 6, or 0 when the write fails.
        /// </summary>
        private int PSComWriteString(string str)
        {
            int len = 0;
            try
            {
                Thread.Sleep(ComDelay);
                PSComPort.WriteLine(str);
                MainWindowViewModel.LogErrorMessageIf("PSCom Write: " + str);
                len = str.Length + 1;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error in PSComWriteString: " + ex.Message);
            }
            return len;
        }

        /// <summary>
        /// Ports outside 1 to 256 give NO_PORT without opening anything. Any exception, such as a
        /// port that cannot be opened, also gives NO_PORT.
        /// </summary>
        public E_PSConnectState ConnectPS(int aPort)
        {
            E_PSConnectState retval = E_PSConnectState.NO_PORT;
            if (aPort < 1 || aPort > 256)
                return retval;
            try
            {
                PSComPort.PortName = $"COM{aPort}";
                PSComPort.Open();
                if (PSComPort.IsOpen)
                {
                    // Reads until an empty reply to drop stale lines; the last, empty read waits
                    // out the 500 ms timeout.
                    int nran;
                    do
                    {
                        nran = PSComReadString().Length;
                    } while (nran > 0);
                    PSComWriteString("*ADR 1");
                    Thread.Sleep(100);
                    PSComWriteString("*IDN?");
                    var s = PSComReadString();
                    // Any identity reply containing "XG" is accepted; otherwise the port is closed
                    // again so the same SerialPort can take the next port name during a scan.
                    if (!s.Contains("XG"))
                    {
                        PSComPort.Close();
                        retval = E_PSConnectState.NO_INSTRUMENT;
                        return retval;
                    }
                    retval = E_PSConnectState.OK;
                    MainWindowViewModel.LogStatusMessage($"{s} Connected on COM{aPort}");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error in ConnectPS: " + ex.Message);
                retval = E_PSConnectState.NO_PORT;
            }
            return retval;
        }
    }
}
