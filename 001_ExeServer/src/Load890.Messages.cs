/*
 * Starts the load's devices and serves the client. InitDevices builds the FRA, and the
 * potentiostat, power supply and chiller when the ini names them, then fixes the list of
 * round-robin channels. UniMsg answers each query at once, under the lcomms lock, with a JSON
 * array whose entry 0 is 0 for the replies built here. On the load thread, HandleAsyncMsg applies
 * each queued setting by storing values, queuing the message for the potentiostat or supply, or
 * raising flags such as ChangeTMP and ClearAlarms. DoPollCycle acts on those flags, reads the due
 * points, runs the alarm and gas control and reads one device channel per round.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using JalteMex.S890;
using static JalteMex.S890.IMessages;

namespace ExeServer
{
    /// <summary>
    /// The rest of Load890: the devices the load starts, the answer to each query, the hand-over of
    /// each queued setting to its handler, and one round of the load's polling.
    /// </summary>
    public partial class Load890
    {
        /// <summary>
        /// Power supply, made only when the ini port number is 0 or more. Otherwise it is null, so
        /// every use below goes through ?. or a null check.
        /// </summary>
        PSXG ps;
        /// <summary>
        /// Gives one device channel per poll round, taken from the list InitDevices builds.
        /// </summary>
        RoundRobinTimer readTimer;
        /// <summary>
        /// Runs from construction; with pointReadMS it tells how many 10 ms readings have fallen
        /// due.
        /// </summary>
        readonly Stopwatch pointTimer = Stopwatch.StartNew();
        /// <summary>
        /// Milliseconds of pointTimer already turned into readings. It advances only in whole 10 ms
        /// steps, so the remainder carries into the next round.
        /// </summary>
        long pointReadMS;
        /// <summary>
        /// Alarm bits already beeped for. Clearing the alarms also clears this, so an alarm that
        /// comes back beeps again.
        /// </summary>
        E_AlarmActions beepedAlarms;

        /// <summary>
        /// Round-robin channels: 0-19 temperature slots, 20-35 aux controllers, 40-47 Superlogic
        /// modules, 50 and 51 the anode and cathode pressure controllers.
        /// </summary>
        partial void InitDevices()
        {
            LoadConfig lc = lh.lc;
            // The FRA talks through the 890's RS-485 pass-through. Scaling, attenuation, mux and
            // the load's on/current-mode state reach it as delegates, read each time they are
            // used, so later range or mode changes are seen. Its calibration file sits beside
            // FcIni, with the serial number in the name. The two (a, f) delegates divide an
            // amplitude by the current scale and by the voltage scale.
            fra = new FRA880(lc.LogName + "Load", lc.LoadFraAddress, lc.LoadFraType,
                Path.Combine(Path.GetDirectoryName(lc.FcIni), $"FRA881Cal_Load{lc.SN}.json"),
                s => lcomms.OutIn485(s), ScaleIToFRA, () => lh.lc.Scaling.E, SetZAtten, SetZMux,
                (a, f) => a / ScaleIToFRA(), (a, f) => a / lh.lc.Scaling.E,
                () => lh.ls.IsLoadOn, () => lh.ls.ControlMode == E_ControlMode.Current);

            // A potentiostat is looked for only when the ini names one.
            if (lc.PstatSN > 0)
            {
                // Discover fills PstatDict by serial number. If the ini's serial is not found,
                // pstat stays null, so potentiostat queries get zero arrays and potentiostat
                // settings are logged as having no potentiostat.
                Pstat885.Discover();
                if (Pstat885.PstatDict.TryGetValue(lc.PstatSN, out pstat))
                {
                    pstat.LogName = lc.LogName;
                    pstat.Connect(lc, lh);
                }
            }
            if (lc.PSComPortNumber >= 0)
            {
                ps = new PSXG
                {
                    ComPortNumber = lc.PSComPortNumber, ComBaud = lc.PSComBaud, Ld890 = this,
                    RateMinE = lc.PSRateMinE, RateMaxE = lc.PSRateMaxE, RateMinI = lc.PSRateMinI, RateMaxI = lc.PSRateMaxI
                };
                ps.Connect();
            }
            // A port of 0 or less means no chiller. A failure to open is logged rather than
            // thrown, so the remaining devices are still set up. The Huber limits are read only
            // after a successful open.
            if (lc.ChillerPort > 0)
            {
                ChillerComPort = new System.IO.Ports.SerialPort($"COM{lc.ChillerPort}");
                try
                {
                    ChillerComPort.Open();
                    if (lc.ChillerType == E_ChillerType.Huber240) DoGetHuber240Limits();
                }
                catch (Exception ex)
                {
                    MainWindowViewModel.LogErrorMessage($"{lc.LogName}Chiller COM{lc.ChillerPort} {ex.Message}");
                }
            }

            // Channel numbers follow the map in the summary. For example, temperature slots 0 and
            // 2 with addresses, PLC 1 and Superlogic 0 give [0, 2, 21, 40]. Only entries with an
            // address above 0 are polled.
            List<int> channels = [];
            for (int i = 0; i < lc.TMPArray.Length; i++)
                if (lc.TMPArray[i].Address > 0)
                {
                    // Each addressed temperature controller has its decimal setting read once
                    // here, before any polling.
                    DoReadTempDecimal(lc.TMPArray[i]);
                    channels.Add(i);
                }
            for (int i = 0; i < lc.PLCArray.Length; i++)
                if (lc.PLCArray[i].Address > 0) channels.Add(20 + i);
            for (int i = 0; i < lc.SuperLogic8018Array.Length; i++)
                if (lc.SuperLogic8018Array[i].Address > 0)
                {
                    DoSetSuperlogic8018(lc.SuperLogic8018Array[i]);
                    channels.Add(40 + i);
                }
            // The pressure controllers join the rotation only when pressure control is not Off,
            // even if they have addresses.
            if (lh.lg.Pressure.EnablePressure != E_PressureType.Off)
            {
                if (lc.PLCPressureAnode.Address > 0) channels.Add(50);
                if (lc.PLCPressureCathode.Address > 0) channels.Add(51);
            }
            readTimer = new RoundRobinTimer(1000, 100, channels);

            // One command per alarm-setting type in AlmSetDict, as CalcAlmSet builds it, is sent
            // to the 890 before the thread starts polling.
            foreach (E_AlmSetType alarm in AlarmsClass.AlmSetDict.Keys)
                lcomms.OutOk(lh.la.CalcAlmSet(alarm));
            lh.lg.Pressure.DoInitialize();
        }

        /// <summary>
        /// The current scale of the range the load is in right now, indexed by IRange.
        /// </summary>
        double ScaleIToFRA() => lh.lc.Scaling.IRanges[(int)lh.ls.IRange];

        /// <summary>
        /// Sends ZATTEN only on a change of state: 1 means on and any other number off. For
        /// example, with attenuation on and aAttenNo 1 it returns at once; aAttenNo 0 then sets
        /// IsAttenOn false and sends ZATTEN 0. It returns true in every case.
        /// </summary>
        bool SetZAtten(int aAttenNo)
        {
            if ((aAttenNo == 1) == lh.ls.IsAttenOn) return true;
            lh.ls.IsAttenOn = aAttenNo == 1;
            lcomms.OutOk($"ZATTEN {aAttenNo}");
            return true;
        }

        /// <summary>
        /// The load has no mux command; the position is kept and a change reported.
        /// </summary>
        bool SetZMux(int aMuxNo)
        {
            bool changed = lh.ls.ZMuxType != (E_ZMux)aMuxNo;
            lh.ls.ZMuxType = (E_ZMux)aMuxNo;
            return changed;
        }

        /// <summary>
        /// Answers a query message (MsgBase) with the JSON array the client reads by index. A message
        /// that can't be read or answered gets an error text, as LoadBase gives for an unknown unit.
        /// </summary>
        public string UniMsg(string aMsg)
        {
            MsgBase msg;
            try
            {
                // Deserializing to MsgBase yields the derived message type that the switch below
                // matches on.
                msg = JsonSerializer.Deserialize<MsgBase>(aMsg);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                return $"Message not readable: {lh.lc.SN} {aMsg}";
            }
            LoadState ls = lh.ls;
            // The load thread holds the same lock around each setting and each poll round, so a
            // query reads the state between them rather than part-way through one.
            lock (lcomms)
            {
                switch (msg)
                {
                    case MsgGetConfig:
                        // Entry 1 is the serial number and entry 2 the ROM version. Entries 3 and
                        // 4 are 1 when mixing is enabled on the anode or the cathode.
                        return JsonSerializer.Serialize(new double[] { 0, lh.lc.SN, lh.lc.RomVersion, lh.lg.Anode.EnableMix ? 1 : 0, lh.lg.Cathode.EnableMix ? 1 : 0 });
                    case MsgGetStatus m:
                        // Entries 6 and 7 are always 0. Entry 14 is 1 only when a supply exists
                        // and its latest point reports it on.
                        double[] status = [0, ls.IsLoadOn ? 1 : 0, (int)ls.ControlMode, ls.ControlValue, ls.ControlLoadE, ls.IsGasOn ? 1 : 0, 0, 0,
                            (int)lh.la.AlarmType, (uint)lh.la.AlarmCell, (int)lh.la.AlarmDigital, lh.la.RawAlarm, ls.MeasureState.GetFakeQueueIndex(), ls.IsPressureOn ? 1 : 0,
                            ps?.ResultPoint().PSOn == true ? 1 : 0];
                        // The client keeps the alarms it has read, so they are cleared before the next
                        // polling round when it asks.
                        if (m.ClearAlarms) ls.ClearAlarms = true;
                        return JsonSerializer.Serialize(status);
                    case MsgGetCellValue m:
                        // The client picks the point by number. Time goes out in seconds, so
                        // TimeMS 2500 is sent as 2.5.
                        DataPoint p = ls.GetPoint(m.PointNumber);
                        return JsonSerializer.Serialize(new double[] { 0, p.TimeMS / 1000.0, p.I, p.E, p.ERef1, p.ERef1Comp, p.EComp, p.CellTemp, p.AnodeTemp, p.CathodeTemp, p.AuxTemp,
                            p.AnodeFlow, p.CathodeFlow, p.AnodePressure, p.CathodePressure, p.ERef2 });
                    case MsgGetReformAFlow:
                        return JsonSerializer.Serialize(ValveFlows(lh.lg.Anode));
                    case MsgGetReformCFlow:
                        return JsonSerializer.Serialize(ValveFlows(lh.lg.Cathode));
                    case MsgGetAux892:
                        // Module m input j is entry 1 + 8m + j.
                        double[] aux = new double[1 + 8 * lh.lc.SuperLogic8018Array.Length];
                        // With two modules the array has 17 entries; i = 9 reads module 1, input
                        // 1, into entry 10.
                        for (int i = 0; i < aux.Length - 1; i++)
                            aux[i + 1] = lh.lc.SuperLogic8018Array[i / 8].Inputs[i % 8].Value;
                        return JsonSerializer.Serialize(aux);
                    case MsgGetAuxControl:
                        // Entry n is aux controller n, the same numbering MsgSetAuxControl uses
                        // through ControlNo.
                        return JsonSerializer.Serialize(lh.lc.PLCArray.Select(x => x.Value).Prepend(0.0).ToArray());
                    case MsgGetStandby:
                        return JsonSerializer.Serialize(new double[] { 0, ls.IsStandby ? 1 : 0, ls.StandbyI });
                    case MsgGet880Status:
                        return fra.Get880Status();
                    case MsgGet880HFRPoint:
                        return fra.Get880HFRPoint();
                    case MsgGet880SweepPoint:
                        return fra.Get880SweepPoint();
                    case MsgGet885Status:
                        // Without a potentiostat, each potentiostat query is answered with a
                        // zeroed array of the length given in its case.
                        if (pstat == null) return JsonSerializer.Serialize(new double[32]);
                        // daStatus is serialized while its own lock is held, so it is read whole
                        // with respect to any other holder of that lock.
                        lock (pstat.daStatus)
                            return JsonSerializer.Serialize(pstat.daStatus);
                    case MsgGet885EIPoint:
                        return JsonSerializer.Serialize(pstat?.Get885EIPoint() ?? new double[20]);
                    case MsgGet880_885Status:
                        return pstat?.Fra?.Get880Status() ?? JsonSerializer.Serialize(new double[20]);
                    case MsgGet880_885SweepPoint:
                        return pstat?.Fra?.Get880SweepPoint() ?? JsonSerializer.Serialize(new double[30]);
                }
            }
            return $"Message not handled: {lh.lc.SN} {aMsg}";
        }

        /// <summary>
        /// Entry n is the flow on valve n (1 to 5), where a mix gas or the pump sits; 6 is the main
        /// flow and 7 the total.
        /// </summary>
        static double[] ValveFlows(FlowClass side)
        {
            // For example, a mix tank on valve 3 flowing 0.2 sets entry 3 to 0.2. Main-gas tanks
            // and valves outside 1 to 5 are skipped. When two tanks share a valve, the later one's
            // flow is kept.
            double[] flows = new double[8];
            foreach (GasTankClass tank in side.TankList)
                if (tank.GasType != E_GasTank.Main && tank.Valve is > 0 and <= 5) flows[tank.Valve] = tank.Flow;
            flows[6] = side.MainFlow();
            flows[7] = side.TotalFlow();
            return flows;
        }

        partial void HandleAsyncMsg(MsgAsyncBase msg)
        {
            // Runs on the load thread under the lcomms lock, one queued message at a time. Many
            // cases only store values that later poll rounds act on.
            LoadState ls = lh.ls;
            LoadConfig lc = lh.lc;
            GasClass lg = lh.lg;
            switch (msg)
            {
                case MsgSetGasMode m: lg.SetGasMode(m); break;
                case MsgSetGasFlow m: lg.SetGasFlow(m); break;
                case MsgSetGasFlowMultiply m: lg.SetGasFlowMultiply(m); break;
                case MsgSetGasFlowRamp m: lg.SetGasFlowRamp(m); break;
                case MsgSetGasWetDry m: lg.SetGasWetDry(m); break;
                case MsgSetPumpFlow m: lg.SetPumpFlowA(m); break;
                case MsgSetPumpFlowC m: lg.SetPumpFlowC(m); break;
                case MsgSetReformAMode m: lg.Anode.SetMixMode(m); break;
                case MsgSetReformCMode m: lg.Cathode.SetMixMode(m); break;
                case MsgSetReformAFlow m: lg.Anode.SetMixFlow(m); break;
                case MsgSetReformCFlow m: lg.Cathode.SetMixFlow(m); break;
                case MsgSetGasBurp m: lg.Burp.SetGasBurp(m); break;
                case MsgSetGasPressureMode m: lg.Pressure.SetGasPressureMode(m); break;
                case MsgSetGasPressure m: lg.Pressure.SetGasPressure(m); break;
                case MsgSetGasPressure2 m: lg.Pressure.SetGasPressure2(m); break;
                case MsgSetClampPressure m: lg.Pressure.SetClampPressure(m); break;
                case MsgSetMultiGas m: ls.Aux893AnodeValue = m.AnodeType; ls.Aux893CathodeValue = m.CathodeType; break;
                case MsgSet894Bits m: ls.Aux894AnodeValue = m.AnodeValue; ls.Aux894CathodeValue = m.CathodeValue; break;
                case MsgSetDrainFill m: ls.GDrainTank = (E_GDrainTank)m.HumidifierTank; ls.GDrainMode = (E_GDrainMode)m.HumidifierMode; break;

                case MsgSetMeasRate m: ls.SetMeasRate(m); break;
                case MsgSetCellType m: ls.CellSurfaceArea = m.SurfaceArea; ls.CellStackNo = m.StackNo; break;
                case MsgSetCellLimits m: ls.CellLimits = m; break;
                case MsgSetPSTATRelay m: ls.IsPstatRelayOn = m.NewMode == 1; break;
                case MsgSetLoadMode m:
                    // The Change flags are raised even when the new value equals the old one.
                    ls.IsLoadOn = m.NewMode == 1;
                    ls.ChangeLoadMode = true;
                    break;
                case MsgSetLoadControl m:
                    ls.ControlMode = (E_ControlMode)m.NewMode;
                    ls.ControlValue = m.NewValue;
                    // In LoadE mode the value is also kept in ControlLoadE, which the status reply
                    // reports in its own entry.
                    if (ls.ControlMode == E_ControlMode.LoadE) ls.ControlLoadE = m.NewValue;
                    ls.ChangeControlValue = true;
                    break;
                case MsgSetLoadLock m: ls.IsLoadLocked = m.NewMode == 1; break;
                case MsgSetLoadIRLock m: ls.LoadIRLock = m.NewMode > 0; break;
                case MsgSetBandwidth m: ls.Bandwidth = m.NewMode; break;
                case MsgSetExtAtten m: ls.RunZAtten = m.NewMode; break;
                case MsgSet890eCurrentRange m: ls.CurrentRange = m; break;
                case MsgSet890eMux m: ls.ZMuxType = (E_ZMux)m.NewChannel; break;
                case MsgSetSlopeI m: lc.CalibrateISlope = m.NewValue; break;
                case MsgSetSlopeE m: lc.CalibrateESlope = m.NewValue; break;
                case MsgSetSlopeP m: lc.CalibratePSlope = m.NewValue; break;
                // Setting a standby current also turns standby on. MsgResetStandby turns it off
                // but keeps StandbyI.
                case MsgSetStandby m: ls.StandbyI = m.StandbyI; ls.IsStandby = true; break;
                case MsgResetStandby: ls.IsStandby = false; break;
                case MsgSetErrorClear: ls.ClearAlarms = true; break;
                case MsgSet890Bits m: ls.Bits890 = m.Bits; break;
                // A null point list is stored as an empty one.
                case MsgSetArbList m: ls.ArbList = m.Points ?? []; break;
                case MsgSetArbRepeat m: ls.ArbRepeat = m.RepeatNo; break;

                // Temperature slots 0 to 3 are cell, anode, cathode and aux; a follow slot is
                // switched with the main slot it follows.
                case MsgSetTemperature m: SetTemps(m.Temp1, m.Temp2, m.Temp3, m.Temp4, (plc, v) => plc.SetPointOnValue = v); break;
                case MsgSetTemperatureLimits m: SetTemps(m.Temp1, m.Temp2, m.Temp3, m.Temp4, (plc, v) => plc.AlarmMaxTMP = v); break;
                case MsgSetTemperatureMinLimits m: SetTemps(m.Temp1, m.Temp2, m.Temp3, m.Temp4, (plc, v) => plc.AlarmMinTMP = v); break;
                case MsgSetTemperatureRamp m: SetTemps(m.Temp1, m.Temp2, m.Temp3, m.Temp4, (plc, v) => plc.SetPointRamp = v); break;
                case MsgSetTemperatureMode m:
                    int[] modes = [m.Temp1, m.Temp2, m.Temp3, m.Temp4];
                    int[] follows = [m.Follow1, m.Follow2, m.Follow3, m.Follow4];
                    // Slots 0 to 3 take their mode directly. A later slot whose FollowChannel is 1
                    // to 4 takes that Follow flag instead; FollowChannel 2, for example, reads
                    // Follow2. Later slots with any other FollowChannel keep their state.
                    for (int i = 0; i < lc.TMPArray.Length; i++)
                    {
                        PLCControllerClass plc = lc.TMPArray[i];
                        if (i < 4) plc.SetPointIsOn = modes[i] == 1;
                        else if (plc.FollowChannel is > 0 and <= 4) plc.SetPointIsOn = follows[plc.FollowChannel - 1] == 1;
                    }
                    ls.ChangeTMP = true;
                    break;
                case MsgSetAlarm m:
                    lh.la.ExternalAlarmSource = (E_AlarmSources)m.AlarmSource;
                    lh.la.ExternalAlarmType = (E_AlarmIniActions)m.AlarmType;
                    break;
                // Only control numbers 1 to 16 match this case; others fall to default and are
                // logged. An addressed controller gets its setpoint sent at once. Without an
                // address, the 890 aux output is driven, with flags for a zero and for a positive
                // value.
                case MsgSetAuxControl m when m.ControlNo is > 0 and <= 16:
                    PLCControllerClass aux = lc.PLCArray[m.ControlNo - 1];
                    aux.SetPointOnValue = m.NewValue;
                    aux.SetPointIsOn = true;
                    if (aux.Address > 0) DoSetTemp(aux);
                    else lcomms.DoSetAuxA(m.ControlNo, m.NewValue == 0, m.NewValue > 0);
                    break;

                case MsgSet880HFR m: fra.Set880HFR(m); break;
                case MsgSet880SweepClear: fra.Set880SweepClear(); break;
                case MsgSet880SweepAdd m: fra.Set880SweepAdd(m); break;
                case MsgSet880SweepMode m: fra.Set880SweepMode(m); break;
                case MsgSet880Mux m: fra.Set880Mux(m); break;
                // These go to the potentiostat's own queue, for its thread to handle. Without a
                // potentiostat they are logged and dropped.
                case MsgSet885Clear or MsgSet885AddOC or MsgSet885AddPStatic or MsgSet885AddPCycle or MsgSet885AddGStatic or MsgSet885AddGCycle
                    or MsgSet885AddRepeatBegin or MsgSet885AddRepeatEnd or MsgSet885Pstat or MsgSet885Limits or MsgSet885Mode or MsgSet885Term
                    or MsgSet885Booster or MsgSet880_885SweepClear or MsgSet880_885SweepAdd or MsgSet880_885SweepMode:
                    if (pstat != null) pstat.MsgAsyncQueue.Enqueue(msg);
                    else MainWindowViewModel.LogErrorMessage($"{lc.LogName}No potentiostat for {msg}");
                    break;

                case MsgSetPSOn or MsgSetPSControl or MsgSetPSLimits or MsgSetPSBoostLimits:
                    // Without a supply these messages are dropped without a log entry.
                    ps?.MsgAsyncQueue.Enqueue(msg);
                    break;
                // The relay and boost choose what the supply drives: load, power or boost.
                case MsgSetPSRelay or MsgSetPSBoost:
                    if (msg is MsgSetPSRelay relay) ls.IsPSRelayOn = relay.NewMode > 0;
                    if (msg is MsgSetPSBoost boost) ls.IsPSBoostOn = boost.UseBoost > 0;
                    // Both flags stay in LoadState, so either message recomputes the mode from
                    // both. Boost wins: boost on gives PS_BOOST, otherwise relay on gives
                    // PS_POWER, otherwise PS_LOAD.
                    ps?.MsgAsyncQueue.Enqueue(new MsgSetActiveLocal { NewMode = ls.IsPSBoostOn ? E_PSConnectMode.PS_BOOST : ls.IsPSRelayOn ? E_PSConnectMode.PS_POWER : E_PSConnectMode.PS_LOAD });
                    break;

                case MsgSimulateUnhandledException:
                    // Nothing in the load thread's loop catches this, so it leaves Thread_DoWork.
                    throw new InvalidOperationException("Simulated unhandled exception");
                default:
                    MainWindowViewModel.LogErrorMessage($"{lc.LogName}Message not handled: {msg}");
                    break;
            }
        }

        /// <summary>
        /// Applies the setter to the four main slots only, 0 to 3. ChangeTMP makes a poll round
        /// after ChangeTMPDelay send them.
        /// </summary>
        void SetTemps(double t1, double t2, double t3, double t4, Action<PLCControllerClass, double> set)
        {
            double[] values = [t1, t2, t3, t4];
            for (int i = 0; i < 4; i++)
                set(lh.lc.TMPArray[i], values[i]);
            lh.ls.ChangeTMP = true;
        }

        partial void DoPollCycle()
        {
            LoadState ls = lh.ls;
            LoadConfig lc = lh.lc;
            AlarmsClass la = lh.la;
            // This runs before the alarms are recalculated, so alarms still active are raised
            // again in the same round.
            if (ls.ClearAlarms)
            {
                la.AlarmType = 0;
                la.AlarmCell = 0;
                la.AlarmDigital = 0;
                beepedAlarms = 0;
                ls.ClearAlarms = false;
            }

            // The potentiostat asks for the cell through its lock flags; the load grants it here.
            if (pstat != null && pstat.IsPstatLockChanging)
            {
                // The lock state is copied once per request and the request flag is then dropped.
                ls.IsPstatLocked = pstat.IsPstatLocked;
                pstat.IsPstatLockChanging = false;
            }

            // The 890 takes a reading every 10 ms into its ring (0 to 99 on USB, to 999 on GPIB);
            // the readings due since the last round are read.
            long due = (pointTimer.ElapsedMilliseconds - pointReadMS) / 10;
            if (due > 0)
            {
                // For example, 47 ms not yet accounted for gives due = 4, pointReadMS grows by 40,
                // and 7 ms carry over.
                pointReadMS += due * 10;
                int last = lcomms is LoadComms.LoadCommsGpib ? 999 : 99;
                // The read index is capped at the ring's last slot rather than wrapped; 95 plus 8
                // due on USB gives 99.
                lcomms.CurrentREADPoint = (int)Math.Min(lcomms.CurrentREADPoint + due, last);
                DataPointCalc ip = ls.InstPoint;
                // A null result from GetRead2 counts as no points. Before each point the current
                // temperatures, flows and pressures go into InstPoint, so SetPoint stores them
                // with it.
                foreach (Read2Point rp in lcomms.GetRead2() ?? [])
                {
                    ip.CellTemp = lc.TMPArray[0].Value;
                    ip.AnodeTemp = lc.TMPArray[1].Value;
                    ip.CathodeTemp = lc.TMPArray[2].Value;
                    ip.AuxTemp = lc.TMPArray[3].Value;
                    ip.AnodeFlow = lh.lg.Anode.TotalFlow();
                    ip.CathodeFlow = lh.lg.Cathode.TotalFlow();
                    ip.AnodePressure = lc.PLCPressureAnode.Value;
                    ip.CathodePressure = lc.PLCPressureCathode.Value;
                    // The potentiostat's point is passed only while the load has granted it the
                    // cell. The supply's point is passed only when it is connected and its relay
                    // is on.
                    ls.SetPoint(rp, ls.IsPstatLocked ? pstat?.ResultPoint : null,
                        ps != null && ps.Connected && ls.IsPSRelayOn ? ps.ResultPoint() : null);
                    // The global time follows the last point read; the FRA receives it below.
                    lh.GlobalTimeMS = ip.TimeMS;
                }
            }

            // Alarms and gas control run every round, after the new points, whether or not any
            // point was read.
            la.DoCalcAlarms();
            lh.lg.DoGasControl();

            // The flag is kept until ChangeTMPDelay has passed. Slot 0 is also sent without an
            // address when a chiller port is set.
            if (ls.ChangeTMP && DateTime.UtcNow >= la.ChangeTMPDelay)
            {
                ls.ChangeTMP = false;
                foreach (PLCControllerClass plc in lc.TMPArray)
                    if (plc.Address > 0 || (plc == lc.TMPArray[0] && lc.ChillerPort > 0)) DoSetTemp(plc);
            }
            // Channel 50 is the anode pressure controller and any higher channel the cathode one.
            // The 40s, 20s and the rest index their arrays, and a negative channel reads nothing.
            int channel = readTimer.GetChannel();
            if (channel >= 50) DoReadTemp(channel == 50 ? lc.PLCPressureAnode : lc.PLCPressureCathode);
            else if (channel >= 40) DoReadSuperlogic8018(lc.SuperLogic8018Array[channel - 40]);
            else if (channel >= 20) DoReadTemp(lc.PLCArray[channel - 20]);
            else if (channel >= 0) DoReadTemp(lc.TMPArray[channel]);
            // The next time is set before sending, so the interval counts from this round whatever
            // the send does. A setpoint goes out only while slot 0's setpoint is on.
            if (lc.ChillerPort > 0 && DateTime.UtcNow >= lc.ChillerNextTS)
            {
                lc.ChillerNextTS = DateTime.UtcNow.AddSeconds(lc.ChillerIntervalS);
                if (lc.TMPArray[0].SetPointIsOn)
                {
                    if (lc.ChillerType == E_ChillerType.Huber240) DoSetHuber240TMP(lc.TMPArray[0]);
                    else DoSetAC200TMP(lc.TMPArray[0]);
                }
            }

            fra.DoWork(lh.GlobalTimeMS, ls.AvgPoint.E, ls.AvgPoint.I);
            ls.FRAStatus = fra.GetStatus();
            ls.IsFRALocked = fra.IsOwnerLocked;

            // A beep marks each new alarm action.
            if ((la.AlarmType & ~beepedAlarms) != 0)
            {
                // Only bits not yet beeped trigger the beep. With alarms 0b0101 and 0b0001 already
                // beeped, 0b0100 is new and beeps once, after which beepedAlarms is 0b0101.
                beepedAlarms |= la.AlarmType;
                DoBeep(440);
            }
        }
    }
}
