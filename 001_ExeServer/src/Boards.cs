/*
 * Manages loads and their worker threads, and sends the text and RS-485 commands that read and set
 * temperature controllers, a chiller on a serial port and SuperLogic modules. CreateLoad reads an
 * ini file, opens a LoadComms, stores the resulting Load890 in the static LoadsDict under its
 * serial and starts the worker thread. Other threads then reach a load by serial, either through
 * UniMsg or by queuing text with UniMsgAsync. Disconnect queues a terminate message, removes the
 * load and polls IsDisconnected until the worker reports it has stopped. Controller addresses 1 to
 * 9 are handled with load commands through lcomms, and addresses 10 and up with framed RS-485
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using NationalInstruments.NI4882;
using System.Net.Sockets;
using System.IO.Ports;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using HidSharp;
using System.Management;
using System.Linq;
using System.IO;
using JalteMex;
using static ExeServer.LoadShared;

namespace ExeServer
{
    public enum EnumMode
    {
        Load,
        Pstat,
    };
    /// <summary>
    /// Base class of Load890: the static helpers store Load890 objects in LoadsDict and reach its
    /// protected members. Each load owns one lcomms for the controller and module commands and one
    /// ChillerComPort for the chiller protocols. A derived class supplies the worker loop through
    /// Thread_DoWork.
    /// </summary>
    public class LoadBase
    {
        protected LoadShared lh;
        protected Pstat885 pstat;
        protected FRA880 fra = null;
        protected System.IO.Ports.SerialPort ChillerComPort;
        protected LoadComms lcomms = null;

        protected bool LogEnabled { get; set; }
        /// <summary>
        /// Disconnect reads this flag under DisconnectLock, so any code that sets it should hold
        /// the same lock.
        /// </summary>
        protected bool IsDisconnected = false;
        /// <summary>
        /// UniMsgAsync fills this queue from any thread without waiting for the worker; Disconnect
        /// delivers its terminate message through it.
        /// </summary>
        protected ConcurrentQueue<string> MsgAsyncQueue = new();
        protected object DisconnectLock = new();

        /// <summary>
        /// A thread to send commands and receive responses from the load
        /// </summary>
        protected Thread loadThread = null;

        /// <summary>
        /// Only a serial already in LoadsDict is handled. A fresh LoadComms is opened with board
        /// and address 0 and replaces the current one. If it cannot be opened, the old lcomms is
        /// kept but marked inactive, so DoBeep and similar calls do nothing.
        /// </summary>
        public static void ActivateDevice(int aSN)
        {
            if (!LoadsDict.TryGetValue(aSN, out Load890 Load))
                return;
            LoadComms lc = LoadComms.CreateLoadComms(aSN, 0, 0);
            if (lc == null)
            {
                MainWindowViewModel.LogErrorMessage($"ActivateDevice {aSN} failed to get device");
                Load.lcomms.IsActive = false;
                return;
            }
            Load.lcomms = lc;
            Load.lcomms.IsActive = true;
        }
        /// <summary>
        /// The load stays in LoadsDict with lcomms marked inactive, so a later ActivateDevice can
        /// attach a new connection under the same serial.
        /// </summary>
        public static void DeactivateDevice(int aSN)
        {
            if (!LoadsDict.TryGetValue(aSN, out Load890 Load))
                return;
            Load.lcomms.IsActive = false;
            // Drops the serial from LoadComms.WUH.DevDict.
            LoadComms.WUH.DevDict.Remove(aSN);
            return;
        }

        /// <summary>
        /// A serial that is not a whole number is ignored. The unit leaves PstatInUse, and if
        /// PstatDict knows it, it is marked unavailable.
        /// </summary>
        public static void DeactivatePstat(string aSN)
        {
            if (!int.TryParse(aSN, out int psn))
                return;
            Pstat885.PstatInUse.Remove(psn);
            if (Pstat885.PstatDict.TryGetValue(psn, out Pstat885 p))
                p.Available = false;
        }

        public static void ActivatePstat(string aSN)
        {
            if (!int.TryParse(aSN, out int psn))
                return;
            // Discover runs first so that a newly attached unit can be present in PstatDict before
            // the lookup below.
            Pstat885.Discover();
            // Available is set only when Add reports the serial as newly added; a serial already
            // in use leaves its entry untouched.
            if (Pstat885.PstatInUse.Add(psn))
                if (Pstat885.PstatDict.TryGetValue(psn, out Pstat885 p))
                    p.Available = true;
        }

        /// <summary>
        /// Does nothing while lcomms is inactive. The two branches format the command differently.
        /// </summary>
        protected void DoBeep(int Frequency)
        {
            if (!lcomms.IsActive) return;

            // HasG: the frequency is sent unpadded with duration 140, followed by a 30 ms pause
            // before returning.
            if (lh.lc.HasG)
            {
                lcomms.OutOk($"BEE {Frequency} 140");
                Thread.Sleep(30);
                return;
            }

            // Otherwise the frequency is zero-padded to four digits, so 440 gives "BEE 0440 100".
            string freqStr = $"{Frequency:D4}";
            lcomms.OutOk("BEE " + freqStr + " 100");
        }
        /// <summary>
        /// Chooses the read path by address: 0 means no controller and returns false, 10 or more
        /// goes to the external RS-485 read, and 1 to 9 to the internal READT read. The internal
        /// path indexes SetTChar with the address, so it must be in range.
        /// </summary>
        protected bool DoReadTemp(PLCControllerClass plc)
        {
            if (plc == null)
            {
                MainWindowViewModel.LogErrorMessage("PLCControllerClass is null");
                return false;
            }
            if (plc.Address == 0)
                return false;
            if (plc.Address >= 10)
                return DoReadTempExternal(plc);
            return DoReadTempInternal(plc);
        }
        /// <summary>
        /// Same address rules as DoReadTemp, but this reads the controller's decimal-place setting
        /// into plc.Decimal instead of a temperature.
        /// </summary>
        protected bool DoReadTempDecimal(PLCControllerClass plc)
        {
            if (plc == null)
            {
                MainWindowViewModel.LogErrorMessage("PLCControllerClass is null");
                return false;
            }
            if (plc.Address == 0)
                return false;
            if (plc.Address >= 10)
                return DoReadTempExternalDecimal(plc);
            return DoReadTempInternalDecimal(plc);
        }
        /// <summary>
        /// Sends READT for the controller letter and requires a reply of at least 2 characters on
        /// HasG loads, or at least 5 otherwise. The reply is parsed with the current plc.Value as
        /// the default. Decimal is not applied here, only ReadScale and ReadOffset.
        /// </summary>
        private bool DoReadTempInternal(PLCControllerClass plc)
        {
            string outstr = $"READT {PLCControllerClass.SetTChar[plc.Address]}";
            string instr = lcomms.OutIn(outstr);
            double temp;
            if (lh.lc.HasG)
            {
                if (instr.Length >= 2)
                {
                    temp = UTILS.ParseOrDef(instr, plc.Value);
                }
                else
                {
                    MainWindowViewModel.LogErrorMessage("DoReadTempInternal " + outstr + " " + instr);
                    return false;
                }
            }
            else
            {
                if (instr.Length >= 5)
                {
                    temp = UTILS.ParseOrDef(instr, plc.Value);
                }
                else
                {
                    MainWindowViewModel.LogErrorMessage("DoReadTempInternal " + outstr + " " + instr);
                    return false;
                }
            }

            // Example: a reply of 250 with ReadScale 0.1 and ReadOffset 0 gives 25.0.
            temp = temp * plc.ReadScale + plc.ReadOffset;

            // A result at or below TempLimitMin is rejected. plc.Value keeps its old reading and
            // false is returned.
            if (temp > lh.lc.TempLimitMin)
            {
                plc.Value = temp;
                MainWindowViewModel.DbgMsgIf($"DoReadTempInternal {plc.Address} {plc.Value}");
                return true;
            }
            MainWindowViewModel.LogErrorMessage($"DoReadTempInternal Invalid Temp {outstr} {instr} {temp} {lh.lc.TempLimitMin}");
            return false;
        }
        /// <summary>
        /// A reply containing "-999" is retried once before giving up. plc.Decimal becomes 1 when
        /// the reply has a decimal point and 0 otherwise. A reply shorter than the length limit
        /// leaves Decimal unchanged but still returns true.
        /// </summary>
        private bool DoReadTempInternalDecimal(PLCControllerClass plc)
        {
            string outstr = $"READT {PLCControllerClass.SetTChar[plc.Address]}";
            string instr = lcomms.OutIn(outstr);
            if (instr.Contains("-999"))
            {
                MainWindowViewModel.LogErrorMessage("DoReadTempInternalDecimal " + outstr + " " + instr);
                instr = lcomms.OutIn(outstr);
            }
            if (instr.Contains("-999"))
            {
                MainWindowViewModel.LogErrorMessage("DoReadTempInternalDecimal " + outstr + " " + instr);
                return false;
            }
            if (lh.lc.HasG)
            {
                // HasG loads accept a 2-character reply, and on HasTMPRamp loads a PRT command
                // follows the read. That command's reply is not checked.
                if (instr.Length >= 2)
                    plc.Decimal = instr.Contains('.') ? 1 : 0;
                if (lh.lc.HasTMPRamp)
                    lcomms.OutOk($"PRT {PLCControllerClass.SetTChar[plc.Address]} 9998 -1");
                return true;
            }
            if (instr.Length >= 5)
                plc.Decimal = instr.Contains('.') ? 1 : 0;
            return true;
        }
        /// <summary>
        /// Sends a framed RS-485 request built from the two-digit address followed by "00". The
        /// reply must be at least 12 characters and free of "-999". Characters 8 to 11 hold the
        /// magnitude, and bit 0 of character 7 gives the sign.
        /// </summary>
        private bool DoReadTempExternal(PLCControllerClass plc)
        {
            // Example: address 12 gives "1200", which LoveControllerToByte turns into the bytes
            // sent.
            string txt = $"{plc.Address:D2}00";
            byte[] outbytes = LoadComms.LoveControllerToByte(txt);

            string instr = lcomms.OutIn485(outbytes);
            if (instr.Contains("-999"))
            {
                MainWindowViewModel.LogErrorMessage("DoReadTempExternal " + txt + " " + instr);
                return false;
            }
            if (instr.Length < 12)
            {
                MainWindowViewModel.LogErrorMessage("DoReadTempExternal Length " + txt + " " + instr);
                return false;
            }
            double temp = UTILS.ParseOrDef(instr.Substring(8, 4), plc.Value);
            // The bit is tested on the character code, so '1' (0x31) makes the reading negative
            // and '0' (0x30) leaves it positive.
            if ((instr[7] & 0x01) == 0x01)
                temp = -temp;

            // Only in Auto mode is the raw integer divided by 10 to the power Decimal, for Decimal
            // 1 to 4. Any other Decimal leaves it whole, so "0250" with Decimal 1 becomes 25.0.
            if (plc.ReadMode == E_PLCReadMode.Auto)
            {
                switch (plc.Decimal)
                {
                    case 1:
                        temp /= 10.0;
                        break;
                    case 2:
                        temp /= 100.0;
                        break;
                    case 3:
                        temp /= 1000.0;
                        break;
                    case 4:
                        temp /= 10000.0;
                        break;
                }
            }
            // Scale and offset are applied in every mode, after any decimal division.
            temp = temp * plc.ReadScale + plc.ReadOffset;
            // Only Auto mode enforces TempLimitMin. Other read modes store the scaled value
            // unconditionally and return true.
            if (plc.ReadMode == E_PLCReadMode.Auto)
            {
                if (temp > lh.lc.TempLimitMin)
                {
                    plc.Value = temp;
                    MainWindowViewModel.DbgMsgIf($"DoReadTempExternal {plc.Address} {plc.Value}");
                    return true;
                }
                MainWindowViewModel.LogErrorMessage($"DoReadTempInternal Invalid Temp {txt} {instr} {temp} {lh.lc.TempLimitMin}");
                return false;
            }
            plc.Value = temp;
            MainWindowViewModel.DbgMsgIf($"DoReadTempExternal {plc.Address} {plc.Value}");
            return true; ;
        }
        /// <summary>
        /// Love76000 controllers return false without sending anything. Other models are asked with
        /// address plus "0100", with up to three attempts while the reply contains "-999".
        /// </summary>
        private bool DoReadTempExternalDecimal(PLCControllerClass plc)
        {
            if (plc.Model == E_PLCModel.Love76000)
                return false;
            string txt = $"{plc.Address:D2}0100";
            byte[] outbytes = LoadComms.LoveControllerToByte(txt);

            string instr = lcomms.OutIn485(outbytes);
            if (instr.Contains("-999"))
                instr = lcomms.OutIn485(outbytes);
            if (instr.Contains("-999"))
                instr = lcomms.OutIn485(outbytes);
            if (instr.Contains("-999"))
            {
                MainWindowViewModel.LogErrorMessage("DoReadExternalDecimal " + txt + " " + instr);
                return false;
            }
            if (instr.Length < 12)
            {
                MainWindowViewModel.LogErrorMessage("DoReadExternalDecimal Length " + txt + " " + instr);
                return false;
            }
            // Only bits 0 and 1 of the digit at position 4 are used: 1 gives Decimal 1, 2 gives 2,
            // 3 gives 3, and 0 gives 0. Higher bits are ignored, so 5 (binary 101) gives 1.
            int dec = UTILS.ParseOrDef(instr.Substring(4, 1), 0);
            bool bit0 = (dec & 0x01) != 0x00;
            bool bit1 = (dec >> 1 & 0x01) != 0x00;
            plc.Decimal = 0;
            if (bit0 && !bit1)
                plc.Decimal = 1;
            if (!bit0 && bit1)
                plc.Decimal = 2;
            if (bit0 && bit1)
                plc.Decimal = 3;
            return true;
        }
        /// <summary>
        /// Writes a setpoint. When plc is TMPArray[0] and a chiller port is configured, the chiller
        /// is switched on or off according to SetPointIsOn instead. That is the AC200 protocol for
        /// ChillerType AC200 and the Huber protocol for anything else. The chiller call's own
        /// result is not passed back. Otherwise the usual address rules apply, and external
        /// controllers go through lcomms.DoSetTempExternal.
        /// </summary>
        public bool DoSetTemp(PLCControllerClass plc)
        {
            if (plc == null)
            {
                MainWindowViewModel.LogErrorMessage("PLCControllerClass is null");
                return false;
            }
            // Compares by reference, so only the exact first TMPArray object takes the chiller
            // path.
            if (plc == lh.lc.TMPArray[0] && lh.lc.ChillerPort > 0)
            {
                if (lh.lc.ChillerType == E_ChillerType.AC200)
                {
                    DoSetAC200OnOff(plc.SetPointIsOn ? 1 : 0);
                    return true;
                }
                DoSetHuber240OnOff(plc.SetPointIsOn ? 1 : 0);
                return true;
            }
            if (plc.Address == 0)
                return false;
            if (plc.Address >= 10)
                return lcomms.DoSetTempExternal(plc);
            return DoSetTempInternal(plc);
        }
        /// <summary>
        /// A positive SetPointRamp takes the ramp path when the setpoint is on or lh.la.TempRamp is
        /// set. Otherwise any configured ramp is cleared first and the setpoint is written directly
        /// with SETT.
        /// </summary>
        private bool DoSetTempInternal(PLCControllerClass plc)
        {
            if (plc.SetPointRamp > 0)
                if (plc.SetPointIsOn || lh.la.TempRamp)
                    return DoSetTempInternalRamp(plc);
            if (plc.SetPointRamp > 0)
                DoSetTempInternalRampClear(plc);
            // Scales to an integer by 10 to the power Decimal and truncates toward zero. Example:
            // 25.56 with Decimal 1 gives 255.
            int setpt = (int)(plc.SetPoint * Math.Pow(10, plc.Decimal));
            // When the setpoint is on and FollowChannel (1-based) is set, the value comes from
            // that channel's SetPoint times FollowMultiplier times SetScale plus FollowOffset,
            // with no Decimal scaling. Example: 30 × 1 × 10 + 0 gives 300.
            if (plc.FollowChannel > 0 && plc.SetPointIsOn)
                setpt = (int)(lh.lc.TMPArray[plc.FollowChannel - 1].SetPoint * plc.FollowMultiplier * plc.SetScale + plc.FollowOffset);
            // Non-negative values are padded to four digits, e.g. 255 gives "0255". Negative
            // values get a minus sign and three digits, e.g. -50 gives "-050". Longer numbers are
            // not cut.
            string setpointStr = setpt >= 0 ? $"{setpt:D4}" : $"-{Math.Abs(setpt):D3}";

            string txt = $"SETT {PLCControllerClass.SetTChar[plc.Address]} {setpointStr}";
            string instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage("doSetTempInternal " + txt + " " + instr);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns false when the load has no HasTMPRamp. HasG loads get a single PRT command whose
        /// reply is not checked, and the method then returns true. Other loads get a PRS command
        /// that must answer OK.
        /// </summary>
        private bool DoSetTempInternalRampClear(PLCControllerClass plc)
        {
            if (!lh.lc.HasTMPRamp)
                return false;

            if (lh.lc.HasG)
            {
                string txt = $"PRT {PLCControllerClass.SetTChar[plc.Address]} 9997 0";
                lcomms.OutOk(txt);
                return true;
            }

            string txt2 = $"PRS {PLCControllerClass.SetTChar[plc.Address]} 0419";
            string instr = lcomms.OutIn(txt2);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage("doSetTempInternalRampClear " + txt2 + " " + instr);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Requires HasTMPRamp and a positive SetPointRamp. It clears the ramp, waits 100 ms, and
        /// then sends a first SETT carrying the present reading plc.Value rather than the target.
        /// Each branch writes the target with a final SETT. CE and ECMD replies to that final SETT
        /// are logged with an explanatory message.
        /// </summary>
        private bool DoSetTempInternalRamp(PLCControllerClass plc)
        {
            if (!lh.lc.HasTMPRamp)
                return false;

            if (plc.SetPointRamp <= 0)
                return false;
            DoSetTempInternalRampClear(plc);
            Thread.Sleep(100);

            int setpt = (int)(plc.Value * Math.Pow(10, plc.Decimal));
            if (plc.FollowChannel > 0 && plc.SetPointIsOn)
                setpt = (int)(lh.lc.TMPArray[plc.FollowChannel - 1].SetPoint * plc.FollowMultiplier * plc.SetScale + plc.FollowOffset);
            string setpointStr = setpt >= 0 ? $"{setpt:D4}" : $"-{Math.Abs(setpt):D3}";

            string txt = $"SETT {PLCControllerClass.SetTChar[plc.Address]} {setpointStr}";
            string instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage("doSetTempInternalRamp Initial " + txt + " " + instr);
                return false;
            }
            Thread.Sleep(100);

            //load G special case
            if (lh.lc.HasG)
            {
                // HasG rate: 60 / SetPointRamp scaled by 10 to the power Decimal, clamped to
                // 1..9999 and rounded. Example: SetPointRamp 2 with Decimal 1 gives 300.
                // SetPointRamp 120 with Decimal 0 gives 0.5, which is raised to 1.
                double rampRateD = 60.0 / plc.SetPointRamp;
                rampRateD *= Math.Pow(10, plc.Decimal);
                if (rampRateD < 1)
                    rampRateD = 1;
                if (rampRateD > 9999)
                    rampRateD = 9999;
                txt = $"PRT {PLCControllerClass.SetTChar[plc.Address]} 9997 {Math.Round(rampRateD)}";
                instr = lcomms.OutIn(txt);
                if (!instr.Contains("OK"))
                {
                    MainWindowViewModel.LogErrorMessage($"doSetTempInternalRamp {plc.Address} {txt} {instr}");
                    if (instr.Contains("CE"))
                        MainWindowViewModel.LogErrorMessage("Temperature RampRate Invalid, the value exceeds the internal controller limits");
                    return false;
                }

                setpt = (int)(plc.SetPoint * Math.Pow(10, plc.Decimal));
                setpointStr = setpt >= 0 ? $"{setpt:D4}" : $"-{Math.Abs(setpt):D3}";
                txt = $"SETT {PLCControllerClass.SetTChar[plc.Address]} {setpointStr}";
                instr = lcomms.OutIn(txt);
                if (instr.Contains("OK"))
                    return true;
                MainWindowViewModel.LogErrorMessage("doSetTempInternalRamp Setpoint " + txt + " " + instr);
                if (instr.Contains("CE"))
                    MainWindowViewModel.LogErrorMessage("Temperature Ramp Setpoint Invalid, the setpoint exceeds the internal controller limits");
                if (instr.Contains("ECMD"))
                    MainWindowViewModel.LogErrorMessage("Temperature Ramp Setpoint Invalid, the setpoint exceeds the internal controller limits");
                return true;
            }

            // Other loads use a fixed sequence of PRS and PRT register writes, each of which
            // except the rate-range selection must answer OK before the next is sent.
            Thread.Sleep(100);
            //temp special case
            txt = $"PRS {PLCControllerClass.SetTChar[plc.Address]} 0421";
            instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage($"doSetTempInternalRamp {plc.Address} {txt} {instr}");
                return false;
            }
            txt = $"PRS {PLCControllerClass.SetTChar[plc.Address]} 0419";
            instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage($"doSetTempInternalRamp {plc.Address} {txt} {instr}");
                return false;
            }

            Thread.Sleep(100);
            setpt = (int)(plc.SetPoint * Math.Pow(10, plc.Decimal));
            // Target encoding for the 0219 PRT: four digits of the absolute value plus a trailing
            // 0 when non-negative or F when negative. Example: 25.0 with Decimal 1 gives "02500",
            // and -5.0 gives "0050F".
            setpointStr = setpt >= 0 ? $"{setpt:D4}0" : $"{Math.Abs(setpt):D4}F";
            txt = $"PRT {PLCControllerClass.SetTChar[plc.Address]} 0219{setpointStr}";
            instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage("doSetTempInternalRamp " + txt + " " + instr);
                return false;
            }

            // Rate is the gap between reading and target multiplied by SetPointRamp. Above 6000
            // the 041F selection is sent and the rate is divided by 60; otherwise 041E is sent.
            // Neither reply is checked. Example: reading 20, target 80 and SetPointRamp 200 give
            // 12000, which is sent as 200.
            double rate = Math.Abs(plc.Value - plc.SetPoint) * plc.SetPointRamp;
            if (rate > 6000)
            {
                txt = $"PRS {PLCControllerClass.SetTChar[plc.Address]} 041F";
                instr = lcomms.OutIn(txt);
                rate /= 60.0;
            }
            else
            {
                txt = $"PRS {PLCControllerClass.SetTChar[plc.Address]} 041E";
                instr = lcomms.OutIn(txt);
            }
            int irate = (int)rate;
            // The suffix follows the sign of the target setpoint, not of the rate, which is never
            // negative.
            string irateStr = setpt >= 0 ? $"{irate:D4}0" : $"{irate:D4}F";
            txt = $"PRT {PLCControllerClass.SetTChar[plc.Address]} 0209{irateStr}";
            instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage("doSetTempInternalRamp " + txt + " " + instr);
                return false;
            }
            txt = $"PRT {PLCControllerClass.SetTChar[plc.Address]} 024F00030";
            instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage("doSetTempInternalRamp " + txt + " " + instr);
                return false;
            }

            txt = $"PRS {PLCControllerClass.SetTChar[plc.Address]} 0418";
            instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage("doSetTempInternalRamp " + txt + " " + instr);
                return false;
            }
            
            txt = $"PRS {PLCControllerClass.SetTChar[plc.Address]} 0420";
            instr = lcomms.OutIn(txt);
            if (!instr.Contains("OK"))
            {
                MainWindowViewModel.LogErrorMessage("doSetTempInternalRamp " + txt + " " + instr);
                return false;
            }

            setpt = (int)(plc.SetPoint * Math.Pow(10, plc.Decimal));
            setpointStr = setpt >= 0 ? $"{setpt:D4}" : $"-{Math.Abs(setpt):D3}";
            txt = $"SETT {PLCControllerClass.SetTChar[plc.Address]} {setpointStr}";
            instr = lcomms.OutIn(txt);
            if (instr.Contains("OK"))
                return true;
            MainWindowViewModel.LogErrorMessage("doSetTempInternalRamp Setpoint " + txt + " " + instr);
            if (instr.Contains("CE"))
                MainWindowViewModel.LogErrorMessage("Temperature Ramp Setpoint Invalid, the setpoint exceeds the internal controller limits");
            if (instr.Contains("ECMD"))
                MainWindowViewModel.LogErrorMessage("Temperature Ramp Setpoint Invalid, the setpoint exceeds the internal controller limits");
            return true;
        }
        /// <summary>
        /// Sends an on or off command over the chiller port and reads one line. ret is tested
        /// first, so an empty reply fails without indexing instr. A non-empty reply must begin with
        /// '{'.
        /// </summary>
        public bool DoSetHuber240OnOff(int AMode)
        {
            string cmdstr;
            if (AMode == 1)
                cmdstr = "{M140001";
            else
                cmdstr = "{M140000";
            OutputAC200(cmdstr);
            string instr;
            int ret = InputAC200(out instr);
            if (ret == 0 || instr[0] != '{')
            {
                MainWindowViewModel.LogErrorMessage("SetHuber240OnOff Error - Out:" + cmdstr + " In:" + instr);
                return false;
            }
            return true;
        }
        //*********************************************************
        public bool DoSetHuber240TMP(PLCControllerClass pPLC)
        {
            // Reads the chiller's current value with {M01****, then adjusts it by the controller
            // error. The reading is the hex text after the first four reply characters, and 20 is
            // used when the reply is too short or not hex. The result is bounded twice and written
            // back as four hex digits in hundredths.
            string cmdstr = "{M01****";
            OutputAC200(cmdstr);
            int tmphex;
            double temp1;
            InputAC200(out string instr);
            if (instr.Length > 4)
            {
                string tmp1str = instr[4..];
                if (!int.TryParse(tmp1str, System.Globalization.NumberStyles.HexNumber, null, out tmphex))
                {
                    MainWindowViewModel.LogErrorMessage("SetHuber240TMP Error - ConvertT1:" + tmp1str);
                    temp1 = 20;
                }
                else
                {
                    // Readings above 37000 are taken as 16-bit two's complement negatives, in
                    // hundredths as the setpoint is sent. For example, 0xFF38 = 65336 becomes
                    // -200, and dividing by a hundred gives -2.
                    if (tmphex > 37000) tmphex = tmphex - 65536;
                    temp1 = tmphex / 100.0;
                }
            }
            else
            {
                MainWindowViewModel.LogErrorMessage("SetHuber240TMP Error - ReadT1:" + instr);
                temp1 = 20;
            }
            // New value = reading + (SetPoint - Value) × ChillerScale. Example: SetPoint 50, Value
            // 45, scale 2 and reading 48 give 58.
            double temp = pPLC.SetPoint - pPLC.Value;
            temp *= lh.lc.ChillerScale;
            temp = temp1 + temp;
            // Keeps the result within ChillerMax of the setpoint, so with ChillerMax 5 the 58
            // above becomes 55.
            if (temp - pPLC.SetPoint > lh.lc.ChillerMax) temp = pPLC.SetPoint + lh.lc.ChillerMax;
            if (pPLC.SetPoint - temp > lh.lc.ChillerMax) temp = pPLC.SetPoint - lh.lc.ChillerMax;
            // Then applies the absolute limits ChillerSetpointMin and ChillerSetpointMax, which
            // DoGetHuber240Limits fills in.
            if (temp > lh.lc.ChillerSetpointMax) temp = lh.lc.ChillerSetpointMax;
            if (temp < lh.lc.ChillerSetpointMin) temp = lh.lc.ChillerSetpointMin;
            // Hundredths, with negatives wrapped to 16-bit two's complement. Example: 55.00 gives
            // 5500, sent as "157C", and -2.00 gives -200, sent as "FF38".
            int setpt = (int)Math.Round(temp * 100);
            if (setpt < 0) setpt = 65536 + setpt;
            string ns = $"{setpt:X4}";
            string cmdstr2 = "{M00" + ns;
            OutputAC200(cmdstr2);
            if (InputAC200(out string instr2) == 0 || instr2[0] != '{')
            {
                MainWindowViewModel.LogErrorMessage("SetHuber240TMP Error - Out:" + instr + " In:" + instr2);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the minimum with {M30**** and the maximum with {M31****, using the same
        /// hex-in-hundredths decoding as DoSetHuber240TMP. It stops at the first bad reply, so the
        /// minimum may already be updated when reading the maximum fails.
        /// </summary>
        public bool DoGetHuber240Limits()
        {
            string cmdstr = "{M30****";
            OutputAC200(cmdstr);
            InputAC200(out string instr);
            if (instr.Length > 4)
            {
                if (!int.TryParse(instr[4..], System.Globalization.NumberStyles.HexNumber, null, out int tmphex))
                {
                    MainWindowViewModel.LogErrorMessage("GetHuber240Limit Error:" + instr);
                    return false;
                }
                if (tmphex > 37000) tmphex = tmphex - 65536;
                lh.lc.ChillerSetpointMin = tmphex / 100.0;
            }
            else
            {
                MainWindowViewModel.LogErrorMessage("GetHuber240Limit Error:" + instr);
                return false;
            }
            cmdstr = "{M31****";
            OutputAC200(cmdstr);
            InputAC200(out instr);
            if (instr.Length > 4)
            {
                if (!int.TryParse(instr[4..], System.Globalization.NumberStyles.HexNumber, null, out int tmphex))
                {
                    MainWindowViewModel.LogErrorMessage("GetHuber240Limit Error:" + instr);
                    return false;
                }
                if (tmphex > 37000) tmphex = tmphex - 65536;
                lh.lc.ChillerSetpointMax = tmphex / 100.0;
            }
            else
            {
                MainWindowViewModel.LogErrorMessage("GetHuber240Limit Error:" + instr);
                return false;
            }
            return true;
        }
        /// <summary>
        /// AC200 version of the chiller adjustment. The reading is the text after the first three
        /// reply characters of "R T1", parsed with invariant culture, and 20 is used on failure.
        /// The same error correction and ChillerMax bound apply, but ChillerSetpointMin and
        /// ChillerSetpointMax are not used here.
        /// </summary>
        public bool DoSetAC200TMP(PLCControllerClass pPLC)
        {
            string cmdstr = "R T1";
            OutputAC200(cmdstr);
            double temp1;
            InputAC200(out string instr);
            if (instr.Length > 3)
            {
                string tmp1str = instr[3..];
                if (!double.TryParse(tmp1str, System.Globalization.CultureInfo.InvariantCulture, out temp1))
                {
                    MainWindowViewModel.LogErrorMessage("SetAC200TMP Error - ConvertT1:" + tmp1str);
                    temp1 = 20;
                }
            }
            else
            {
                MainWindowViewModel.LogErrorMessage("SetAC200TMP Error - ReadT1:" + instr);
                temp1 = 20;
            }
            double temp = pPLC.SetPoint - pPLC.Value;
            temp *= lh.lc.ChillerScale;
            temp = temp1 + temp;
            if (temp - pPLC.SetPoint > lh.lc.ChillerMax) temp = pPLC.SetPoint + lh.lc.ChillerMax;
            if (pPLC.SetPoint - temp > lh.lc.ChillerMax) temp = pPLC.SetPoint - lh.lc.ChillerMax;
            // Sent with two decimals, e.g. 55 gives "W SP 55.00".
            string cmdstr2 = $"W SP {temp:F2}";
            OutputAC200(cmdstr2);
            // Success needs a non-empty reply whose second character is '$'.
            if (InputAC200(out string instr2) == 0 || instr2[1] != '$')
            {
                MainWindowViewModel.LogErrorMessage("SetAC200TMP Error - Out:" + instr + " In:" + instr2);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends "W GO 1" to switch on and "W RR -1" for any other mode, then checks the reply the
        /// same way as DoSetAC200TMP.
        /// </summary>
        public bool DoSetAC200OnOff(int AMode)
        {
            string cmdstr;
            if (AMode == 1)
                cmdstr = "W GO 1";
            else
                cmdstr = "W RR -1";
            OutputAC200(cmdstr);
            int ret = InputAC200(out string instr);
            if (ret == 0 || instr[1] != '$')
            {
                MainWindowViewModel.LogErrorMessage("SetAC200OnOff Error - OUt:" + cmdstr + " In:" + instr);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns 0 when the port is closed or WriteLine throws, and logs the reason. Callers here
        /// ignore the return value.
        /// </summary>
        public int OutputAC200(string str)
        {
            if ((ChillerComPort.IsOpen == false))
            {
                MainWindowViewModel.LogErrorMessage("OutputChiller - COM not connected");
                return 0;
            }
            try
            {
                MainWindowViewModel.DbgMsgIf("OutputChiller " + str);
                ChillerComPort.WriteLine(str);
            }
            catch (Exception ex)
            {
                MainWindowViewModel.LogErrorMessage("OutputChiller - failed to send: " + str + " " + ex.Message);
                return 0;
            }
            // Otherwise returns the text length plus two, so "W GO 1" returns 8.
            return (str.Length + 2);
        }
        /// <summary>
        /// Collects one reply line from bytes already in the receive buffer. It never waits for
        /// more bytes to arrive, so it only gets what has been received by the time it is called.
        /// '\r' is dropped and '\n' ends the line. The return value is the collected length, and 0
        /// means nothing was read or the port was closed.
        /// </summary>
        public int InputAC200(out string str)
        {
            bool quit = false;
            int count = 0;
            str = "";
            if ((ChillerComPort.IsOpen == false))
            {
                MainWindowViewModel.LogErrorMessage("InputAC200 Port not open");
                return 0;
            }
            // The counter allows at most 401 bytes per call.
            while ((quit == false) && (count <= 400))
            {
                if (ChillerComPort.BytesToRead == 0)
                {
                    break;
                }
                char bufchar = (char)ChillerComPort.ReadByte();
                count++;
                if (bufchar == '\n')
                    quit = true;
                else
                {
                    if (bufchar != '\r')
                        str += bufchar;
                }
            }
            return str.Length;
        }
        /// <summary>
        /// Reads all eight inputs of one module. Address 0 or a null module returns false without
        /// sending.
        /// </summary>
        public bool DoReadSuperlogic8018(SuperLogic8018ModuleClass module)
        {
            if (module == null)
                return false;
            if (module.Address == 0)
                return false;

            // Example: address 5 gives "#05\r".
            string txt = $"#{module.Address:D2}\r";
            string instr = lcomms.OutIn485(txt);
            if (instr.Contains("-999"))
            {
                MainWindowViewModel.LogErrorMessage("DoReadSuperlogic8018 " + txt + " " + instr);
                return false;
            }
            // The reply must be exactly 57 characters: one leading character followed by eight
            // 7-character fields.
            if (instr.Length != 57)
            {
                MainWindowViewModel.LogErrorMessage("DoReadSuperlogic8018 Length " + txt + " " + instr);
                return false;
            }

            // Channel n is read from position 1 + 7n, so channel 2 uses characters 15 to 21. The
            // first unparsable field stops the loop with false, after earlier channels have
            // already been updated with scale and offset.
            for (int channel = 0; channel < 8; channel++)
            {
                double temp = UTILS.ParseOrDef(instr.Substring(channel * 7 + 1, 7), double.NaN);

                if (!double.IsNaN(temp))
                    module.Inputs[channel].Value = temp * module.Inputs[channel].Scale + module.Inputs[channel].Offset;
                else
                {
                    MainWindowViewModel.LogErrorMessage("DoReadSuperlogic8018 " + txt + " " + instr);
                    return false;
                }
            }
            MainWindowViewModel.DbgMsgIf($"DoReadSuperlogic8018 {module.Address} {module.Inputs[0].Value}");
            return true;
        }
        /// <summary>
        /// Makes the module's gain match module.Gain. It reads the configuration, compares the
        /// gain, and writes it back only when it differs. A negative Gain, address 0 or null module
        /// returns false without sending.
        /// </summary>
        public bool DoSetSuperlogic8018(SuperLogic8018ModuleClass module)
        {
            if (module == null)
                return false;
            if (module.Address == 0)
                return false;
            if (module.Gain < 0)
                return false;

            // The configuration reply must have at least 10 characters and start with '!'.
            string txt = $"${module.Address:D2}2\r";
            string instr = lcomms.OutIn485(txt);
            if (instr.Contains("-999"))
            {
                MainWindowViewModel.LogErrorMessage($"DoSetSuperlogics8018 Read Gain {module.Address} {instr}");
                return false;
            }
            if (instr.Length < 10)
            {
                MainWindowViewModel.LogErrorMessage($"DoSetSuperlogics8018 Read Gain Length {module.Address} {instr}");
                return false;
            }
            if (instr[0] != '!')
            {
                MainWindowViewModel.LogErrorMessage($"DoSetSuperlogics8018 Read Gain Format {module.Address} {instr}");
                return false;
            }

            string adr = $"{module.Address:D2}";
            // Desired gain as two uppercase hex digits, e.g. 10 gives "0A". It is compared with
            // reply characters 3 and 4 case-sensitively, so "0a" in the reply triggers a write.
            string gainstrway = module.Gain.ToString("X2");
            string gainstr = instr.Substring(3, 2);
            if (gainstrway != gainstr)
            {
                // The write repeats the two-digit address twice, then the new gain, then reply
                // characters 5 to 8 copied unchanged. For example, address 3 and gain 10 start
                // "%03030A".
                string txt2 = $"%{adr}{adr}{gainstrway}{instr.Substring(5, 4)}\r";
                instr = lcomms.OutIn485(txt2);
                if (instr.Contains("-999"))
                {
                    MainWindowViewModel.LogErrorMessage($"DoSetSuperlogics8018 Set Gain {module.Address} {instr}");
                    return false;
                }
                if (!instr.Contains("OK"))
                {
                    MainWindowViewModel.LogErrorMessage($"DoSetSuperlogics8018 Set Gain {module.Address} {instr}");
                    return false;
                }
            }
            return true;
        }
        public bool DoSetSuperlogic8067(int address, int value)
        {
            if (address == 0)
                return false;

            string txt = $"@{address:D2}{value:X2}\r";
            string instr = lcomms.OutIn485(txt);
            if (instr.Contains("-999") || instr == "")
            {
                MainWindowViewModel.LogErrorMessage($"DoSetSuperlogic8067 {address} {value} {instr}");
                return false;
            }
            if (instr[0] == '!')
            {
                MainWindowViewModel.LogErrorMessage($"DoSetSuperlogic8067 - In Safe Mode {address} {value} {instr}");
                return false;
            }
            if (instr[0] != '>')
            {
                MainWindowViewModel.LogErrorMessage($"DoSetSuperlogic8067 {address} {value} {instr}");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends value unchanged after "~" and the address. A reply starting '!' fails unless value
        /// is "1". Any other non-empty reply without "-999" counts as success.
        /// </summary>
        public bool DoCmdSuperlogic8067(int address, string value)
        {
            if (address == 0)
                return false;

            string txt = $"~{address:D2}{value}\r";
            string instr = lcomms.OutIn485(txt);
            if (instr.Contains("-999") || instr == "")
            {
                MainWindowViewModel.LogErrorMessage($"DoOutputSuperlogic8067 {address} {value} {instr}");
                return false;
            }
            if (instr[0] == '!' && value != "1")
            {
                MainWindowViewModel.LogErrorMessage($"DoOutputSuperlogic8067 - In Safe Mode {address} {value} {instr}");
                return false;
            }
            return true;
        }
        public bool DoPingSuperlogic8067(int address)
        {
            if (address == 0)
                return false;

            // The frame does not contain the address, so it is the same for every nonzero address.
            string txt = $"~**\r";
            string instr = lcomms.OutIn485(txt);
            if (instr.Contains("-999") || instr == "")
                return true;
            return false;
        }
        /// <summary>
        /// Loads by the serial read from the "Unlock" key. CreateLoad adds entries and Disconnect
        /// removes them. The static helpers look loads up here and return early or report "SN not
        /// found" for serials that are missing.
        /// </summary>
        public static ConcurrentDictionary<int, Load890> LoadsDict = new();

        /// <summary>
        /// Runs the message on the caller's thread through the load's own UniMsg. An unknown serial
        /// returns text instead of throwing.
        /// </summary>
        public static string UniMsg(int sn, string aMsg)
        {
            if (!LoadsDict.TryGetValue(sn, out var load))
            {
                return $"SN not found: {sn} {aMsg}";
            }
            return load.UniMsg(aMsg);

        }
        /// <summary>
        /// Queues the message for the load and returns "Ok" at once, without waiting for it to be
        /// handled. Disconnect checks for exactly this "Ok".
        /// </summary>
        public static string UniMsgAsync(int sn, string aMsg)
        {
            if (!LoadsDict.TryGetValue(sn, out var load))
            {
                return $"SN not found: {sn} {aMsg}";
            }
            load.MsgAsyncQueue.Enqueue(aMsg);
            return "Ok";
        }
        /// <summary>
        /// The given comms object is marked active as soon as a load takes it.
        /// </summary>
        public LoadBase(LoadComms aLoadComms)
        {
            lcomms = aLoadComms;
            lcomms.IsActive = true;
        }

        /// <summary>
        /// Created by each StartBackground call; its token is passed to the worker.
        /// </summary>
        CancellationTokenSource cts = null;
        CancellationToken ct;

        public void StartBackground()
        {
            cts = new();
            ct = cts.Token;

            // IsBackground is false, so this foreground thread keeps the process alive until
            // Thread_DoWork returns.
            loadThread = new Thread(() => Thread_DoWork(ct)) { Name = "Load Thread", IsBackground = false, Priority = ThreadPriority.AboveNormal };
            loadThread.Start();
        }

        /// <summary>
        /// Called by its Thread
        /// </summary>
        /// <param name="ct"></param>
        protected virtual void Thread_DoWork(CancellationToken ct) { }
        protected virtual void DoDisconnect() { }
        /// <summary>
        /// Returns the load's serial, or 0 on any failure. Failures are a missing ini file, an
        /// unsupported station type, a serial already in LoadsDict, or no LoadComms for it. On
        /// success the load is stored before its worker starts. Test890USB loads are returned
        /// without a worker, so TestBench is not copied and Disconnect does not wait for them.
        /// </summary>
        public static int CreateLoad(string aFcIni)
        {
            if (aFcIni == null || !File.Exists(aFcIni))
            {
                MainWindowViewModel.LogErrorMessage("Cannot Start: Configuration File not found - '" + aFcIni + "'");
                return 0;
            }
            MainWindowViewModel.LogStatusMessage("Connecting " + aFcIni);
            TORVAVOConfigIni ic = new(aFcIni, false);
            string stationType = "";
            ((TORVAVOConfig)ic).Read(ref stationType, "Program", "StationType");
            // The station type is upper-cased first, so "890e" is accepted, and any type that
            // contains one of the six listed substrings passes.
            stationType = stationType.ToUpper();
            if (!stationType.Contains("890E") && !stationType.Contains("890G") && !stationType.Contains("890ZV") && !stationType.Contains("850") && !stationType.Contains("855") && !stationType.Contains("840"))
            {
                MainWindowViewModel.LogErrorMessage("Cannot Start: Invalid Station Type - '" + stationType + "'");
                return 0;
            }

            int ssn = 0;
            int board = 0;
            int address = 0;
            ((TORVAVOConfig)ic).Read(ref ssn, "Program", "Unlock");
            ((TORVAVOConfig)ic).Read(ref board, "Gpib", "Board");
            ((TORVAVOConfig)ic).Read(ref address, "Gpib", "Address");
            if (LoadsDict.TryGetValue(ssn, out _))
            {
                MainWindowViewModel.LogErrorMessage($"Cannot Start: Load already in use SN:{ssn}");
                return 0;
            }

            var lComms = LoadComms.CreateLoadComms(ssn, board, address);
            if (lComms == null)
            {
                MainWindowViewModel.LogErrorMessage("USB Load not available");
                MainWindowViewModel.LogErrorMessage($"Cannot Start: Load not found SN:{ssn}");
                return 0;
            }

            // The Load890 is built from the same ini path and shares the lComms created above.
            Load890 load = new(aFcIni, lComms);
            LoadsDict.TryAdd(ssn, load);
            if (load.lh.lc.Test890USB)
                return ssn;
            lComms.TestBench = load.lh.lc.TestBench;
            load.StartBackground();
            return ssn;
        }

        public static bool Disconnect(int sn)
        {
            // Succeeds only if the serial is known and a MsgTerminate, serialized as the
            // MsgAsyncBase type, was queued. An unknown serial returns false and nothing is
            // removed. Otherwise the result is whether TryRemove removed the entry.
            bool rslt = UniMsgAsync(sn, JsonSerializer.Serialize<JalteMex.S890.IMessages.MsgAsyncBase>(new JalteMex.S890.IMessages.MsgTerminate(), (JsonSerializerOptions)null)) == "Ok";

            if (rslt)
            {
                //waits for the thread to exit
                rslt = LoadsDict.TryRemove(sn, out Load890 l);
                if (l?.loadThread != null)
                {
                    bool isDisc = false;
                    // This polls every millisecond, under DisconnectLock, until the worker sets
                    // IsDisconnected. There is no timeout, so the caller blocks for as long as the
                    // worker keeps running. A load with no worker (Test890USB mode) is not waited for.
                    while (!isDisc)
                    {
                        Thread.Sleep(1);
                        lock (l.DisconnectLock)
                        {
                            if (l.IsDisconnected)
                                isDisc = true;
                        }
                    };
                }
            }
            return rslt;
        }

    }
}
