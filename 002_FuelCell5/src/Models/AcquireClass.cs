/*
 * Runs one dedicated STA worker thread that polls the instrument through runState.torvavo890, or
 * simulates readings when no connection is made, and turns the raw arrays into DataPoint records.
 * StartAcquire launches AcquireThread, which runs Setup once and then loops every 50 ms. Each pass
 * drains command messages from QueueToAcquire, then calls ReadData, SavePoints, ProcessExperiments
 * and ProcessModes in that order, and finally publishes the latest point and status through
 * PointTransfer and StatusTransfer. The shared state is point (status), cachePoint (latest
 * sample), pointBuffer (samples gathered since the last save) and runState, which is passed by ref
 * into every experiment object. Saved samples go to four output queues, each capped at
 * MaxQueueCount. Any exception ends the loop and is rethrown on the WPF dispatcher thread.
 */
using FuelCell5.ViewModels;
using JalteMex;
using JalteMex.S890;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using JalteMex.Utils;

namespace FuelCell5.Models
{
    /// <summary>
    /// Other threads send commands by enqueuing qBaseClass messages on QueueToAcquire. They read
    /// results from the four DataQueue fields and from the two transfer objects. Every other member
    /// is driven from the worker thread.
    /// </summary>
    public class AcquireClass
    {
        #region Variables

        /// <summary>
        /// Used only by SetupPoint, to add small random jitter to simulated readings.
        /// </summary>
        private readonly Random rand = new();

        /// <summary>
        /// Created by the constructor and started by StartAcquire; every private method below runs
        /// on this thread.
        /// </summary>
        private readonly Thread acquireThread;
        /// <summary>
        /// Null until Setup runs. Setup loads it from InstrInfo.GetOptions and then writes detected
        /// ROM versions and capability flags back into it. ProcessStatus, ConvertDoubleArrayToPoint
        /// and SetupPoint read those flags on every cycle.
        /// </summary>
        private InstrInfoOptions InstOptions;

        // Queue messages
        private qExpBack msg_Back;
        /// <summary>
        /// These experiment-item messages hold the latest received item of each kind. Setup seeds
        /// each one with a message that wraps the same object it stores in runState.
        /// ProcessExperiments swaps the wrapped object into runState when a message reports
        /// Changed.
        /// </summary>
        private qExpCell msg_Cell;
        private qExpFuel msg_Fuel;
        private qExpPress msg_Press;
        private qExpFRA msg_FRA;
        private qExpPstatLimits msg_Pstat892;
        private qExpPSLimits msg_PSLimits;
        private qExpAux892Limits msg_Aux892;
        private qExpAuxPLC msg_AuxPLC;
        /// <summary>
        /// These start as placeholder messages, so ProcessExperiments and ProcessModes can read
        /// Changed and their values before any real command has arrived.
        /// </summary>
        private qExperiments msg_Experiments = new([]);
        private qPointsUsed msg_PointsUsed = new(new List<JalteMex.Point>());
        private qFuelMode msg_FuelMode = new(E_OnOff.Off);
        private qPressMode msg_PressMode = new(E_OnOff.Off);
        private qLoadMode msg_LoadMode = new(E_OnOff.Off);
        private qTempMode msg_TempMode = new(new TempModesClass());
        /// <summary>
        /// Holds the last qGoto received. ProcessExperiments reads its GotoStep on every pass, and
        /// the value wins over the step returned by SavePoints while an experiment step exists.
        /// </summary>
        private qGoto msg_Goto = new(eGoto.Continue);
        /// <summary>
        /// Checked by the main loop condition and by Setup's first-point wait, so a terminate
        /// request also cuts that wait short.
        /// </summary>
        private qTerminate msg_Terminate = new(false);

        /// <summary>
        /// The experiment list from the last qExperiments applied. It is used only to compute the
        /// total duration for status.
        /// </summary>
        private List<ExpItem> experiments = [];
        /// <summary>
        /// Flattened runner over experiments. Several branches test its FlatExp for null to choose
        /// between experiment-driven and stand-alone behaviour.
        /// </summary>
        private ExpListFlat currentExpLoop = new ExpListFlat(new List<ExpItem>());

        /// <summary>
        /// OLE Automation date captured at construction and used as the time origin. Adding elapsed
        /// seconds divided by 86400 turns them back into an OA date; for example, 43200 s adds 0.5
        /// day.
        /// </summary>
        private readonly double baseMSADOIndex = DateTime.Now.ToOADate();
        private readonly long lastWriteTime = MathUtils.UtcNowMS() + 100;

        /// <summary>
        /// Samples collected by ReadData in the current cycle, either instrument buffer entries or
        /// simulated copies. SavePoints passes them to the experiment runner and then clears the
        /// list every cycle.
        /// </summary>
        private List<DataPoint> pointBuffer = [];
        /// <summary>
        /// Inbound commands. Any message type without a case in the drain switch throws, which ends
        /// the acquisition loop.
        /// </summary>
        public ConcurrentQueue<qBaseClass> QueueToAcquire = new();
        /// <summary>
        /// DataQueueExp receives experiment samples only when the experiment data file accepted
        /// them, while DataQueueExpDot receives all of them. The Back and BackDot queues follow the
        /// same split for background samples.
        /// </summary>
        public ConcurrentQueue<DataPoint> DataQueueExp = new();
        public ConcurrentQueue<DataPoint> DataQueueExpDot = new();
        public ConcurrentQueue<DataPoint> DataQueueBack = new();
        public ConcurrentQueue<DataPoint> DataQueueBackDot = new();

        // Start up
        public AcquireRunState runState = new();
        /// <summary>
        /// Running status. Alarm bit fields in it accumulate by OR across cycles until
        /// StatusTransfer.ClearAlarms asks for a reset. ConvertDoubleArrayToPoint also writes
        /// TempMode and alarm bits into it as a side effect.
        /// </summary>
        private DataStatus point = new();
        /// <summary>
        /// Latest sample. With an instrument, ReadData replaces it with a new DataPoint each cycle;
        /// in simulation, SetupPoint rewrites it in place. Setup treats a positive TimeMS as proof
        /// that the first data has arrived.
        /// </summary>
        private DataPoint cachePoint = new((int)E_DataType.Count);

        // Transfer
        public DataStatusTransferClass StatusTransfer = new();
        /// <summary>
        /// Published at the end of every loop pass. The other side can set
        /// StatusTransfer.ClearAlarms, which ProcessStatus consumes and resets.
        /// </summary>
        public DataPointTransferClass PointTransfer = new();
        /// <summary>
        /// Upper bound on each output queue. Older samples are dropped first when a consumer falls
        /// behind.
        /// </summary>
        private static readonly int MaxQueueCount = 1000;
        #endregion

        #region Public Methods
        /// <summary>
        /// Builds the thread but does not start it. SetApartmentState must run before Start,
        /// because .NET throws ThreadStateException once the thread has started.
        /// </summary>
        public AcquireClass()
        {
            acquireThread = new Thread(AcquireThread)
            {
                Name = "AcquireThread"
            };
            acquireThread.SetApartmentState(ApartmentState.STA);
        }

        /// <summary>
        /// A Thread object cannot run twice. After AcquireThread returns, IsAlive is false again
        /// and a second call to Start would throw ThreadStateException, so this method is meant to
        /// be called before the first run ends.
        /// </summary>
        public void StartAcquire()
        {
            if (!acquireThread.IsAlive)
            {
                acquireThread.Start();
            }
        }

        /// <summary>
        /// The order inside each pass matters. ReadData must fill cachePoint and pointBuffer before
        /// SavePoints consumes them, SavePoints returns the goto decision that ProcessExperiments
        /// applies, and ProcessModes sends mode commands after the experiments have updated
        /// runState.
        /// </summary>
        public void AcquireThread()
        {
            try
            {
                //Setup
                Setup();

                //Main thread loop
                do
                {
                    //Load any new messages, stopping after a goto so it is handled first
                    bool readMore = true;
                    // Every queued message is applied before the instrument is touched. Messages
                    // of the same kind overwrite each other, so with two qFuelMode messages queued
                    // only the second survives. A qGoto stops the drain, and the rest wait for the
                    // next pass about 50 ms later.
                    while (readMore && QueueToAcquire.TryDequeue(out var msg))
                    {
                        switch (msg)
                        {
                            case qFuelMode felMsg:
                                msg_FuelMode = felMsg;
                                break;
                            case qPressMode preMsg:
                                msg_PressMode = preMsg;
                                break;
                            case qLoadMode loaMsg:
                                msg_LoadMode = loaMsg;
                                break;
                            case qTempMode temMsg:
                                msg_TempMode = temMsg;
                                break;
                            // Surface area, alarm beep, stack number and points used are written
                            // straight into runState instead of being kept as messages, so they
                            // take effect in this same pass.
                            case qSurfaceArea sArMsg:
                                runState.SurfaceArea = sArMsg.surfaceArea;
                                break;
                            case qAlarmBeep abpMsg:
                                runState.AlarmBeep = abpMsg.AlarmBeep;
                                break;
                            case qStackNumber sNMsg:
                                runState.StackNumber = sNMsg.StackNumber;
                                break;
                            case qExpBack bacMsg:
                                msg_Back = bacMsg;
                                break;
                            case qExpCell cedMsg:
                                msg_Cell = cedMsg;
                                break;
                            case qExpFuel fuaMsg:
                                msg_Fuel = fuaMsg;
                                break;
                            case qExpPress preMsg2:
                                msg_Press = preMsg2;
                                break;
                            case qExpFRA peamsg:
                                msg_FRA = peamsg;
                                break;
                            case qExpPstatLimits pssMsg:
                                msg_Pstat892 = pssMsg;
                                break;
                            case qExpPSLimits pslMsg:
                                msg_PSLimits = pslMsg;
                                break;
                            case qExpAux892Limits auxMsg:
                                msg_Aux892 = auxMsg;
                                break;
                            case qExpAuxPLC peaMsg:
                                msg_AuxPLC = peaMsg;
                                break;
                            // Only stored here. The list is installed by ProcessExperiments when
                            // the message reports Changed.
                            case qExperiments stwMsg:
                                msg_Experiments = stwMsg;
                                break;
                            case qPointsUsed pouMsg:
                                runState.PointsUsed = pouMsg.PointsUsed;
                                break;
                            // Ending the drain here lets this goto be handled in the current pass
                            // before any command queued after it.
                            case qGoto gtoMsg:
                                msg_Goto = gtoMsg;
                                readMore = false;
                                break;
                            case qTerminate ternMsg:
                                msg_Terminate = ternMsg;
                                break;
                            default:
                                // The exception is caught below and forwarded to the UI thread,
                                // which ends the loop.
                                throw new Exception($"Unknown message received: {msg}");
                        }
                    }

                    // Get data requests
                    ReadData();
                    // The step returned by the experiment runner's save pass; ProcessExperiments
                    // may replace it with a pending qGoto.
                    var newGoto = SavePoints();
                    ProcessExperiments(newGoto);
                    ProcessModes();
                    // Set after the first full pass. SavePoints runs before this line, so
                    // background samples from the very first pass are not queued.
                    point.IsInitialized = true;

                    // Readers on other threads see whatever was assigned in the most recent pass.
                    PointTransfer.Point = cachePoint;
                    StatusTransfer.Status = point;

                    // Fixes the cadence at the work time plus 50 ms, or about 20 passes per second
                    // at most.
                    Thread.Sleep(50);

                } while (!msg_Terminate.Terminate);

                // Reached only when the loop ends through a terminate request; the exception path
                // skips it.
                runState.torvavo890.Disconnect();
            }
            catch (Exception ex)
            {
                // Records the exception and the worker's managed thread id. Dispatcher.Invoke at
                // Send priority then runs ExceptionForwarder.Throw on the UI thread, which raises
                // a new exception carrying this one as its inner exception.
                var AcquireThreadBarrier = new ExceptionForwarder
                {
                    error = ex,
                    asWorker = Thread.CurrentThread.ManagedThreadId
                };

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new DispatcherOperationCallback(AcquireThreadBarrier.Throw), null);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The steps run in this order: load options, default the off temperatures, create the
        /// default experiment items and their messages, choose a driver, read its version and
        /// connect. When connected, it probes the configuration and the 880 and 885 status;
        /// otherwise it enables demo mode. Finally it sets cell limits and waits for the first data
        /// point.
        /// </summary>
        private void Setup()
        {
            //Get points from ini list and other setup thing
            InstOptions = InstrInfo.GetOptions;

            // All eight off temperatures start from the same AlarmTempOff option.
            runState.TempCellOff = InstOptions.AlarmTempOff;
            runState.TempAuxOff = InstOptions.AlarmTempOff;
            runState.TempAnodeOff = InstOptions.AlarmTempOff;
            runState.TempCathodeOff = InstOptions.AlarmTempOff;
            runState.TempFCellOff = InstOptions.AlarmTempOff;
            runState.TempFAuxOff = InstOptions.AlarmTempOff;
            runState.TempFAnodeOff = InstOptions.AlarmTempOff;
            runState.TempFCathodeOff = InstOptions.AlarmTempOff;

            // Each default item is also wrapped in a message, so no msg_ field is null when the
            // loop starts.
            runState.ExpBack = new ExpBack_DVM();
            msg_Back = new qExpBack(runState.ExpBack);

            runState.ExpCell = new ExpCell_DVM(true);
            msg_Cell = new qExpCell(runState.ExpCell);

            runState.ExpFuel = new ExpFuel_DVM(true);
            msg_Fuel = new qExpFuel(runState.ExpFuel);

            runState.ExpPress = new ExpPress_DVM(true);
            msg_Press = new qExpPress(runState.ExpPress);

            runState.ExpFRA = new ExpFRA_DVM(true);
            msg_FRA = new qExpFRA(runState.ExpFRA);

            runState.ExpPstatLimits = new ExpPstatLimits_DVM();
            msg_Pstat892 = new qExpPstatLimits(runState.ExpPstatLimits);

            runState.ExpPSLimits = new ExpPSLimits_DVM();
            msg_PSLimits = new qExpPSLimits(runState.ExpPSLimits);

            runState.ExpAux892Limits = new ExpAux892Limits_DVM([], true);
            msg_Aux892 = new qExpAux892Limits(runState.ExpAux892Limits);

            runState.ExpAuxPLC = new ExpAuxPLC_DVM([], true);
            msg_AuxPLC = new qExpAuxPLC(runState.ExpAuxPLC);

            // The COM and OLE classes are used through the same members, so nothing below depends
            // on which one UseCom890 selected.
            if (InstOptions.UseCom890)
                runState.torvavo890 = new LoadCom890();
            else
                runState.torvavo890 = new LoadOle890();


            // Elements 1 to 3 become the major, minor and build numbers. A null result leaves the
            // stored version fields unchanged.
            double[] version = runState.torvavo890.GetSAI890OLEVersion();
            if (version != null)
            {
                InstOptions.OLEVersionMajor = Convert.ToInt32(version[1]);
                InstOptions.OLEVersionMinor = Convert.ToInt32(version[2]);
                InstOptions.OLEVersionBuild = Convert.ToInt32(version[3]);
            }
            //Attempt to open connection to the instrument
            runState.torvavo890Id = runState.torvavo890.Connect(InstOptions.IniFuelCell, InstOptions.IniReformA, InstOptions.IniReformC);

            runState.torvavo890Available = runState.torvavo890Id != 0;

            //If conneciton made, read config and sweep status.
            if (runState.torvavo890Available)
            {
                // Element 2 is stored as RomVersion, and a value of 5 or more switches StationType
                // to st890g; 5 selects it, 4 leaves the configured type. Elements 3 and 4 enable
                // anode and cathode reform when positive.
                double[] config = runState.torvavo890.GetConfig();
                InstOptions.RomVersion = config[2];
                if (InstOptions.RomVersion >= 5)
                    InstOptions.StationType = eStationType.st890g;
                InstOptions.EnableAnodeReform = config[3] > 0;
                InstOptions.EnableCathodeReform = config[4] > 0;

                // A null reply leaves every 880 option as configured. When element 1 is positive,
                // the ROM version and FRA type are taken from elements 3 and 2 and the sweep mode
                // is reset to 0.
                double[] sweep880 = runState.torvavo890.Get880Status();

                if (sweep880 != null)
                {
                    InstOptions.EnableLoadFra = sweep880[1] > 0;
                    if (InstOptions.EnableLoadFra)
                    {
                        InstOptions.Rom880Version = sweep880[3];
                        InstOptions.LoadFraType = (eFraType)(int)sweep880[2];
                        runState.torvavo890.Set880SweepMode(0);
                    }
                }

                // 885 step
                if (InstOptions.PstatType != ePstatType.None)
                { // else turned off by usage
                    // Probed only when PstatType is not None. A null reply downgrades Auto to None
                    // and keeps any other configured type.
                    double[] sweep885 = runState.torvavo890.Get885Status();
                    if (sweep885 != null)
                    {
                        InstOptions.Enable885Pstat = sweep885[1] > 0;
                        if (InstOptions.Enable885Pstat)
                        {
                            InstOptions.Rom885Version = sweep885[3];
                            InstOptions.PstatType = (ePstatType)(int)sweep885[2];
                            InstOptions.Enable885Gstat = InstOptions.PstatType == ePstatType.Pstat885g;
                            // When element 11 exceeds 3, the three current range labels are
                            // replaced with fixed texts.
                            if (sweep885[11] > 3)
                            {
                                InstOptions.PstatRateIComboDict[ePstatRangeI.High] = "Fixed: 5 A ";
                                InstOptions.PstatRateIComboDict[ePstatRangeI.Medium] = "Fixed: 500 mA ";
                                InstOptions.PstatRateIComboDict[ePstatRangeI.Low] = "Fixed: 50 mA ";
                            }
                            _ = sweep885[12];

                            // Element 21 enables the FRA attached to the 885. Its ROM version
                            // comes from element 23, and its sweep mode is reset to 0.
                            InstOptions.EnablePstatFra = sweep885[21] > 0;
                            if (InstOptions.EnablePstatFra)
                            {
                                InstOptions.Rom885_880Version = sweep885[23];
                                runState.torvavo890.Set880_885SweepMode(0);
                            }
                        }
                    }
                    else if (InstOptions.PstatType == ePstatType.Auto)
                    {
                        InstOptions.PstatType = ePstatType.None;
                    }
                }
                // FileDemoMode forces the 885g and FRA settings even when an instrument was found,
                // overriding what the probes reported.
                if (InstOptions.FileDemoMode)
                {
                    InstOptions.PstatType = ePstatType.Pstat885g;
                    InstOptions.EnablePstatFra = true;
                    InstOptions.Enable885Pstat = true;
                    InstOptions.LoadFraType = eFraType.Fra881;
                }
            }
            else
            {
                //go into demo mode if connection failed.
                if (!InstOptions.FileDemoMode)
                    MsgUtils.WarnBox("Could Not Find Instrument, check to make sure that the instrument is turned on and connected.\nThe program will be started in demonstration mode.",
                        "Instrument Not Found");

                // Without a connection, the capability flags come from the configured option
                // values instead of instrument replies. For example, PstatType Pstat885g turns on
                // both Enable885Pstat and Enable885Gstat. The warning box is skipped when
                // FileDemoMode is set.
                InstOptions.OperateDemoMode = true;
                if (InstOptions.RomVersion >= 5)
                    InstOptions.StationType = eStationType.st890g;
                if (MathUtils.IsAny(InstOptions.PstatType, ePstatType.Pstat885a, ePstatType.Pstat885hs, ePstatType.Pstat885g))
                    InstOptions.Enable885Pstat = true;
                if (MathUtils.IsAny(InstOptions.PstatType, ePstatType.Pstat885g))
                    InstOptions.Enable885Gstat = true;
                if (MathUtils.IsAny(InstOptions.LoadFraType, eFraType.Fra880, eFraType.Fra881))
                    InstOptions.EnableLoadFra = true;
                if ((InstOptions.Enable885Pstat) && (MathUtils.IsAny(InstOptions.PstatFraType, eFraType.Fra880, eFraType.Fra881)))
                    InstOptions.EnablePstatFra = true;
            }
            //So 805 doesnt blow
            runState.torvavo890.SetCellLimits(-1, -2, 10, 10, 10, 10, 50);

            //Wait for first data point
            bool newData = false;
            // Polls up to 50 times with 50 ms sleeps, about 2.5 s. In simulation, TimeMS counts
            // milliseconds since construction, so it is normally positive after the first sleep.
            // Samples read here stay in pointBuffer until the first SavePoints.
            var noP = 0;
            do
            {
                Thread.Sleep(50);
                ReadData();
                noP++;
                if (cachePoint.TimeMS > 0) newData = true;
            } while ((!msg_Terminate.Terminate) && (!newData) && (noP < 50));
        }

        /// <summary>
        /// Sends each changed mode to the instrument. Turning fuel, pressure or load On resets
        /// AlarmAux892Channel to 0, which re-arms the aux limit latch in ProcessStatus, since that
        /// latch records a new channel only while the value is 0 or less.
        /// </summary>
        private void ProcessModes()
        {
            if (msg_FuelMode.Changed)
            {
                var fuel = msg_FuelMode.FuelMode;
                runState.torvavo890.SetGasMode((int)fuel);
                if (fuel == E_OnOff.On) point.AlarmAux892Channel = 0;
            }
            if (msg_PressMode.Changed)
            {
                var pre = msg_PressMode.PressMode;
                runState.torvavo890.SetGasPressureMode((int)pre);
                if (pre == E_OnOff.On) point.AlarmAux892Channel = 0;
            }
            if (msg_LoadMode.Changed)
            {
                var load = msg_LoadMode.LoadMode;
                runState.torvavo890.SetLoadMode((int)load);
                if (load == E_OnOff.On) point.AlarmAux892Channel = 0;
            }
            if (msg_TempMode.Changed)
            {
                var tem = msg_TempMode.TempModes;
                // A locked state counts as a reason to unlock, so any temperature command received
                // while locked clears the lock and is applied. A command with every zone Off while
                // unlocked is applied but leaves AlarmAux892Channel untouched.
                if ((runState.TempAlarmLocked) || (tem.CellMode == E_OnOff.On) || (tem.AnodeMode == E_OnOff.On) || (tem.CathodeMode == E_OnOff.On) || (tem.AuxMode == E_OnOff.On) ||
                    (tem.FCellMode == E_OnOff.On) || (tem.FAnodeMode == E_OnOff.On) || (tem.FCathodeMode == E_OnOff.On) || (tem.FAuxMode == E_OnOff.On))
                {
                    runState.TempAlarmLocked = false;
                    point.AlarmAux892Channel = 0;
                }
                if (!runState.TempAlarmLocked)
                {
                    // These flags feed the setpoint columns and TempMode in
                    // ConvertDoubleArrayToPoint and SetupPoint.
                    runState.TempCellMode = tem.CellMode == E_OnOff.On;
                    runState.TempAuxMode = tem.AuxMode == E_OnOff.On;
                    runState.TempAnodeMode = tem.AnodeMode == E_OnOff.On;
                    runState.TempCathodeMode = tem.CathodeMode == E_OnOff.On;
                    runState.TempFCellMode = tem.FCellMode == E_OnOff.On;
                    runState.TempFAuxMode = tem.FAuxMode == E_OnOff.On;
                    runState.TempFAnodeMode = tem.FAnodeMode == E_OnOff.On;
                    runState.TempFCathodeMode = tem.FCathodeMode == E_OnOff.On;

                    // The argument order is cell, anode, cathode, aux, followed by the four F
                    // zones in the same order. This differs from the order of the assignments
                    // above.
                    runState.torvavo890.SetTemperatureMode((int)tem.CellMode, (int)tem.AnodeMode, (int)tem.CathodeMode, (int)tem.AuxMode, (int)tem.FCellMode, (int)tem.FAnodeMode,
                        (int)tem.FCathodeMode, (int)tem.FAuxMode);
                }
            }
        }

        /// <summary>
        /// goStep arrives from SavePoints, and a stored qGoto step overrides it while an experiment
        /// step exists. The runner's RunGoto result then decides whether every item restarts. The
        /// method then fills the status fields and installs a new experiment list, background item
        /// or other items whose messages report Changed.
        /// </summary>
        private void ProcessExperiments(eGoto goStep)
        {
            eGoto prevStep = msg_Goto.GotoStep;
            if ((prevStep != eGoto.Continue) && (currentExpLoop.FlatExp != null))
                goStep = prevStep;
            // The value RunGoto returns replaces goStep, so the restart decision below uses the
            // runner's answer and not the requested step.
            if (goStep != eGoto.Continue) goStep = currentExpLoop.RunGoto(point, cachePoint, ref runState, goStep);
            point.ExperimentsFlatIndex = currentExpLoop.FlatIndex;
            point.StatusTotalDurationS = (long)ExpUtils.ExpListDurationS(experiments, runState.OCP, runState.ExpFRA);
            // Remaining seconds are the total minus the time elapsed since the list started. For
            // example, a total of 3600 s, TimeMS of 200000 and ListStartMS of 80000 give 3600 -
            // 120 = 3480.
            point.StatusRemainingDurationS = point.StatusTotalDurationS - (cachePoint.TimeMS - currentExpLoop.ListStartMS) / 1000;
            point.StatusMessage = currentExpLoop.RpMessage;

            if (currentExpLoop.FlatExp != null)
            {
                point.StatusPoints = currentExpLoop.FlatExp.RunPointNo;
                point.StatusTimeS = currentExpLoop.FlatExp.ElapsedS;
            }

            // After any goto, all nine experiment items are restarted with an empty list. This is
            // also where items that were installed without starting get started.
            if (goStep != eGoto.Continue)
            {
                runState.ExpBack.RunStart(point, cachePoint, ref runState, []);
                runState.ExpCell.RunStart(point, cachePoint, ref runState, []);
                runState.ExpFuel.RunStart(point, cachePoint, ref runState, []);
                runState.ExpPress.RunStart(point, cachePoint, ref runState, []);
                runState.ExpFRA.RunStart(point, cachePoint, ref runState, []);
                runState.ExpPstatLimits.RunStart(point, cachePoint, ref runState, []);
                runState.ExpPSLimits.RunStart(point, cachePoint, ref runState, []);
                runState.ExpAux892Limits.RunStart(point, cachePoint, ref runState, []);
                runState.ExpAuxPLC.RunStart(point, cachePoint, ref runState, []);
            }

            // The background point count is reported only while the background data file has a
            // non-empty name; otherwise it reads 0.
            if (runState.ExpBack.DataFileH.DataName.Value.Length > 0)
                point.ExpBackPoints = runState.ExpBack.RunPointNo;
            else
                point.ExpBackPoints = 0;
            point.ExpBackTimeS = runState.ExpBack.ElapsedS;

            // A new list zeroes the status counters, gives the experiment data file the current
            // PointsUsed, which may have arrived in the same drain, and starts a fresh ExpListFlat
            // from its beginning.
            if (msg_Experiments.Changed)
            {
                point.StatusPoints = 0;
                point.StatusTimeS = 0;
                point.StatusTotalDurationS = 0;
                runState.DataFileExp.SetPoints(runState.PointsUsed);
                experiments = msg_Experiments.Experiments;
                currentExpLoop = new ExpListFlat(experiments);
                currentExpLoop.RunStart(point, cachePoint, ref runState);
            }

            // The replacement background item inherits the old RunPointNo, so numbering continues:
            // if the old item had reached 250, the new one also starts at 250.
            if (msg_Back.Changed)
            {
                var backPointNo = runState.ExpBack.RunPointNo;
                runState.ExpBack = msg_Back.ExpBack;
                runState.ExpBack.RunPointNo = backPointNo;
                runState.ExpBack.RunStart(point, cachePoint, ref runState, []);
            }

            runState.ExpCell = (ExpCell_DVM)ProcessExpItem(runState.ExpCell, msg_Cell);
            runState.ExpFuel = (ExpFuel_DVM)ProcessExpItem(runState.ExpFuel, msg_Fuel);
            runState.ExpPress = (ExpPress_DVM)ProcessExpItem(runState.ExpPress, msg_Press);
            runState.ExpFRA = (ExpFRA_DVM)ProcessExpItem(runState.ExpFRA, msg_FRA);
            runState.ExpPstatLimits = (ExpPstatLimits_DVM)ProcessExpItem(runState.ExpPstatLimits, msg_Pstat892);
            runState.ExpPSLimits = (ExpPSLimits_DVM)ProcessExpItem(runState.ExpPSLimits, msg_PSLimits);
            runState.ExpAux892Limits = (ExpAux892Limits_DVM)ProcessExpItem(runState.ExpAux892Limits, msg_Aux892);
            runState.ExpAuxPLC = (ExpAuxPLC_DVM)ProcessExpItem(runState.ExpAuxPLC, msg_AuxPLC);
        }

        /// <summary>
        /// Returns the current item unchanged unless the message reports Changed. A changed item is
        /// installed and started at once only when no experiment step exists or its
        /// ApplyImmediately flag is set, and that flag is reset so it acts once. Otherwise the new
        /// item waits for the next restart.
        /// </summary>
        private ExpItem ProcessExpItem(ExpItem live, qBaseClassExp xfer)
        {
            if (!xfer.Changed) return live;

            live = xfer.ExpBase;
            if ((currentExpLoop.FlatExp == null) || (live.ApplyImmediately))
            {
                live.RunStart(point, cachePoint, ref runState, []);
                live.ApplyImmediately = false;
            }
            return live;
        }

        /// <summary>
        /// The experiment runner consumes pointBuffer and fills datEx. The background item then
        /// samples from pointBuffer when no experiment step exists, and from datEx while one does.
        /// Background samples go to datBk, which is filed and queued, and to datBd, which is only
        /// queued.
        /// </summary>
        private eGoto SavePoints()
        {
            List<DataPoint> datEx = [];
            List<DataPoint> datBk = [];
            List<DataPoint> datBd = [];
            var isSave = currentExpLoop.RunSave(point, cachePoint, ref runState, ref pointBuffer, ref datEx);
            // The Exp queue gets the samples only if the experiment file accepted them, while the
            // Dot queue gets them in every case.
            if (runState.DataFileExp.AddPoints(datEx))
                foreach (var cp in datEx)
                    DataQueueExp.Enqueue(cp);
            foreach (var cp in datEx) DataQueueExpDot.Enqueue(cp);

            if (currentExpLoop.FlatExp == null)
                runState.ExpBack.RunSave(point, cachePoint, ref runState, ref pointBuffer, ref datBk, ref datBd);
            else
                runState.ExpBack.RunSave(point, cachePoint, ref runState, ref datEx, ref datBk, ref datBd);
            // Rejected background samples are discarded, so they never reach DataQueueBack. datBd
            // is unaffected.
            if (!runState.DataFileBack.AddPoints(datBk)) datBk.Clear();
            if (point.IsInitialized)
            {
                foreach (var cp in datBk) DataQueueBack.Enqueue(cp);
                foreach (var cp in datBd) DataQueueBackDot.Enqueue(cp);
            }
            // Samples not consumed in this pass are dropped and not retried. Each output queue is
            // then trimmed from the oldest end; a queue holding 1003 items loses three.
            pointBuffer.Clear();
            while (DataQueueExp.Count > MaxQueueCount) _ = DataQueueExp.TryDequeue(out _);
            while (DataQueueExpDot.Count > MaxQueueCount) _ = DataQueueExpDot.TryDequeue(out _);
            while (DataQueueBack.Count > MaxQueueCount) _ = DataQueueBack.TryDequeue(out _);
            while (DataQueueBackDot.Count > MaxQueueCount) _ = DataQueueBackDot.TryDequeue(out _);
            return isSave;
        }

        /// <summary>
        /// With no instrument, the cycle's data comes from SetupPoint. Otherwise it takes a status
        /// snapshot, reads every instrument buffer entry written since the last OlePointNo, reads
        /// the live entry at index 0 into cachePoint, and copies selected values into runState
        /// according to the load and control modes.
        /// </summary>
        private void ReadData()
        {
            //Without an instrument, simulate the data
            if (!runState.torvavo890Available)
            {
                SetupPoint();
                return;
            }

            //Check for status
            var savedIndex = point.OlePointNo;
            // The snapshot is taken once per cycle, so ProcessStatus and every
            // ConvertDoubleArrayToPoint call in this cycle see the same status, flow, aux and HFR
            // arrays.
            var rawStatus = new RawStatus
            {
                Status = runState.torvavo890.GetStatus(true),
                ReformAFlow = runState.torvavo890.GetReformAFlow(),
                ReformCFlow = runState.torvavo890.GetReformCFlow(),
                Aux892 = runState.torvavo890.GetAux892(),
                AuxControl = runState.torvavo890.GetAuxControl(),
                HfrPoint = runState.torvavo890.Get880HFRPoint()
            };
            // Updates point.OlePointNo, which the reads below compare with the value saved before
            // the call.
            ProcessStatus(rawStatus);

            //The instrument buffer wrapped around, read up to its end first
            if (point.OlePointNo > 0 && point.OlePointNo < savedIndex)
            {
                // Handles the buffer wrapping past 1000. With a saved index of 997 and a new index
                // of 3, this loop reads 998, 999 and 1000, then the loop below reads 1, 2 and 3.
                while (savedIndex < 1000)
                {
                    savedIndex++;
                    var subvalues = runState.torvavo890.GetCellValue(savedIndex);
                    pointBuffer.Add(ConvertDoubleArrayToPoint(rawStatus, subvalues));
                }
                savedIndex = 0;
            }
            // In the usual case, a move from 40 to 43 reads entries 41, 42 and 43. An unchanged
            // index reads nothing.
            while (point.OlePointNo > savedIndex)
            {
                savedIndex++;
                var subvalues = runState.torvavo890.GetCellValue(savedIndex);
                pointBuffer.Add(ConvertDoubleArrayToPoint(rawStatus, subvalues));
            }

            //Get point data
            var values = runState.torvavo890.GetCellValue(0);

            //Create new data point to send back to main thread
            cachePoint = ConvertDoubleArrayToPoint(rawStatus, values);
            // With the load off, OCP, E and EiR are all taken from element 11 and the method
            // returns. The control-mode update and the TempRemoved check below therefore run only
            // while the load is on.
            if (point.LoadMode == E_OnOff.Off)
            {
                runState.OCP = cachePoint.DataArray[11];
                runState.E = runState.OCP;
                runState.EiR = runState.OCP;
                return;
            }

            // Runs only when the instrument reports the same control mode that runState holds.
            // Each case except LoadE leaves out one of I, E, EiR and P. For example, in Current
            // mode with ControlValue 0 and element 11 at 0.95, both E and OCP become 0.95.
            if (point.ControlMode == runState.ControlMode)
            {
                switch (point.ControlMode)
                {
                    case E_ControlMode.Current:
                        runState.E = cachePoint.DataArray[11];
                        runState.EiR = cachePoint.DataArray[21];
                        if (point.ControlValue == 0)
                            runState.OCP = runState.E;
                        runState.P = cachePoint.DataArray[5];
                        break;
                    case E_ControlMode.Potential:
                        runState.EiR = cachePoint.DataArray[21];
                        runState.I = cachePoint.DataArray[1];
                        runState.P = cachePoint.DataArray[5];
                        break;
                    case E_ControlMode.PotentialIR:
                        runState.E = cachePoint.DataArray[11];
                        runState.I = cachePoint.DataArray[1];
                        runState.P = cachePoint.DataArray[5];
                        break;
                    case E_ControlMode.Power:
                        runState.I = cachePoint.DataArray[1];
                        runState.E = cachePoint.DataArray[11];
                        runState.EiR = cachePoint.DataArray[21];
                        if (point.ControlValue == 0)
                            runState.OCP = runState.E;
                        break;
                    case E_ControlMode.LoadE:
                        runState.I = cachePoint.DataArray[1];
                        runState.E = cachePoint.DataArray[11];
                        runState.EiR = cachePoint.DataArray[21];
                        if (point.ControlValue == 0)
                            runState.OCP = runState.E;
                        runState.P = cachePoint.DataArray[5];
                        break;
                }

                // A TempRemoved alarm action locks temperature control until a new temperature command
                // clears it in ProcessModes.
                if (MathUtils.IsDecimalSet(point.AlarmActions, E_AlarmActions.TempRemoved))
                    runState.TempAlarmLocked = true;
            }
        }

        /// <summary>
        /// Decodes the status snapshot into point: it applies pending alarm clears, reads modes and
        /// control values, ORs in alarm bits, checks aux892 limits, and reads the 885 and HFR
        /// status when they are enabled.
        /// </summary>
        private void ProcessStatus(RawStatus rawStatus)
        {
            // Clearing happens before this cycle's bits are ORed in, so an alarm the instrument
            // still reports reappears in the same cycle.
            if (StatusTransfer.ClearAlarms)
            {
                point.AlarmActions = 0;
                point.AlarmSources = 0;
                point.AlarmDigitals = 0;
                StatusTransfer.ClearAlarms = false;
            }

            // Values other than 0 or 1 leave the previous LoadMode in place; fuel mode below
            // follows the same rule. Pressure mode is cast with no such check.
            int loadMode = (int)rawStatus.Status[1];
            if (loadMode == 0)
                point.LoadMode = E_OnOff.Off;
            if (loadMode == 1)
                point.LoadMode = E_OnOff.On;

            point.ControlMode = (E_ControlMode)(int)rawStatus.Status[2];
            point.ControlValue = rawStatus.Status[3];
            point.ControlLoadE = rawStatus.Status[4];

            int fuelMode = (int)rawStatus.Status[5];

            if (fuelMode == 0)
                point.FuelMode = E_OnOff.Off;
            if (fuelMode == 1)
                point.FuelMode = E_OnOff.On;

            // OR keeps every bit set once seen, so alarms latch until the next clear request.
            point.AlarmActions |= (E_AlarmActions)(int)rawStatus.Status[8];
            point.AlarmSources |= (E_AlarmSources)(uint)rawStatus.Status[9];
            point.AlarmDigitals |= (E_AlarmDigitals)(int)rawStatus.Status[10];

            point.DI = (int)rawStatus.Status[11];
            point.OlePointNo = (int)rawStatus.Status[12];

            var pressMode = (int)rawStatus.Status[13];
            point.PressMode = (E_OnOff)pressMode;

            // A channel is checked when its TriggerMode is Always, or when any of its trigger
            // flags matches a mode that is On. TempMode here is the value written during the
            // previous cycle's conversion. For example, with the LoadOn flag, the load on and a
            // reading of 12 against a LimitMax of 10, the alarm fires.
            foreach (var aux892 in runState.Active892List)
            {
                bool enableAlarm =
                    aux892.TriggerMode == eAux892TriggerMode.Always
                    || (MathUtils.IsDecimalSet(aux892.TriggerMode, eAux892TriggerMode.FuelOn) & point.FuelMode == E_OnOff.On)
                    || (MathUtils.IsDecimalSet(aux892.TriggerMode, eAux892TriggerMode.LoadOn) & point.LoadMode == E_OnOff.On)
                    || (MathUtils.IsDecimalSet(aux892.TriggerMode, eAux892TriggerMode.TempOn) & point.TempMode == E_OnOff.On)
                    || (MathUtils.IsDecimalSet(aux892.TriggerMode, eAux892TriggerMode.PressOn) & point.PressMode == E_OnOff.On);

                // Channel Index is read from element Index + 1 of the aux array.
                var liveReading = rawStatus.Aux892[aux892.Index + 1];
                if (enableAlarm)
                {
                    if (liveReading < aux892.LimitMin || liveReading > aux892.LimitMax)
                    {
                        // Only the first out-of-limit channel is recorded. Later channels add
                        // nothing until AlarmAux892Channel is reset to 0 in ProcessModes.
                        if (point.AlarmAux892Channel <= 0)
                        {
                            point.AlarmSources |= E_AlarmSources.AuxLimits;
                            point.AlarmAux892Channel = aux892.Index + 1;
                            point.AlarmAux892Name = aux892.Name;
                            // RemoveLoadFlowTemp, for example, sets LoadRemoved, GasRemoved and
                            // TempRemoved. TempRemoved later makes ReadData lock temperature
                            // control.
                            switch (aux892.AlarmMode)
                            {
                                case eAux892AlarmMode.RemoveLoad:
                                    point.AlarmActions |= E_AlarmActions.LoadRemoved;
                                    break;
                                case eAux892AlarmMode.RemoveLoadFlow:
                                    point.AlarmActions |= E_AlarmActions.LoadRemoved;
                                    point.AlarmActions |= E_AlarmActions.GasRemoved;
                                    break;
                                case eAux892AlarmMode.RemoveLoadFlowTemp:
                                    point.AlarmActions |= E_AlarmActions.LoadRemoved;
                                    point.AlarmActions |= E_AlarmActions.GasRemoved;
                                    point.AlarmActions |= E_AlarmActions.TempRemoved;
                                    break;
                                case eAux892AlarmMode.RemoveLoadTemp:
                                    point.AlarmActions |= E_AlarmActions.LoadRemoved;
                                    point.AlarmActions |= E_AlarmActions.TempRemoved;
                                    break;
                                case eAux892AlarmMode.NotifyOnly:
                                    point.AlarmActions |= E_AlarmActions.Notify;
                                    break;
                            }
                        }
                    }
                }
            }

            if (InstOptions.Enable885Pstat)
            {
                // This is a fresh call each cycle, separate from the RawStatus snapshot.
                var sweep885 = runState.torvavo890.Get885Status();
                point.PstatState = (ePstatState)(int)sweep885[4];
                point.PstatAlarms = (ePstatAlarms)(int)sweep885[5];
                point.PstatIRange = (ePstatRangeI)(int)sweep885[6];
                point.PstatStepNo = (int)sweep885[7];
                point.PstatScanState = (ePstatScanState)(int)sweep885[8];
            }
            if (InstOptions.EnableLoadFra)
            {

                // HFR and FRA values are copied only when element 1 is positive; otherwise both
                // keep their previous values.
                var fraaux = (int)rawStatus.HfrPoint[1];

                if (fraaux > 0)
                {

                    runState.HfrLive.Freq = rawStatus.HfrPoint[2];
                    runState.HfrLive.Za = rawStatus.HfrPoint[8];
                    runState.HfrLive.Zb = rawStatus.HfrPoint[9];
                    // Mag is the hypotenuse of Za and Zb, and Angle is atan(Zb/Za) in degrees,
                    // shifted by 180 when Za is negative. Za = -1 and Zb = -1 give 45 - 180 =
                    // -135; Za = -1 and Zb = 1 give -45 + 180 = 135. A Za of 0 leaves Angle at 0.
                    runState.HfrLive.Mag = Math.Sqrt(MathUtils.Sqr(runState.HfrLive.Za) + MathUtils.Sqr(runState.HfrLive.Zb));
                    runState.HfrLive.Angle = 0;
                    if (runState.HfrLive.Za != 0)
                        runState.HfrLive.Angle = MathUtils.RadtoDeg(Math.Atan(runState.HfrLive.Zb / runState.HfrLive.Za));
                    if ((runState.HfrLive.Za < 0) && (runState.HfrLive.Zb < 0))
                        runState.HfrLive.Angle -= 180;
                    if ((runState.HfrLive.Za < 0) && (runState.HfrLive.Zb > 0))
                        runState.HfrLive.Angle += 180;
                    runState.HfrLive.ZRef1a = rawStatus.HfrPoint[16];
                    runState.HfrLive.ZRef1b = rawStatus.HfrPoint[17];
                    runState.HfrLive.ZRef2a = rawStatus.HfrPoint[24];
                    runState.HfrLive.ZRef2b = rawStatus.HfrPoint[25];

                    // Overload flags are set here and cleared further down in the same call, each
                    // one raising an FRAOverload alarm with a notification.
                    if ((int)rawStatus.HfrPoint[28] == 1)
                        runState.FRAOverloadV1 = true;
                    if ((int)rawStatus.HfrPoint[29] == 1)
                        runState.FRAOverloadV2 = true;
                    // FraLive copies HfrLive field by field. ConvertDoubleArrayToPoint writes the
                    // two into separate columns.
                    runState.FraLive.Freq = runState.HfrLive.Freq;
                    runState.FraLive.Za = runState.HfrLive.Za;
                    runState.FraLive.Zb = runState.HfrLive.Zb;
                    runState.FraLive.Mag = runState.HfrLive.Mag;
                    runState.FraLive.Angle = runState.HfrLive.Angle;
                    runState.FraLive.ZRef1a = runState.HfrLive.ZRef1a;
                    runState.FraLive.ZRef1b = runState.HfrLive.ZRef1b;
                    runState.FraLive.ZRef2a = runState.HfrLive.ZRef2a;
                    runState.FraLive.ZRef2b = runState.HfrLive.ZRef2b;

                    if (runState.FRAOverloadV1)
                    {
                        runState.FRAOverloadV1 = false;
                        point.AlarmSources |= E_AlarmSources.FRAOverload;
                        point.AlarmActions |= E_AlarmActions.Notify;
                    }

                    if (runState.FRAOverloadV2)
                    {
                        runState.FRAOverloadV2 = false;
                        point.AlarmSources |= E_AlarmSources.FRAOverload;
                        point.AlarmActions |= E_AlarmActions.Notify;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new DataPoint from one instrument record, with fields read from index 1 upward,
        /// plus the cycle snapshot. It derives per-area, per-stack and difference columns, clamps
        /// values unless EnableLoadE is set, fills setpoint columns from runState and copies mode
        /// and alarm fields. It also writes TempMode and some alarm bits into point.
        /// </summary>
        private DataPoint ConvertDoubleArrayToPoint(RawStatus rawStatus, double[] vPoint)
        {
            var sendPoint = new DataPoint((int)E_DataType.Count);
            double[] dA = sendPoint.DataArray;

            // Element 1 is treated as seconds. A value of 12.345 gives TimeMS 12345 and an OA date
            // of baseMSADOIndex + 12.345/86400.
            dA[0] = vPoint[1];
            dA[121] = baseMSADOIndex + dA[0] / 86400;
            sendPoint.TimeMS = (long)(dA[0] * 1000);
            dA[1] = vPoint[2];
            dA[11] = vPoint[3];
            dA[13] = vPoint[4];
            dA[23] = vPoint[5];
            dA[21] = vPoint[6];
            // Columns 13 and 23 are stored with their signs flipped before any value is derived
            // from them.
            dA[13] = -dA[13];
            dA[23] = -dA[23];
            dA[51] = vPoint[7];
            dA[52] = vPoint[8];
            dA[53] = vPoint[9];
            dA[54] = vPoint[10];
            // The raw flow is multiplied by the integer value of the units enum and by the
            // correction factor. For example, a raw 2.0 with a units value of 3 and a correction
            // of 1.5 gives 9.0.
            dA[61] = vPoint[11] * (int)InstOptions.AnodeFlowUnits * runState.Anode.Correction;
            dA[62] = vPoint[12] * (int)InstOptions.CathodeFlowUnits * runState.Cathode.Correction;
            dA[65] = vPoint[13];
            dA[66] = vPoint[14];
            // The sixteen aux control values, elements 1 to 16, fill columns 271 to 286.
            for (var i = 0; i < 16; i++)
                dA[i + 271] = rawStatus.AuxControl[i + 1];
            // Without EnableLoadE, column 1 is zeroed when negative or when the load is off, but
            // only while the pstat state is Undefined or LoadActive. It is also zeroed in Current
            // or Power mode with a control value of 0. Columns 21 and 23 are raised to at least 11
            // and 13, and flows are floored at 0; column 21 at 0.80 with column 11 at 0.82 becomes
            // 0.82.
            if (!InstOptions.EnableLoadE)
            {
                if (MathUtils.IsAny(point.PstatState, ePstatState.Undefined, ePstatState.LoadActive))
                {
                    if ((dA[1] < 0) || (point.LoadMode == E_OnOff.Off))
                        dA[1] = 0;
                    if ((point.ControlMode == E_ControlMode.Current) || (point.ControlMode == E_ControlMode.Power))
                        if (point.ControlValue == 0)
                            dA[1] = 0;
                }
                if (dA[21] < dA[11])
                    dA[21] = dA[11];
                if (dA[23] < dA[13])
                    dA[23] = dA[13];
                if (dA[61] < 0)
                    dA[61] = 0;
                if (dA[62] < 0)
                    dA[62] = 0;
            }

            // These are double divisions, so a zero area or stack count yields infinity or NaN
            // instead of an exception. With column 1 = 2.0, column 11 = 0.7, area 50 and 2 stacks:
            // column 2 = 40, column 5 = 1.4 and column 6 = 14.
            var area = runState.SurfaceArea;
            var stackNumber = runState.StackNumber;
            dA[2] = dA[1] * 1e3 / area;
            dA[5] = dA[1] * dA[11];
            dA[6] = dA[5] * 1e3 / area / stackNumber;
            dA[12] = dA[11] / stackNumber;
            dA[22] = dA[21] / stackNumber;
            dA[14] = dA[11] - dA[13];
            dA[24] = dA[21] - dA[23];
            dA[31] = dA[21] - dA[11];
            dA[32] = dA[31] / stackNumber;
            dA[33] = dA[23] - dA[13];
            dA[34] = dA[24] - dA[14];
            dA[41] = 0;
            dA[42] = 0;
            dA[43] = 0;
            dA[44] = 0;
            // These columns stay 0 unless column 1 is positive, and each is zeroed when its
            // voltage difference is below MinimumiRDrop. For example, a difference of 0.01 with
            // column 1 = 2 gives 5, but a MinimumiRDrop of 0.02 sets it to 0.
            if (dA[1] > 0)
            {
                dA[41] = dA[31] * 1e3 / dA[1];
                if (dA[31] < InstOptions.MinimumiRDrop)
                    dA[41] = 0;
                dA[42] = dA[41] * area / stackNumber;
                dA[43] = dA[33] * 1e3 / dA[1];
                dA[44] = (dA[31] - dA[33]) * 1e3 / dA[1];
                if (dA[33] < InstOptions.MinimumiRDrop)
                    dA[43] = 0;
                if (dA[34] < InstOptions.MinimumiRDrop)
                    dA[44] = 0;
            }

            // Column 14 is overwritten only after column 34 has been computed from the derived
            // value, so moving this line would change column 34.
            dA[14] = vPoint[15];

            // With wet/dry handling enabled, relative humidity is reported only for a side marked
            // Wet and is 0 otherwise.
            if (InstOptions.EnableAnodeWetDry)
                dA[63] = runState.Anode.Wet ? MathUtils.CalcRH(dA[52], dA[51]) : 0;
            else
                dA[63] = MathUtils.CalcRH(dA[52], dA[51]);
            if (InstOptions.EnableCathodeWetDry)
                dA[64] = runState.Cathode.Wet ? MathUtils.CalcRH(dA[53], dA[51]) : 0;
            else
                dA[64] = MathUtils.CalcRH(dA[53], dA[51]);
            // Reform channels 1 to 6 on each side are scaled by the integer value of that side's
            // flow units enum.
            dA[71] = rawStatus.ReformAFlow[1] * (int)InstOptions.AnodeFlowUnits;
            dA[72] = rawStatus.ReformAFlow[2] * (int)InstOptions.AnodeFlowUnits;
            dA[73] = rawStatus.ReformAFlow[3] * (int)InstOptions.AnodeFlowUnits;
            dA[74] = rawStatus.ReformAFlow[4] * (int)InstOptions.AnodeFlowUnits;
            dA[75] = rawStatus.ReformAFlow[5] * (int)InstOptions.AnodeFlowUnits;
            dA[76] = rawStatus.ReformAFlow[6] * (int)InstOptions.AnodeFlowUnits;
            dA[81] = rawStatus.ReformCFlow[1] * (int)InstOptions.CathodeFlowUnits;
            dA[82] = rawStatus.ReformCFlow[2] * (int)InstOptions.CathodeFlowUnits;
            dA[83] = rawStatus.ReformCFlow[3] * (int)InstOptions.CathodeFlowUnits;
            dA[84] = rawStatus.ReformCFlow[4] * (int)InstOptions.CathodeFlowUnits;
            dA[85] = rawStatus.ReformCFlow[5] * (int)InstOptions.CathodeFlowUnits;
            dA[86] = rawStatus.ReformCFlow[6] * (int)InstOptions.CathodeFlowUnits;
            // A positive pump channel selects the reform flow element with that number;
            // AnodePumpChannel 2 reads ReformAFlow[2]. A channel of 0 leaves the pump column
            // untouched.
            if (InstOptions.AnodePumpChannel > 0)
            {
                dA[56] = rawStatus.ReformAFlow[InstOptions.AnodePumpChannel] * (int)InstOptions.AnodePumpUnits;
                if ((!InstOptions.EnableLoadE) && dA[56] < 0)
                    dA[56] = 0;
            }
            if (InstOptions.CathodePumpChannel > 0)
            {
                dA[69] = rawStatus.ReformCFlow[InstOptions.CathodePumpChannel] * (int)InstOptions.CathodePumpUnits;
                if ((!InstOptions.EnableLoadE) && dA[69] < 0)
                    dA[69] = 0;
            }
            dA[9] = point.ControlLoadE;
            // Packs the three modes into one value as fuel + 2 × load + 4 × press.
            dA[101] = (int)point.FuelMode + (int)point.LoadMode * 2 + (int)point.PressMode * 4;
            dA[102] = (int)point.ControlMode;
            dA[103] = (int)point.ControlValue;
            dA[120] = (int)runState.RepeatNo;
            if (runState.TempCellMode) dA[104] = runState.TempCellOn;
            else dA[104] = runState.TempCellOff;
            if (runState.TempAuxMode) dA[105] = runState.TempAuxOn;
            else dA[105] = runState.TempAuxOff;
            if (runState.TempAnodeMode) dA[106] = runState.Anode.TempOn;
            else dA[106] = runState.TempAnodeOff;
            if (runState.TempCathodeMode) dA[107] = runState.Cathode.TempOn;
            else dA[107] = runState.TempCathodeOff;
            if (runState.TempFCellMode) dA[114] = runState.TempFCellOn;
            else dA[114] = runState.TempCellOff;
            if (runState.TempFAuxMode) dA[115] = runState.TempFAuxOn;
            else dA[115] = runState.TempAuxOff;
            if (runState.TempFAnodeMode) dA[116] = runState.Anode.TempFOn;
            else dA[116] = runState.TempAnodeOff;
            if (runState.TempFCathodeMode) dA[117] = runState.Cathode.TempFOn;
            else dA[117] = runState.TempCathodeOff;
            // TempMode is recomputed here for every converted sample. ProcessStatus reads it in
            // the next cycle for aux trigger checks.
            if (runState.TempCellMode || runState.TempAuxMode || runState.TempAnodeMode || runState.TempCathodeMode || runState.TempFCellMode || runState.TempFAuxMode ||
                runState.TempFAnodeMode || runState.TempFCathodeMode)
                point.TempMode = E_OnOff.On;
            else
                point.TempMode = E_OnOff.Off;

            // Pressure setpoints appear only while pressure mode is On. The clamp column adds
            // ClampFuel to ClampMin in that case.
            if (point.PressMode == E_OnOff.On)
            {
                dA[110] = runState.Anode.Press;
                dA[111] = runState.Cathode.Press;
                dA[118] = runState.ClampMin + runState.ClampFuel;
            }
            else
            {
                dA[110] = 0;
                dA[111] = 0;
                dA[118] = runState.ClampMin;
            }
            dA[67] = runState.Anode.Wet ? 1 : 0;
            dA[68] = runState.Cathode.Wet ? 1 : 0;
            dA[77] = (int)runState.Anode.Multigas;
            dA[87] = (int)runState.Cathode.Multigas;

            // With fuel on, each flow setpoint is (LoadMin + LoadMult × runState.I) × stackNumber,
            // floored at the side's minimum. For example, LoadMin 0.1, LoadMult 0.05, I 20 and 2
            // stacks give 2.2, which a Min of 3 raises to 3.
            if (point.FuelMode == E_OnOff.On)
            {
                dA[108] = (runState.Anode.LoadMin + runState.Anode.LoadMult * runState.I) * stackNumber;
                if (dA[108] < runState.Anode.Min)
                    dA[108] = runState.Anode.Min;
                dA[109] = (runState.Cathode.LoadMin + runState.Cathode.LoadMult * runState.I) * stackNumber;
                if (dA[109] < runState.Cathode.Min) dA[109] = runState.Cathode.Min;
                dA[112] = (runState.Anode.PumpLoadMin + runState.Anode.PumpLoadMult * runState.I) * stackNumber;
                if (dA[112] < runState.Anode.PumpMin) dA[112] = runState.Anode.PumpMin;
                dA[113] = (runState.Cathode.PumpLoadMin + runState.Cathode.PumpLoadMult * runState.I) * stackNumber;
                if (dA[113] < runState.Cathode.PumpMin) dA[113] = runState.Cathode.PumpMin;
                // For pump-fed sides, the measured flow columns are replaced by the setpoint.
                if (InstOptions.EnableAnodeFuel == eFuelType.Pump) dA[61] = dA[108];
                if (InstOptions.EnableCathodeFuel == eFuelType.Pump) dA[62] = dA[109];
                dA[57] = dA[61] * runState.Anode.PureFraction;
                dA[59] = dA[62] * runState.Cathode.PureFraction;
                // The ratio is flow divided by column 1 × stackNumber × StoichMult, and it is set
                // to 1000 when the load is off or that product is not positive. For example,
                // column 1 = 10, 2 stacks, StoichMult 0.007 and flow 0.21 give 0.21 / 0.14 = 1.5.
                var idealFuel = dA[1] * stackNumber * runState.Anode.StoichMult;
                if (point.LoadMode == E_OnOff.On && idealFuel > 0) dA[58] = dA[61] / idealFuel;
                else dA[58] = 1000;
                idealFuel = dA[1] * stackNumber * runState.Cathode.StoichMult;
                if (point.LoadMode == E_OnOff.On && idealFuel > 0) dA[60] = dA[62] / idealFuel;
                else dA[60] = 1000;
            }
            else
            {
                // With fuel off, setpoints are computed only for sides configured to purge.
                // Otherwise both the setpoint and the measured flow are zeroed, and the pure-flow
                // and ratio columns are zeroed in every case.
                if (InstOptions.AnodePurgeMFC)
                {
                    dA[108] = (runState.Anode.LoadMin + runState.Anode.LoadMult * runState.I) * stackNumber;
                    if (dA[108] < runState.Anode.Min) dA[108] = runState.Anode.Min;
                }
                else
                {
                    dA[108] = 0;
                    dA[61] = 0;
                }
                if (InstOptions.CathodePurgeMFC)
                {
                    dA[109] = (runState.Cathode.LoadMin + runState.Cathode.LoadMult * runState.I) * stackNumber;
                    if (dA[109] < runState.Cathode.Min) dA[109] = runState.Cathode.Min;
                }
                else
                {
                    dA[109] = 0;
                    dA[62] = 0;
                }
                if (InstOptions.AnodePurgePump)
                {
                    dA[112] = (runState.Anode.PumpLoadMin + runState.Anode.PumpLoadMult * runState.I) * stackNumber;
                    if (dA[112] < runState.Anode.PumpMin) dA[112] = runState.Anode.PumpMin;
                }
                else dA[112] = 0;
                dA[57] = 0;
                dA[58] = 0;
                if (InstOptions.CathodePurgePump)
                {
                    dA[113] = (runState.Cathode.PumpLoadMin + runState.Cathode.PumpLoadMult * runState.I) * stackNumber;
                    if (dA[113] < runState.Cathode.PumpMin) dA[113] = runState.Cathode.PumpMin;
                }
                else dA[113] = 0;
                dA[59] = 0;
                dA[60] = 0;
            }
            dA[91] = 0;
            dA[93] = 0;
            dA[94] = 0;
            dA[95] = 0;
            dA[96] = 0;
            // HFR real parts are scaled by 1e3. Columns 130 to 132 also multiply by area and
            // divide by the stack count.
            dA[90] = runState.HfrLive.Za * 1e3;
            dA[88] = runState.HfrLive.ZRef1a * 1e3;
            dA[89] = runState.HfrLive.ZRef2a * 1e3;
            dA[130] = runState.HfrLive.Za * 1e3 * area / stackNumber;
            dA[131] = runState.HfrLive.ZRef1a * 1e3 * area / stackNumber;
            dA[132] = runState.HfrLive.ZRef2a * 1e3 * area / stackNumber;
            dA[91] = runState.FraLive.Freq;
            dA[93] = runState.FraLive.Za;
            dA[94] = runState.FraLive.Zb;
            dA[95] = runState.FraLive.Mag;
            dA[96] = runState.FraLive.Angle;
            dA[97] = runState.FraLive.ZRef1a;
            dA[98] = runState.FraLive.ZRef1b;
            dA[99] = runState.FraLive.ZRef2a;
            dA[100] = runState.FraLive.ZRef2b;

            // Each active channel lands in column 201 + Index. For CalcRH channels, a reading
            // above TempMaxDP while either side is Wet raises ShutdownDP with Notify. The reading
            // is then replaced by a humidity value relative to column 51 plus the configured
            // offset. This runs for every converted sample, including buffered ones.
            foreach (var aux892 in runState.Active892List)
            {
                var auxIndex = 201 + aux892.Index;
                dA[auxIndex] = rawStatus.Aux892[aux892.Index + 1];
                if (aux892.Use == eAux892Use.CalcRH)
                {
                    if (dA[auxIndex] > runState.TempMaxDP)
                        if (runState.Anode.Wet | runState.Cathode.Wet)
                        {
                            point.AlarmSources |= E_AlarmSources.ShutdownDP;
                            point.AlarmActions |= E_AlarmActions.Notify;
                        }
                    dA[auxIndex] = MathUtils.CalcRH(dA[auxIndex], dA[51] + InstOptions.Aux892RHOffsetT);
                }
            }
            for (var i = 0; i < 16; i++)
                dA[i + 271] = rawStatus.AuxControl[i + 1];

            // Each sample carries the modes and alarm bits as they stood when it was converted.
            sendPoint.StepName = runState.StepName;
            sendPoint.LoadMode = point.LoadMode;
            sendPoint.FuelMode = point.FuelMode;
            sendPoint.PressMode = point.PressMode;
            sendPoint.ControlMode = point.ControlMode;
            sendPoint.AlarmSources = point.AlarmSources;
            sendPoint.AlarmDigitals = point.AlarmDigitals;
            return sendPoint;
        }

        //Creates a simulated point when no instrument is connected
        private void SetupPoint()
        {
            point.FuelMode = msg_FuelMode.FuelMode;
            point.LoadMode = msg_LoadMode.LoadMode;
            point.PressMode = msg_PressMode.PressMode;
            cachePoint.FuelMode = msg_FuelMode.FuelMode;
            cachePoint.LoadMode = msg_LoadMode.LoadMode;
            cachePoint.PressMode = msg_PressMode.PressMode;
            // Elapsed seconds since construction. Column 0 keeps the value rounded to two
            // decimals, and TimeMS keeps it unrounded in milliseconds.
            var timeS = (DateTime.Now.ToOADate() - baseMSADOIndex) * 86400;
            cachePoint.TimeMS = (long)(timeS * 1e3);
            double[] dA = cachePoint.DataArray;
            dA[0] = Math.Round(timeS, 2);
            dA[121] = baseMSADOIndex + dA[0] / 86400;

            switch (runState.ControlMode)
            {
                case E_ControlMode.Potential:
                    {
                        // Column 11 follows runState.E when the load is on and is capped at 0.959.
                        // Column 1 is then (0.959 - column 11 + up to 0.002 noise) × MaximumI; E
                        // 0.7 with MaximumI 100 gives about 25.9 to 26.1.
                        if (point.LoadMode == E_OnOff.On) dA[11] = runState.E; else dA[11] = 0.959;
                        if (dA[11] > 0.959) dA[11] = 0.959;
                        dA[1] = (0.959 - dA[11] + rand.NextDouble() * 0.002) * runState.ExpCell.MaximumI.Value;
                        dA[5] = dA[1] * 0.8;
                        break;
                    }
                case E_ControlMode.PotentialIR:
                    {
                        if (point.LoadMode == E_OnOff.On) dA[11] = runState.E; else dA[11] = 0.959;
                        if (dA[11] > 0.959) dA[11] = 0.959;
                        dA[1] = (0.959 - dA[11] + rand.NextDouble() * 0.002) * runState.ExpCell.MaximumI.Value;
                        dA[5] = dA[1] * 0.8;
                        break;
                    }
                case E_ControlMode.Power:
                    {
                        // Column 5 follows runState.P and column 1 is 1.3 times it. Column 11
                        // falls linearly with column 1: P 10 with MaximumI 100 gives column 1 = 13
                        // and column 11 ≈ 0.842 plus noise, floored at 0.
                        if (point.LoadMode == E_OnOff.On) dA[5] = runState.P; else dA[5] = 0;
                        dA[1] = dA[5] * 1.3;
                        dA[11] = 0.959 - 0.9 * dA[1] / runState.ExpCell.MaximumI.Value + rand.NextDouble() * 0.002;
                        if (dA[11] < 0) dA[11] = 0;
                        break;
                    }
                default:
                    {
                        // Current and any other mode use runState.I while the load is on. OCP
                        // tracks column 11 while the load is off.
                        if (point.LoadMode == E_OnOff.On) dA[1] = runState.I; else dA[1] = 0;
                        dA[11] = 0.959 - 0.9 * dA[1] / runState.ExpCell.MaximumI.Value + rand.NextDouble() * 0.002;
                        if (dA[11] < 0) dA[11] = 0;
                        dA[5] = dA[1] * 0.8;
                        if (point.LoadMode == E_OnOff.Off) runState.OCP = dA[11];
                        break;
                    }
            }
            var area = runState.SurfaceArea;
            var stackNumber = runState.StackNumber;
            // Columns 13, 23 and 21 are fixed ratios of column 11. Column 5 is then recomputed as
            // column 1 × column 11, replacing the value set in the switch.
            dA[13] = dA[11] * 0.8;
            dA[23] = dA[11] * 0.9;
            dA[21] = dA[11] * 1.1;

            dA[2] = dA[1] * 1e3 / area;
            dA[5] = dA[1] * dA[11];
            dA[6] = dA[5] * 1e3 / area / stackNumber;
            dA[12] = dA[11] / stackNumber;
            dA[22] = dA[21] / stackNumber;
            dA[14] = dA[11] - dA[13];
            dA[24] = dA[21] - dA[23];
            dA[31] = dA[21] - dA[11];
            dA[32] = dA[31] / stackNumber;
            dA[33] = dA[23] - dA[13];
            dA[34] = dA[24] - dA[14];
            // These three columns are divided again by ExpCell.StackNumber.Value, replacing the
            // values just computed with runState.StackNumber.
            dA[12] = dA[11] / runState.ExpCell.StackNumber.Value;
            dA[22] = dA[21] / runState.ExpCell.StackNumber.Value;
            dA[32] = dA[31] / runState.ExpCell.StackNumber.Value;
            // In simulation, flow and pump setpoints are computed whatever the fuel mode, using
            // the same formula as the fuel-on branch of the conversion.
            dA[108] = (runState.Anode.LoadMin + runState.Anode.LoadMult * runState.I) * stackNumber;
            if (dA[108] < runState.Anode.Min) dA[108] = runState.Anode.Min;
            dA[109] = (runState.Cathode.LoadMin + runState.Cathode.LoadMult * runState.I) * stackNumber;
            if (dA[109] < runState.Cathode.Min) dA[109] = runState.Cathode.Min;
            dA[112] = (runState.Anode.PumpLoadMin + runState.Anode.PumpLoadMult * runState.I) * stackNumber;
            if (dA[112] < runState.Anode.PumpMin) dA[112] = runState.Anode.PumpMin;
            dA[113] = (runState.Cathode.PumpLoadMin + runState.Cathode.PumpLoadMult * runState.I) * stackNumber;
            if (dA[113] < runState.Cathode.PumpMin) dA[113] = runState.Cathode.PumpMin;
            if (InstOptions.EnableAnodeFuel == eFuelType.Pump) dA[61] = dA[108];
            if (InstOptions.EnableCathodeFuel == eFuelType.Pump) dA[62] = dA[109];
            if (runState.TempCellMode)
            {
                // rand.Next(10)/10 adds 0.0 to 0.9. Zones in On mode read their setpoint plus that
                // jitter, while zones in Off mode read a fixed base of 21 to 24 plus the jitter.
                dA[51] = runState.TempCellOn + rand.Next(10) / 10d;
                dA[104] = runState.TempCellOn;
            }
            else
            {
                dA[51] = 21 + rand.Next(10) / 10d;
                dA[104] = runState.TempCellOff;
            }
            if (runState.TempAuxMode)
            {
                dA[54] = runState.TempAuxOn + rand.Next(10) / 10d;
                dA[105] = runState.TempAuxOn;
            }
            else
            {
                dA[54] = 22 + rand.Next(10) / 10d;
                dA[105] = runState.TempAuxOff;
            }
            if (runState.TempAnodeMode)
            {
                dA[52] = runState.Anode.TempOn + rand.Next(10) / 10d;
                dA[106] = runState.Anode.TempOn;
            }
            else
            {
                dA[52] = 23 + rand.Next(10) / 10d;
                dA[106] = runState.TempAnodeOff;
            }
            if (runState.TempCathodeMode)
            {
                dA[53] = runState.Cathode.TempOn + rand.Next(10) / 10d;
                dA[107] = runState.Cathode.TempOn;
            }
            else
            {
                dA[53] = 24 + rand.Next(10) / 10d;
                dA[107] = runState.TempCathodeOff;
            }
            // Both humidity columns are computed from the simulated side temperatures against the
            // simulated cell temperature, with no wet/dry check.
            dA[63] = MathUtils.CalcRH(dA[52], dA[51]);
            dA[64] = MathUtils.CalcRH(dA[53], dA[51]);
            if (runState.TempFCellMode) dA[114] = runState.TempFCellOn;
            else dA[114] = runState.TempFCellOff;
            if (runState.TempFAuxMode) dA[115] = runState.TempFAuxOn;
            else dA[115] = runState.TempFAuxOff;
            if (runState.TempFAnodeMode) dA[116] = runState.Anode.TempFOn;
            else dA[116] = runState.TempFAnodeOff;
            if (runState.TempFCathodeMode) dA[117] = runState.Cathode.TempFOn;
            else dA[117] = runState.TempFCathodeOff;
            if (runState.TempCellMode || runState.TempAuxMode || runState.TempAnodeMode || runState.TempCathodeMode || runState.TempFCellMode || runState.TempFAuxMode ||
                runState.TempFAnodeMode || runState.TempFCathodeMode)
                point.TempMode = E_OnOff.On;
            else
                point.TempMode = E_OnOff.Off;

            if (point.PressMode == E_OnOff.On)
            {
                dA[110] = runState.Anode.Press;
                dA[111] = runState.Cathode.Press;
                dA[118] = runState.ClampMin + runState.ClampFuel;
            }
            else
            {
                dA[110] = 0;
                dA[111] = 0;
                dA[118] = runState.ClampMin;
            }
            dA[67] = runState.Anode.Wet ? 1 : 0;
            dA[68] = runState.Cathode.Wet ? 1 : 0;
            dA[77] = (int)runState.Anode.Multigas;
            dA[87] = (int)runState.Cathode.Multigas;

            // Every visible aux channel reads its own Index plus a random fraction in [0, 1).
            foreach (var aux892 in runState.ExpAux892Limits.VisibleList)
                dA[201 + aux892.Index] = aux892.Index + rand.NextDouble();

            var bufferPoint = new DataPoint((int)E_DataType.Count);
            bufferPoint.CopyFrom(cachePoint);
            pointBuffer.Add(bufferPoint);
        }

        /// <summary>
        /// Holds one cycle's instrument arrays, so every conversion in the cycle reads the same
        /// values.
        /// </summary>
        private class RawStatus
        {
            public double[] Status;
            public double[] ReformAFlow;
            public double[] ReformCFlow;
            public double[] Aux892;
            public double[] AuxControl;
            public double[] HfrPoint;
        }
        #endregion

        /// <summary>
        /// Carries the worker exception and thread id to the dispatcher. Throw matches the
        /// DispatcherOperationCallback signature and never returns; it raises a new exception
        /// naming the worker id, with the original as InnerException.
        /// </summary>
        private sealed class ExceptionForwarder
        {
            public Exception error;
            public int asWorker;

            internal object Throw(object state)
                => throw new Exception($"Exception forwarded from secondary worker thread {asWorker}.", error);
        }
    }
}
