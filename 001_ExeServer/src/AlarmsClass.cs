/*
 * Turns raw alarm bits and live readings into shutdown actions on the shared state reached through
 * l, and records why in three accumulated flag fields. DoCalcAlarms is the entry point. It decodes
 * RawAlarm into digital and firmware arrays and runs the configured action for each active digital
 * input. It then handles firmware temperature and limit alarms, pressure window checks with a 5
 * second grace, a one-shot external alarm request and the cable alarm, and finally CheckLimits.
 * Each action helper raises one subsystem's change request (load, gas, pressure, temperature
 * setpoints or control value) and ORs the caller's digital and source bits plus its own action bit
 * into the flag fields. CalcAlmSet and ClearAlmSet build ALMSET command text from the alarm type
 * tables.
 */
using JalteMex.S890;
using System.Diagnostics;

namespace ExeServer
{
    /// <summary>
    /// All actions below read and write load, gas, pressure and temperature state through l, the
    /// LoadShared passed to the constructor.
    /// </summary>
    public class AlarmsClass(LoadShared lh)
    {
        readonly LoadShared l = lh;

        /// <summary>
        /// Bitfields from cassette to main
        /// doubles but bit order is opposite.  most to least in cassette
        /// </summary>
        public int AlarmTemperatureType = 0;
        /// <summary>
        /// Decoded by DoCalcAlarms. Bits 1 to 128 feed the eight digital inputs in the order 1, 32,
        /// 64, 128, 2, 16, 8, 4, and bits 256 to 32768 feed the eight firmware limit entries in
        /// ascending order. Higher bits are not read.
        /// </summary>
        public int RawAlarm = 0;
        public bool CableAlarm = false;

        /// <summary>
        /// AlarmType, AlarmDigital and AlarmCell are only ever ORed in this class and never
        /// cleared, so within this class they only gain bits.
        /// </summary>
        public E_AlarmActions AlarmType;
        public E_AlarmDigitals AlarmDigital;
        public E_AlarmSources AlarmCell;
        /// <summary>
        /// Together with ExternalAlarmType this is a one-shot request: DoCalcAlarms acts on it once
        /// with this value as the source bits, then resets both to 0 and None.
        /// </summary>
        public E_AlarmSources ExternalAlarmSource;
        public E_AlarmIniActions ExternalAlarmType;

        /// <summary>
        /// One-character code per alarm type used in ALMSET text; CalcAlmSet and ClearAlmSet throw
        /// KeyNotFoundException for a type missing here.
        /// </summary>
        public static readonly Dictionary<E_AlmSetType, string> AlmSetDict = new()
        {
            { E_AlmSetType.EStop, "S" },
            { E_AlmSetType.N2Pressure, "N" },
            { E_AlmSetType.CathodePressure, "C" },
            { E_AlmSetType.AnodePressure, "A" },
            { E_AlmSetType.LoadTemperature, "L" },
            { E_AlmSetType.Aux1, "1" },
            { E_AlmSetType.Aux2, "2" },
            { E_AlmSetType.Aux3, "3" },
            { E_AlmSetType.OverCurrent, "I" },
            { E_AlmSetType.UnderVoltage, "V" },
            { E_AlmSetType.OverPower, "P" },
            { E_AlmSetType.CellTemperature, "T" },
            { E_AlmSetType.HostComms, "H" },
        };

        /// <summary>
        /// Maps a configured action to the code sent in ALMSET; ReduceL, Notify and the soft
        /// temperature removals have no code of their own and are sent as None, and
        /// RemoveL_RemoveSoftT is sent as RemoveL.
        /// </summary>
        public static readonly Dictionary<E_AlarmIniActions, E_AlmActionType> AlarmtoAlmDict = new()
        {
            {E_AlarmIniActions.None, E_AlmActionType.None},
            {E_AlarmIniActions.RemoveL, E_AlmActionType.RemoveL},
            {E_AlarmIniActions.RemoveLF, E_AlmActionType.RemoveLF},
            {E_AlarmIniActions.ReduceL, E_AlmActionType.None},
            {E_AlarmIniActions.RemoveLFT, E_AlmActionType.RemoveLFT},
            {E_AlarmIniActions.RemoveL_RemoveSoftT, E_AlmActionType.RemoveL},
            {E_AlarmIniActions.Notify, E_AlmActionType.None},
            {E_AlarmIniActions.RemoveSoftT, E_AlmActionType.None},
            {E_AlarmIniActions.RemoveSoftAnodeT, E_AlmActionType.None},
            {E_AlarmIniActions.RemoveSoftCathodeT, E_AlmActionType.None},
            {E_AlarmIniActions.EnterStandby, E_AlmActionType.EnterStandby},
            {E_AlarmIniActions.EnterStandby_FuelOff, E_AlmActionType.EnterStandbyZ},
        };

        /// <summary>
        /// Configured action per alarm type, read by CalcAlmSet and DoCalcAlarms. The digital loop
        /// looks up (E_AlmSetType)i for i from 0 to 7, so each of those values needs an entry or
        /// the lookup throws.
        /// </summary>
        public Dictionary<E_AlmSetType, E_AlarmIniActions> AlmStateDict = new()
        {
            { E_AlmSetType.EStop, E_AlarmIniActions.RemoveLF },
            { E_AlmSetType.N2Pressure, E_AlarmIniActions.RemoveLF },
            { E_AlmSetType.CathodePressure, E_AlarmIniActions.RemoveLF },
            { E_AlmSetType.AnodePressure, E_AlarmIniActions.RemoveLF },
            { E_AlmSetType.LoadTemperature, E_AlarmIniActions.RemoveL },
            { E_AlmSetType.Aux1, E_AlarmIniActions.None },
            { E_AlmSetType.Aux2, E_AlarmIniActions.None },
            { E_AlmSetType.Aux3, E_AlarmIniActions.None },
            { E_AlmSetType.UnderVoltage, E_AlarmIniActions.RemoveLF },
            { E_AlmSetType.OverCurrent, E_AlarmIniActions.RemoveLF },
            { E_AlmSetType.OverPower, E_AlarmIniActions.RemoveLF },
            { E_AlmSetType.CellTemperature, E_AlarmIniActions.RemoveLF },
            { E_AlmSetType.HostComms, E_AlarmIniActions.RemoveLF },
        };
        public Dictionary<E_AlmSetType, bool> AlmStatePolarityPos = new()
        {
            { E_AlmSetType.EStop, false },
            { E_AlmSetType.N2Pressure, false },
            { E_AlmSetType.CathodePressure, false },
            { E_AlmSetType.AnodePressure, false },
            { E_AlmSetType.LoadTemperature, false },
            { E_AlmSetType.Aux1, false },
            { E_AlmSetType.Aux2, false },
            { E_AlmSetType.Aux3, false },
            { E_AlmSetType.UnderVoltage, false },
            { E_AlmSetType.OverCurrent, false },
            { E_AlmSetType.OverPower, false },
            { E_AlmSetType.CellTemperature, false },
            { E_AlmSetType.HostComms, false },
        };

        /// <summary>
        /// Chains AlmStateDict and AlarmtoAlmDict. For EStop with its default RemoveLF, the result
        /// is "ALMSET S " followed by the character whose code is the numeric value of
        /// E_AlmActionType.RemoveLF, because the enum is cast straight to char.
        /// </summary>
        public string CalcAlmSet(E_AlmSetType alarmsType)
        {
            char strE;
            E_AlarmIniActions strE1 = AlmStateDict[alarmsType];
            E_AlmActionType type = AlarmtoAlmDict[strE1];
            strE = (char)type;
            return ("ALMSET " + AlmSetDict[alarmsType] + " " + strE);
        }


        /// <summary>
        /// Always sends the fixed action letter N and ignores AlmStateDict, for example "ALMSET T
        /// N" for CellTemperature.
        /// </summary>
        public static string ClearAlmSet(E_AlmSetType alarmsType)
        {
            return "ALMSET " + AlmSetDict[alarmsType] + " N";
        }

        /// <summary>
        /// Indices into FirmwareAlarmLimit: OverI is 0 and so reflects RawAlarm bit 256, and the
        /// indices run up to HostComms at 4, which reflects bit 4096.
        /// </summary>
        public enum E_AlarmArrayA { OverI, UnderV, OverP, CellTMP, HostComms }

        /// <summary>
        /// Each value is 1 shifted left by the matching E_AlarmArrayA index.
        /// </summary>
        [Flags]
        public enum E_AlarmAnalogs : int { OverI = 1, UnderV = 2, OverP = 4, CellTMP = 8, HostComms = 16 }

        /// <summary>
        /// DiffAlarmControl holds this pass's digital input states, OldAlarmControl holds the
        /// previous pass's states for Notify edge detection, and FirmwareAlarmLimit holds the
        /// firmware limit bits.
        /// </summary>
        readonly bool[] DiffAlarmControl = new bool[16];
        readonly bool[] OldAlarmControl = new bool[16];
        readonly bool[] FirmwareAlarmLimit = new bool[16];

        public bool TempRamp = false;
        public bool TempSetback = false;
        /// <summary>
        /// On the setback path of AlarmSetTempA, true makes it turn channels off one by one and
        /// skip those with AlarmsShutOffTemp set, instead of turning all of them off.
        /// </summary>
        public bool TempSeparate = false;
        /// <summary>
        /// Turns temperature setpoints off on one of three paths: forced (every channel), setback
        /// with TempSeparate (per channel with per-channel flags), or setback alone (every
        /// channel). The loops index TMPArray from 0 to 19, so it must hold at least 20 entries.
        /// </summary>
        void AlarmSetTempA(bool AAlarmForced, bool AAlarmForcedHardware, E_AlarmDigitals AAlarmDigital, E_AlarmSources AAlarmCell)
        {
            if (AAlarmForced)
            {
                for (int i = 0; i < 20; i++)
                {
                    if (l.lc.TMPArray[i].SetPointIsOn)
                    {
                        AlarmType |= E_AlarmActions.TempRemoved;
                        AlarmDigital |= AAlarmDigital;
                        AlarmCell |= AAlarmCell;
                        l.ls.ChangeTMP = true;
                        // Hardware-forced removals set ChangeTMPDelay 5 seconds ahead; other
                        // forced removals set it to DateTime.MinValue.
                        ChangeTMPDelay = AAlarmForcedHardware ? DateTime.UtcNow.AddSeconds(5) : DateTime.MinValue;
                        l.lc.TMPArray[i].SetPointIsOn = false;
                    }
                }
                return;
            }
            // An unforced call does nothing unless l.la.TempSetback is true.
            if (l.la.TempSetback)
            {
                if (TempSeparate)
                {
                    for (int i = 0; i < 20; i++)
                    {
                        PLCControllerClass tmp = l.lc.TMPArray[i];
                        if (tmp.SetPointIsOn && !tmp.AlarmsShutOffTemp)
                        {
                            switch (i)
                            {
                                case 0: AlarmType |= E_AlarmActions.TempRemovedCell; break;
                                case 1: AlarmType |= E_AlarmActions.TempRemovedAnode; break;
                                case 2: AlarmType |= E_AlarmActions.TempRemovedCathode; break;
                                case 3: AlarmType |= E_AlarmActions.TempRemovedAux; break;
                                // Channels above 3 are still switched off, but TempRemovedOther is
                                // added only when FollowChannel is 0 or more.
                                default: if (tmp.FollowChannel >= 0) AlarmType |= E_AlarmActions.TempRemovedOther; break;
                            }

                            AlarmDigital |= AAlarmDigital;
                            AlarmCell |= AAlarmCell;
                            l.ls.ChangeTMP = true;
                            ChangeTMPDelay = DateTime.MinValue;
                            tmp.SetPointIsOn = false;
                        }
                    }
                    return;
                }
                // Without TempSeparate, every lit channel goes off, the flag is the general
                // TempRemoved, and the delay is always 5 seconds.
                for (int i = 0; i < 20; i++)
                {
                    PLCControllerClass tmp = l.lc.TMPArray[i];
                    if (tmp.SetPointIsOn)
                    {
                        AlarmType |= E_AlarmActions.TempRemoved;
                        AlarmDigital |= AAlarmDigital;
                        AlarmCell |= AAlarmCell;
                        l.ls.ChangeTMP = true;
                        ChangeTMPDelay = DateTime.UtcNow.AddSeconds(5);
                        tmp.SetPointIsOn = false;
                    }
                }
            }
        }

        /// <summary>
        /// Set by the temperature removal paths either to UtcNow plus 5 seconds or to
        /// DateTime.MinValue; nothing in this class reads it.
        /// </summary>
        public DateTime ChangeTMPDelay = DateTime.MinValue;
        /// <summary>
        /// Removes the load if it is on. Because this clears IsLoadOn, only the first caller in a
        /// pass records its bits; later calls, and later steps gated on IsLoadOn, do nothing.
        /// </summary>
        void AlarmVoltGetCurrentE(E_AlarmDigitals AAlarmDigital, E_AlarmSources AAlarmCell)
        {
            if (l.ls.IsLoadOn)
            {
                l.ls.ChangeLoadMode = true;
                l.ls.IsLoadOn = false;
                AlarmDigital |= AAlarmDigital;
                AlarmCell |= AAlarmCell;
                AlarmType |= E_AlarmActions.LoadRemoved;
            }
        }

        /// <summary>
        /// The check reads PrevIsGasOn but the method clears IsGasOn, so the call leaves its own
        /// condition unchanged. While PrevIsGasOn is true, every call in a pass raises
        /// ChangeGasMode and adds its bits.
        /// </summary>
        void AlarmGetVoltCurrentI(E_AlarmDigitals AAlarmDigital, E_AlarmSources AAlarmCell)
        {
            if (l.ls.PrevIsGasOn)
            {
                l.lg.ChangeGasMode = true;
                l.ls.IsGasOn = false;
                AlarmDigital |= AAlarmDigital;
                AlarmCell |= AAlarmCell;
                AlarmType |= E_AlarmActions.GasRemoved;
            }
        }

        void AlarmCurrentGetPS(E_AlarmDigitals AAlarmDigital, E_AlarmSources AAlarmCell)
        {
            if (l.ls.IsPressureOn)
            {
                // The source test is an equality, so a source value that combines BackPressure
                // with other bits does not match; callers passing 0 rely on AlarmPressureReduce
                // alone.
                if (l.lc.AlarmPressureReduce || AAlarmCell == E_AlarmSources.BackPressure)
                {
                    // Both temperatures must be below 95. For example, anode 96 and cathode 80
                    // leave pressure on with nothing recorded, and the test repeats on the next
                    // call.
                    if (l.ls.InstPoint.AnodeTemp < 95 && l.ls.InstPoint.CathodeTemp < 95)
                    {
                        l.lg.Pressure.ChangePressure = true;
                        l.ls.IsPressureOn = false;
                        AlarmDigital |= AAlarmDigital;
                        AlarmCell |= AAlarmCell;
                        AlarmType |= E_AlarmActions.PressureRemoved;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the control value one step toward lower load. Current and power drop 5%, for
        /// example 10.0 becomes 9.5. Voltage modes rise by 0.01 per cell, for example 20 cells add
        /// 0.2, capped at RateMaxE. LoadE drops 0.01, floored at 0. Nothing happens in impedance
        /// mode, or if the load is off, the potentiostat is locked or the PS relay is on.
        /// </summary>
        void ReduceControlA(E_AlarmDigitals AAlarmDigital, E_AlarmSources AAlarmCell)
        {
            if (l.ls.IsLoadOn && !l.ls.IsPstatLocked && !l.ls.IsPSRelayOn)
            {
                switch (l.ls.ControlMode)
                {
                    case E_ControlMode.Current:
                        l.ls.ControlValue *= 0.95;
                        break;
                    case E_ControlMode.Voltage:
                    case E_ControlMode.VoltageIR:
                        double cv = l.ls.ControlValue + 0.01 * l.ls.CellStackNo;
                        if (cv > l.lc.RateMaxE) l.ls.ControlValue = l.lc.RateMaxE;
                        else l.ls.ControlValue = cv;

                        break;
                    case E_ControlMode.Power:
                        l.ls.ControlValue *= 0.95;
                        break;
                    case E_ControlMode.LoadE:
                        l.ls.ControlValue -= 0.01;
                        if (l.ls.ControlValue < 0.0) l.ls.ControlValue = 0.0;

                        break;
                    case E_ControlMode.Impedance:
                        return;
                    default:
                        // An unknown mode throws. When reached through CheckLimits or a ReduceL
                        // action, the exception leaves DoCalcAlarms.
                        throw new Exception("unexpected control mode");
                }
                // Flags are raised only after a value was changed, so Impedance mode records no
                // bits.
                l.ls.ChangeControlValue = true;
                AlarmDigital |= AAlarmDigital;
                AlarmCell |= AAlarmCell;
                AlarmType |= E_AlarmActions.LoadReduced;
            }
        }

        /// <summary>
        /// Compares the instantaneous reading with the cell limits for the active mode. If any
        /// limit is exceeded, it reduces the load one step with the exceeded limits as source bits
        /// and no digital bits. Current mode checks MinE and MaxP, the voltage modes check MaxI and
        /// MaxP, Power checks MinE and MaxI, and LoadE checks all three.
        /// </summary>
        void CheckLimits()
        {
            if (!l.ls.IsLoadOn || l.ls.IsPstatLocked) return;
            (double Voltage, double Current) = l.ls.InstPoint;

            IMessages.MsgSetCellLimits lim = l.ls.CellLimits;
            E_AlarmSources tmpLoadAlarmCellLimit = 0;
            switch (l.ls.ControlMode)
            {
                case E_ControlMode.Current:
                    if (Current < lim.MinE) tmpLoadAlarmCellLimit |= E_AlarmSources.MinE;
                    // For example, 2 at 10 gives a product of 20, which exceeds a MaxP of 15 and
                    // adds MaxP.
                    if ((Voltage * Current) > lim.MaxP)
                    {
                        tmpLoadAlarmCellLimit |= E_AlarmSources.MaxP;
                    }
                    break;
                case E_ControlMode.Voltage:
                case E_ControlMode.VoltageIR:
                    if (Voltage > lim.MaxI) tmpLoadAlarmCellLimit |= E_AlarmSources.MaxI;
                    if ((Voltage * Current) > lim.MaxP)
                    {
                        tmpLoadAlarmCellLimit |= E_AlarmSources.MaxP;
                    }
                    break;
                case E_ControlMode.Power:
                    if (Current < lim.MinE) tmpLoadAlarmCellLimit |= E_AlarmSources.MinE;
                    if (Voltage > lim.MaxI) tmpLoadAlarmCellLimit |= E_AlarmSources.MaxI;
                    break;
                case E_ControlMode.LoadE:
                    if (Current < lim.MinE) tmpLoadAlarmCellLimit |= E_AlarmSources.MinE;
                    if (Voltage > lim.MaxI) tmpLoadAlarmCellLimit |= E_AlarmSources.MaxI;
                    if ((Voltage * Current) > lim.MaxP)
                    {
                        tmpLoadAlarmCellLimit |= E_AlarmSources.MaxP;
                    }
                    break;
                case E_ControlMode.Impedance:
                    return;
                default:
                    throw new Exception("unexpected control mode");
            }
            if (tmpLoadAlarmCellLimit != 0)
            {
                Trace.WriteLine($"Load limits: load reduced -> {tmpLoadAlarmCellLimit}");
                // Each call reduces by a single step, so a limit held over many passes keeps
                // reducing the value, for example current 10, then 9.5, then 9.025.
                ReduceControlA(0, tmpLoadAlarmCellLimit);
            }
        }

        /// <summary>
        /// Runs one alarm pass, and the order of steps matters. Removing the load clears IsLoadOn,
        /// so whichever step removes it first gets its bits recorded, and the later load-gated
        /// blocks and CheckLimits skip.
        /// </summary>
        public void DoCalcAlarms()
        {
            do
            {
                // Entry i of each table feeds index i. For example, RawAlarm 0x0820 sets
                // DiffAlarmControl[1] from bit 32 and FirmwareAlarmLimit[3] from bit 2048, which
                // is the CellTMP index.
                int[] bits = [1, 32, 64, 128, 2, 16, 8, 4];//digital
                int[] bitsA = [256, 512, 1024, 2048, 4096, 8192, 16384, 32768];//analog
                for (int i = 0; i < 8; i++)
                {
                    DiffAlarmControl[i] = (RawAlarm & (bits[i])) != 0;
                    FirmwareAlarmLimit[i] = (RawAlarm & (bitsA[i])) != 0;
                }

                for (int i = 0; i < 8; i++)
                {
                    if (DiffAlarmControl[i])
                    {
                        var action = AlmStateDict[(E_AlmSetType)i];
                        // The reported digital bit follows the index, not the raw bit: input 1,
                        // read from raw bit 32, is recorded as 2.
                        var digiAlarm = (E_AlarmDigitals)(1 << i);
                        switch (action)
                        {
                            case E_AlarmIniActions.None:
                                break;
                            case E_AlarmIniActions.RemoveL:
                                AlarmVoltGetCurrentE(digiAlarm, 0);
                                break;
                            case E_AlarmIniActions.RemoveLF:
                                AlarmVoltGetCurrentE(digiAlarm, 0);
                                AlarmGetVoltCurrentI(digiAlarm, 0);
                                AlarmCurrentGetPS(digiAlarm, 0);
                                break;
                            case E_AlarmIniActions.ReduceL:
                                ReduceControlA(digiAlarm, 0);
                                break;
                            case E_AlarmIniActions.RemoveLFT:
                                AlarmVoltGetCurrentE(digiAlarm, 0);
                                AlarmGetVoltCurrentI(digiAlarm, 0);
                                AlarmCurrentGetPS(digiAlarm, 0);
                                // Forces every temperature setpoint off with the 5 second hardware
                                // delay.
                                AlarmSetTempA(true, true, digiAlarm, 0);
                                break;
                            case E_AlarmIniActions.RemoveL_RemoveSoftT:
                                AlarmVoltGetCurrentE(digiAlarm, 0);
                                // Unforced, so the temperature part only acts when setback is
                                // enabled.
                                AlarmSetTempA(false, false, digiAlarm, 0);
                                break;
                            case E_AlarmIniActions.Notify:
                                // Because this sits inside the active-input branch, Notify fires
                                // only on the pass an input turns on, not while it stays on.
                                if (OldAlarmControl[i] != DiffAlarmControl[i])
                                {
                                    AlarmDigital |= digiAlarm;
                                    AlarmType |= E_AlarmActions.Notify;
                                }
                                break;
                            // Turns off channels 1 and 2, each only if its setpoint is on.
                            case E_AlarmIniActions.RemoveSoftT:
                                if (l.lc.TMPArray[1].SetPointIsOn)
                                {
                                    AlarmDigital |= digiAlarm;
                                    l.ls.ChangeTMP = true;
                                    ChangeTMPDelay = DateTime.MinValue;
                                    l.lc.TMPArray[1].SetPointIsOn = false;
                                    AlarmType |= E_AlarmActions.TempRemovedAnode;
                                }
                                if (l.lc.TMPArray[2].SetPointIsOn)
                                {
                                    AlarmDigital |= digiAlarm;
                                    l.ls.ChangeTMP = true;
                                    ChangeTMPDelay = DateTime.MinValue;
                                    l.lc.TMPArray[2].SetPointIsOn = false;
                                    AlarmType |= E_AlarmActions.TempRemovedCathode;
                                }
                                break;
                            case E_AlarmIniActions.RemoveSoftAnodeT:
                                if (l.lc.TMPArray[1].SetPointIsOn)
                                {
                                    AlarmDigital |= digiAlarm;
                                    l.ls.ChangeTMP = true;
                                    ChangeTMPDelay = DateTime.MinValue;
                                    l.lc.TMPArray[1].SetPointIsOn = false;
                                    AlarmType |= E_AlarmActions.TempRemovedAnode;
                                }
                                break;
                            case E_AlarmIniActions.RemoveSoftCathodeT:
                                if (l.lc.TMPArray[2].SetPointIsOn)
                                {
                                    AlarmDigital |= digiAlarm;
                                    l.ls.ChangeTMP = true;
                                    ChangeTMPDelay = DateTime.MinValue;
                                    l.lc.TMPArray[2].SetPointIsOn = false;
                                    AlarmType |= E_AlarmActions.TempRemovedCathode;
                                }
                                break;
                            case E_AlarmIniActions.EnterStandby:
                                break;
                            case E_AlarmIniActions.EnterStandby_FuelOff:
                                break;
                        }
                    }
                    // Updated for every input, active or not, so an input that clears re-arms
                    // Notify.
                    OldAlarmControl[i] = DiffAlarmControl[i];
                }

                //firmware alarms
                E_AlarmSources TmpCell = 0;
                // The firmware cell temperature bit counts only if CellTemperature is not
                // configured as None; the per-channel limit and watchdog flags below count
                // regardless of configuration.
                if (FirmwareAlarmLimit[(int)E_AlarmArrayA.CellTMP])
                {
                    if (AlmStateDict[E_AlmSetType.CellTemperature] != E_AlarmIniActions.None)
                    {
                        TmpCell |= E_AlarmSources.ShutDownCellTMP;
                        if (l.lc.TMPArray[0].SetPointIsOn)
                        {
                            Trace.WriteLine($"Firmware Cell Temperature Alarm: {l.lc.TMPArray[0].AlarmMinTMP} {l.lc.TMPArray[0].AlarmMaxTMP}");
                        }
                    }      
                }
                if (l.lc.TMPArray[0].IsLimitAlarm)
                {
                    TmpCell |= E_AlarmSources.ShutDownCellTMP;
                    Trace.WriteLine($"OLE Cell Temperature Alarm: {l.lc.TMPArray[0].AlarmMinTMP} {l.lc.TMPArray[0].AlarmMaxTMP}");
                }
                if (l.lc.TMPArray[1].IsLimitAlarm) TmpCell |= E_AlarmSources.ShutdownAnodeTMP;
                if (l.lc.TMPArray[2].IsLimitAlarm) TmpCell |= E_AlarmSources.ShutdownCathodeTMP;
                if (l.lc.TMPArray[3].IsLimitAlarm) TmpCell |= E_AlarmSources.ShutdownAuxTMP;

                if (l.lc.TMPArray[0].IsWatchdogAlarm)
                {
                    TmpCell |= E_AlarmSources.ShutDownCellTMP | E_AlarmSources.WatchdogTMP;
                    Trace.WriteLine($"OLE Cell Watchdog Temperature Alarm: {l.lc.TMPArray[0].AlarmMinTMP} {l.lc.TMPArray[0].AlarmMaxTMP}");
                }
                if (l.lc.TMPArray[1].IsWatchdogAlarm) TmpCell |= E_AlarmSources.ShutdownAnodeTMP | E_AlarmSources.WatchdogTMP;
                if (l.lc.TMPArray[2].IsWatchdogAlarm) TmpCell |= E_AlarmSources.ShutdownCathodeTMP | E_AlarmSources.WatchdogTMP;
                if (l.lc.TMPArray[3].IsWatchdogAlarm) TmpCell |= E_AlarmSources.ShutdownAuxTMP | E_AlarmSources.WatchdogTMP;
                if ((l.lc.TMPArray[0].SetPointIsOn) && (TmpCell & E_AlarmSources.ShutDownCellTMP) != 0)
                {
                    Trace.WriteLine($"Any Cell Temperature Alarm: {l.lc.TMPArray[0].AlarmMinTMP} {l.lc.TMPArray[0].AlarmMaxTMP}");
                }
                // Any temperature source removes load and gas and forces all setpoints off without
                // the hardware delay. It then tries pressure last, which still needs
                // AlarmPressureReduce and both temperatures under 95.
                if (TmpCell != 0)
                {
                    AlarmVoltGetCurrentE((E_AlarmDigitals)0, TmpCell);
                    AlarmGetVoltCurrentI((E_AlarmDigitals)0, TmpCell);
                    AlarmSetTempA(true, false, (E_AlarmDigitals)0, TmpCell);
                    AlarmCurrentGetPS((E_AlarmDigitals)0, TmpCell);
                }

                // Gated on IsLoadOn, which the first of these three blocks to run clears. So in
                // one pass only the first of OverI, UnderV and OverP is acted on and recorded, and
                // none is if the load was already removed above.
                if (FirmwareAlarmLimit[(int)E_AlarmArrayA.OverI] && l.ls.IsLoadOn)
                {
                    AlarmVoltGetCurrentE((E_AlarmDigitals)0, E_AlarmSources.ShutDownI);
                    AlarmGetVoltCurrentI((E_AlarmDigitals)0, E_AlarmSources.ShutDownI);
                    AlarmSetTempA(false, false, (E_AlarmDigitals)0, E_AlarmSources.ShutDownI);
                    AlarmCurrentGetPS((E_AlarmDigitals)0, E_AlarmSources.ShutDownI);
                }
                if (FirmwareAlarmLimit[(int)E_AlarmArrayA.UnderV] && l.ls.IsLoadOn)
                {
                    AlarmVoltGetCurrentE((E_AlarmDigitals)0, E_AlarmSources.ShutDownE);
                    AlarmGetVoltCurrentI((E_AlarmDigitals)0, E_AlarmSources.ShutDownE);
                    AlarmSetTempA(false, false, (E_AlarmDigitals)0, E_AlarmSources.ShutDownE);
                    AlarmCurrentGetPS((E_AlarmDigitals)0, E_AlarmSources.ShutDownE);
                }
                if (FirmwareAlarmLimit[(int)E_AlarmArrayA.OverP] && l.ls.IsLoadOn)
                {
                    AlarmVoltGetCurrentE((E_AlarmDigitals)0, E_AlarmSources.ShutDownP);
                    AlarmGetVoltCurrentI((E_AlarmDigitals)0, E_AlarmSources.ShutDownP);

                    AlarmSetTempA(false, false, (E_AlarmDigitals)0, E_AlarmSources.ShutDownP);
                    AlarmCurrentGetPS((E_AlarmDigitals)0, E_AlarmSources.ShutDownP);
                }
                // Not gated on the load, and forces temperature setpoints off with the 5 second
                // hardware delay.
                if (FirmwareAlarmLimit[(int)E_AlarmArrayA.HostComms])
                {
                    AlarmVoltGetCurrentE((E_AlarmDigitals)0, E_AlarmSources.Gpib);
                    AlarmGetVoltCurrentI((E_AlarmDigitals)0, E_AlarmSources.Gpib);
                    AlarmSetTempA(true, true, (E_AlarmDigitals)0, E_AlarmSources.Gpib);
                    AlarmCurrentGetPS((E_AlarmDigitals)0, E_AlarmSources.Gpib);
                }

                PressureClass pm = l.lg.Pressure;
                if (l.ls.IsPressureOn)
                {
                    bool overpres = false;
                    if ((l.ls.InstPoint.AnodePressure > pm.MaxPressure) ||
                        (l.ls.InstPoint.CathodePressure > pm.MaxPressure))
                    {
                        overpres = true;
                        Trace.WriteLine($"Max Pressure Alarm: {pm.MinPressure} {pm.MaxPressure}");
                    }
                    // The two minimum checks apply only while PressureUpState is 0 and their own
                    // limit is above 0.
                    if ((pm.PressureUpState == 0) && pm.MinPressure > 0.0)
                        if ((l.ls.InstPoint.AnodePressure < pm.MinPressure) ||
                            (l.ls.InstPoint.CathodePressure < pm.MinPressure))
                        {
                            overpres = true;
                            Trace.WriteLine($"Min Pressure Alarm: {pm.MinPressure} {pm.MaxPressure}");
                        }
                    if (Math.Abs(l.ls.InstPoint.AnodePressure - l.ls.InstPoint.CathodePressure) > pm.MaxDifferential)
                    {
                        overpres = true;
                        Trace.WriteLine($"Max Diff Pressure Alarm: {pm.MinPressure} {pm.MaxPressure}");
                    }
                    if ((pm.PressureUpState == 0) && (pm.MinDifferential > 0.0) &&
                         (Math.Abs(l.ls.InstPoint.AnodePressure - l.ls.InstPoint.CathodePressure) < pm.MinDifferential))
                    {
                        overpres = true;
                        Trace.WriteLine($"Min Diff Pressure Alarm: {pm.MinDifferential} {pm.MaxDifferential}");
                    }
                    // First detection records BackPressure with Notify and starts a 5 second
                    // timer. Later passes while the fault holds leave the timer alone, and any
                    // clean pass resets it. Example with a max of 3.0: anode 3.2 at t=0 notifies;
                    // still over at t=6, the shutdown below runs; had it cleared at t=3, the timer
                    // would have restarted.
                    if (overpres)
                    {
                        if (ChangePressureDelay == DateTime.MinValue)
                        {
                            AlarmCell |= E_AlarmSources.BackPressure;
                            AlarmType |= E_AlarmActions.Notify;
                            ChangePressureDelay = DateTime.UtcNow.AddSeconds(5);
                        }                           
                    }
                    else ChangePressureDelay = DateTime.MinValue;
                    // This cannot pass on the pass that started the timer, since the deadline is
                    // then 5 seconds ahead.
                    if (ChangePressureDelay != DateTime.MinValue && DateTime.UtcNow > ChangePressureDelay)
                    {
                        AlarmVoltGetCurrentE((E_AlarmDigitals)0, E_AlarmSources.BackPressure);
                        AlarmGetVoltCurrentI((E_AlarmDigitals)0, E_AlarmSources.BackPressure);
                        AlarmSetTempA(false, false, (E_AlarmDigitals)0, E_AlarmSources.BackPressure);
                        // With BackPressure as the exact source, pressure is removed even without
                        // AlarmPressureReduce, provided both temperatures are under 95.
                        AlarmCurrentGetPS((E_AlarmDigitals)0, E_AlarmSources.BackPressure);
                    }
                }
                else ChangePressureDelay = DateTime.MinValue;


                // Handles the external request like a digital input, with ExternalAlarmSource as
                // the source bits and no digital bits. Unlike the digital path, Notify fires on
                // every pass it is set, and RemoveLFT forces temperatures off without the hardware
                // delay.
                switch (ExternalAlarmType)
                {
                    case E_AlarmIniActions.None:
                        break;
                    case E_AlarmIniActions.RemoveL:
                        AlarmVoltGetCurrentE((E_AlarmDigitals)0, ExternalAlarmSource);
                        break;
                    case E_AlarmIniActions.RemoveLF:
                        AlarmVoltGetCurrentE((E_AlarmDigitals)0, ExternalAlarmSource);
                        AlarmGetVoltCurrentI((E_AlarmDigitals)0, ExternalAlarmSource);
                        AlarmCurrentGetPS((E_AlarmDigitals)0, ExternalAlarmSource);
                        break;
                    case E_AlarmIniActions.ReduceL:
                        ReduceControlA((E_AlarmDigitals)0, ExternalAlarmSource);
                        break;
                    case E_AlarmIniActions.RemoveLFT:
                        AlarmVoltGetCurrentE((E_AlarmDigitals)0, ExternalAlarmSource);
                        AlarmGetVoltCurrentI((E_AlarmDigitals)0, ExternalAlarmSource);
                        AlarmCurrentGetPS((E_AlarmDigitals)0, ExternalAlarmSource);
                        AlarmSetTempA(true, false, (E_AlarmDigitals)0, ExternalAlarmSource);
                        break;
                    case E_AlarmIniActions.RemoveL_RemoveSoftT:
                        AlarmVoltGetCurrentE((E_AlarmDigitals)0, ExternalAlarmSource);
                        AlarmSetTempA(false, false, (E_AlarmDigitals)0, ExternalAlarmSource);
                        break;
                    case E_AlarmIniActions.Notify:
                        AlarmCell |= ExternalAlarmSource;
                        AlarmType |= E_AlarmActions.Notify;
                        break;
                    case E_AlarmIniActions.RemoveSoftT:
                        if (l.lc.TMPArray[1].SetPointIsOn)
                        {
                            AlarmCell |= ExternalAlarmSource;
                            l.ls.ChangeTMP = true;
                            ChangeTMPDelay = DateTime.MinValue;
                            l.lc.TMPArray[1].SetPointIsOn = false;
                            AlarmType |= E_AlarmActions.TempRemovedAnode;
                        }
                        if (l.lc.TMPArray[2].SetPointIsOn)
                        {
                            AlarmCell |= ExternalAlarmSource;
                            l.ls.ChangeTMP = true;
                            ChangeTMPDelay = DateTime.MinValue;
                            l.lc.TMPArray[2].SetPointIsOn = false;
                            AlarmType |= E_AlarmActions.TempRemovedCathode;
                        }
                        break;
                    case E_AlarmIniActions.RemoveSoftAnodeT:
                        if (l.lc.TMPArray[1].SetPointIsOn)
                        {
                            AlarmCell |= ExternalAlarmSource;
                            l.ls.ChangeTMP = true;
                            ChangeTMPDelay = DateTime.MinValue;
                            l.lc.TMPArray[1].SetPointIsOn = false;
                            AlarmType |= E_AlarmActions.TempRemovedAnode;
                        }
                        break;
                    case E_AlarmIniActions.RemoveSoftCathodeT:
                        if (l.lc.TMPArray[2].SetPointIsOn)
                        {
                            AlarmCell |= ExternalAlarmSource;
                            l.ls.ChangeTMP = true;
                            ChangeTMPDelay = DateTime.MinValue;
                            l.lc.TMPArray[2].SetPointIsOn = false;
                            AlarmType |= E_AlarmActions.TempRemovedCathode;
                        }
                        break;
                }

                // Reset here so a request set between passes is acted on only once.
                ExternalAlarmSource = 0;
                ExternalAlarmType = E_AlarmIniActions.None;

                // Adds LoadLimit on the pass where the cable alarm, load on and ControlLoadE above
                // 9.5 first hold together. It is not added again until a pass where any of them
                // fails resets AntiFlicker_CAlarm.
                if (CableAlarm && l.ls.IsLoadOn && l.ls.ControlLoadE > 9.5)
                {
                    if (!AntiFlicker_CAlarm)
                    {
                        AlarmCell |= E_AlarmSources.LoadLimit;
                        AntiFlicker_CAlarm = true;
                    }
                }
                else AntiFlicker_CAlarm = false;
            } while (false);
            // Runs after every alarm step, so it returns early if any of them removed the load.
            CheckLimits();
        }

        /// <summary>
        /// True while the current cable alarm condition has already been reported.
        /// </summary>
        bool AntiFlicker_CAlarm = false;

        /// <summary>
        /// DateTime.MinValue means no pressure fault timer is running; any other value is the
        /// deadline after which the pressure shutdown runs.
        /// </summary>
        public DateTime ChangePressureDelay = DateTime.MinValue;
    }
}
