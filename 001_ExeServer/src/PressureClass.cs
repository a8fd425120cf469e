/*
 * Drives the anode and cathode gas pressure setpoints and a clamp force output, but only when
 * EnablePressure is RalritecABP. The Set handlers store targets and raise ChangePressure;
 * DoGasPressure is polled and does nothing until that flag is set, then either ramps pressure down
 * in timed steps or raises it through pre-settle, pressurize and post-settle stages, with
 * temporary excess flow requested on the shared Anode and Cathode objects. Setpoints go to the PLC
 * channels through DoSetTempExternal, and clamp force goes out as a MINF command limited to 0..5.
 * DoDisconnect turns both channels off and zeroes the clamp.
 */
using System;
using System.Diagnostics;
using static JalteMex.S890.IMessages;
using static System.Math;


namespace ExeServer
{
    public class PressureClass
    {
        /// <summary>
        /// Shared context: ls holds run state and measurements, lc holds channel configuration,
        /// lcomms sends commands, and lg holds the flow objects and number formatting.
        /// </summary>
        readonly LoadShared ldsh;

        public E_PressureType EnablePressure = E_PressureType.Off;
        /// <summary>
        /// Started in the constructor; every SetTime value is in this stopwatch's elapsed
        /// milliseconds.
        /// </summary>
        Stopwatch sw = new Stopwatch();

        /// <summary>
        /// Requested anode and cathode pressures from SetGasPressure; these are the final targets
        /// of a rise.
        /// </summary>
        double vAdir = 0;
        double vCdir = 0;
        /// <summary>
        /// Excess flow applied during a rise; the matching ExcessType ints are cast back to
        /// E_ExcessFlowType when applied.
        /// </summary>
        double PexccA;
        double PexccC;
        int ExcessTypeA;
        int ExcessTypeC;
        /// <summary>
        /// In seconds; they are multiplied by 1000 before being added to SetTime.
        /// </summary>
        double SettlePreTime;
        double SettlePostTime;
        /// <summary>
        /// RampRate times RampStepTime is the pressure removed per ramp-down step, e.g. 0.5 × 2 s =
        /// 1.0 every 2 s.
        /// </summary>
        double RampRate;
        double RampStepTime;
        public double MaxDifferential;
        public double MaxPressure;
        public double MinDifferential;
        public double MinPressure;

        public E_PressureUpState PressureUpState = E_PressureUpState.Normal;
        public E_PressureDownState PressureDownState = E_PressureDownState.Normal;
        double ContactPressure;
        double FuelPressure;
        double dAsw;
        double dCsw;
        /// <summary>
        /// Currently commanded pressures; during ramp-down they step toward dAsw/dCsw, and while
        /// post-settling they follow the measured pressures.
        /// </summary>
        double dA;
        double dC;
        /// <summary>
        /// Deadline for the current state, in stopwatch milliseconds.
        /// </summary>
        long SetTime;
        /// <summary>
        /// Work request for DoGasPressure; it is cleared only when a ramp-down reaches its target
        /// or a rise finishes post-settling.
        /// </summary>
        public bool ChangePressure = false;

        public PressureClass(LoadShared ldsh)
        {
            this.ldsh = ldsh;
            sw.Start();
        }

        /// <summary>
        /// Accepts only modes 0 (off) and 1 (on), and raises ChangePressure only when the mode
        /// actually changes.
        /// </summary>
        public void SetGasPressureMode(MsgSetGasPressureMode msg)
        {
            if (msg.NewMode < 0) return;
            if (msg.NewMode > 1) return;
            if (EnablePressure != E_PressureType.RalritecABP) return;
            if (ldsh.ls.IsPressureOn != (msg.NewMode == 1)) ChangePressure = true;
            ldsh.ls.IsPressureOn = (msg.NewMode == 1);
        }

        /// <summary>
        /// Values are stored even when pressure control is disabled; a change is requested only
        /// while pressure is on.
        /// </summary>
        public void SetGasPressure(MsgSetGasPressure msg)
        {
            vAdir = msg.AnodePressure;
            vCdir = msg.CathodePressure;
            PexccA = msg.AnodeExcessFlow;
            PexccC = msg.CathodeExcessFlow;
            ExcessTypeA = (int)msg.AnodeFlowType;
            ExcessTypeC = (int)msg.CathodeFlowType;
            SettlePreTime = msg.SettlePreTime;
            SettlePostTime = msg.SettlePostTime;
            RampRate = msg.RampRate;
            RampStepTime = msg.RampStepTime;
            MaxDifferential = msg.MaxDifferential;
            MaxPressure = msg.MaxPressure;
            if (EnablePressure != E_PressureType.RalritecABP) return;
            if (ldsh.ls.IsPressureOn) ChangePressure = true;
        }
        public void SetGasPressure2(MsgSetGasPressure2 msg)
        {
            MinDifferential = msg.MinDifferential;
            MinPressure = msg.MinPressure;
            if (EnablePressure != E_PressureType.RalritecABP) return;
            if (ldsh.ls.IsPressureOn) ChangePressure = true;
        }

        /// <summary>
        /// A new clamp value triggers a change only when a clamp output channel is configured
        /// (PressureClampReform &gt; 0).
        /// </summary>
        public void SetClampPressure(MsgSetClampPressure msg)
        {
            ContactPressure = msg.ContactPressure;
            FuelPressure = msg.FuelPressure;
            if (EnablePressure != E_PressureType.RalritecABP) return;
            if (ldsh.ls.IsPressureOn && ldsh.lc.PressureClampReform > 0) ChangePressure = true;
        }


        /// <summary>
        /// Puts both pressure channels into manual external mode, then sends their current
        /// setpoints.
        /// </summary>
        public void DoInitialize()
        {
            if (EnablePressure != E_PressureType.RalritecABP) return;
            ldsh.lcomms.DoSetTempExternalManualMode(ldsh.lc.PLCPressureAnode);
            ldsh.lcomms.DoSetTempExternalManualMode(ldsh.lc.PLCPressureCathode);
            ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureAnode);
            ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureCathode);
        }

        public void DoGasPressure()
        {
            if (EnablePressure != E_PressureType.RalritecABP) return;
            if (!ChangePressure) return;
            double clampout;
            // Ramp-down is chosen when pressure is off, or when no rise is in progress and either
            // target is below its commanded value; e.g. dA = 5 with vAdir = 3 ramps down even if
            // the cathode is rising. A request that arrives mid-rise stays in the rise branch.
            if (!ldsh.ls.IsPressureOn || (PressureUpState == E_PressureUpState.Normal && (vAdir < dA || vCdir < dC)))
            {
                switch (PressureDownState)
                {
                    case E_PressureDownState.Normal:
                        // With pressure on, the ramp ends at the new targets and the clamp
                        // includes fuel pressure; with pressure off, it ends at zero with contact
                        // pressure only.
                        if (ldsh.ls.IsPressureOn)
                        {
                            dAsw = vAdir;
                            dCsw = vCdir;
                            clampout = (ContactPressure + FuelPressure) * ldsh.lc.PressureClampScale;
                        }
                        else
                        {
                            dAsw = 0;
                            dCsw = 0;
                            clampout = ContactPressure * ldsh.lc.PressureClampScale;
                        }
                        // The ramp starts from the channels' current Value, not from the
                        // previously commanded pressure.
                        dA = ldsh.lc.PLCPressureAnode.Value;
                        dC = ldsh.lc.PLCPressureCathode.Value;
                        if (ldsh.lc.PressureClampReform > 0)
                        {
                            // Clamp output is limited to 0..5 before sending.
                            if (clampout < 0) clampout = 0;
                            if (clampout > 5) clampout = 5;
                            ldsh.lcomms.OutOk($"MINF {ldsh.lc.PressureClampReform} {ldsh.lg.FloatToStrShort(clampout)}");
                        }
                        // Excess flow from an earlier rise is cleared before ramping down, and
                        // the flow change is raised on both sides.
                        if (PexccA != 0 || PexccC != 0)
                        {
                            ldsh.lg.Anode.SetExcessType = E_ExcessFlowType.None;
                            ldsh.lg.Cathode.SetExcessType = E_ExcessFlowType.None;
                            ldsh.lg.Anode.ChangeFlow = true;
                            ldsh.lg.Cathode.ChangeFlow = true;
                        }

                        PressureDownState = E_PressureDownState.RampDown;
                        PressureUpState = E_PressureUpState.Normal;
                        // SetTime is set to now, so the first ramp step runs on the next call.
                        SetTime = sw.ElapsedMilliseconds;
                        break;
                    case E_PressureDownState.RampDown:
                        // Waits for the next step deadline; a SetTime already in the past runs at
                        // once.
                        if (sw.ElapsedMilliseconds < SetTime) break;

                        if (RampRate == 0 || RampStepTime <= 0)
                        {
                            dA = dAsw;
                            dC = dCsw;
                        }
                        else
                        {
                            // Each side steps down and is then snapped to its target, e.g. dA 5
                            // toward 3 at 1.0 per step gives 4, then 3. A side already at or below
                            // its target jumps straight to it.
                            if (dA > dAsw) dA -= RampRate * RampStepTime;
                            if (dC > dCsw) dC -= RampRate * RampStepTime;
                            if (dA < dAsw) dA = dAsw;
                            if (dC < dCsw) dC = dCsw;

                            // SetTime advances in whole steps until it lies in the future, so late
                            // calls skip steps rather than bunching them. A RampStepTime of zero
                            // goes straight to the target above instead.
                            while (sw.ElapsedMilliseconds >= SetTime)
                            {
                                SetTime += (long)(RampStepTime * 1000);
                            }

                        }

                        // Values under 0.001 switch the channel off instead of sending a near-zero
                        // setpoint.
                        if (dA < 0.001)
                        {
                            ldsh.lc.PLCPressureAnode.SetPointOffValue = 0;
                            ldsh.lc.PLCPressureAnode.SetPointIsOn = false;
                            ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureAnode);
                        }
                        else
                        {
                            // Pressure becomes a channel value by subtracting the offset and
                            // applying the scale; with offset 0.1 and scale 10, 2.1 gives 20.
                            var ij = (dA - ldsh.lc.PressureAnodeOffset) * ldsh.lc.PressureAnodeScale;

                            // The 420 option maps 0 to 20 and 100 to 100, so 20 becomes 36.
                            if (ldsh.lc.PressureAnode420) ij = 20 + ij * 0.8;

                            ldsh.lc.PLCPressureAnode.SetPointOnValue = ij;
                            ldsh.lc.PLCPressureAnode.SetPointIsOn = true;
                            ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureAnode);
                        }

                        if (dC < 0.001)
                        {
                            ldsh.lc.PLCPressureCathode.SetPointOffValue = 0;
                            ldsh.lc.PLCPressureCathode.SetPointIsOn = false;
                            ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureCathode);
                        }
                        else
                        {
                            var ij = (dC - ldsh.lc.PressureCathodeOffset) * ldsh.lc.PressureCathodeScale;

                            if (ldsh.lc.PressureCathode420) ij = 20 + ij * 0.8;

                            ldsh.lc.PLCPressureCathode.SetPointOnValue = ij;
                            ldsh.lc.PLCPressureCathode.SetPointIsOn = true;
                            ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureCathode);
                        }

                        // Exact comparison works because every step ends by snapping to the
                        // target, and then the change is complete.
                        if (dA == dAsw && dC == dCsw)
                        {
                            PressureDownState = E_PressureDownState.Normal;
                            ChangePressure = false;
                        }
                        break;
                }
            }
            else
            {
                switch (PressureUpState)
                {
                    case E_PressureUpState.Normal:
                        // Excess flow and a pre-settle wait apply only when a settle time is set
                        // and at least one side actually rises; otherwise the wait expires at
                        // once.
                        if ((SettlePreTime > 0 || SettlePostTime > 0) && (vAdir > dA || vCdir > dC))
                        {
                            ldsh.lg.Anode.SetExcess = PexccA;
                            ldsh.lg.Anode.SetExcessType = (E_ExcessFlowType)ExcessTypeA;
                            ldsh.lg.Cathode.SetExcess = PexccC;
                            ldsh.lg.Cathode.SetExcessType = (E_ExcessFlowType)ExcessTypeC;
                            SetTime = sw.ElapsedMilliseconds + (long)(SettlePreTime * 1000);
                        }
                        else
                            SetTime = sw.ElapsedMilliseconds;

                        // Both paths raise ChangeFlow so the flow objects pick up the new excess
                        // settings, or their absence.
                        PressureUpState = E_PressureUpState.WaitPreExcess;
                        PressureDownState = E_PressureDownState.Normal;
                        ldsh.lg.Anode.ChangeFlow = true;
                        ldsh.lg.Cathode.ChangeFlow = true;

                        break;
                    case E_PressureUpState.WaitPreExcess:
                        // After the pre-settle wait, the target setpoints are written with the
                        // same conversion as in ramp-down.
                        if (sw.ElapsedMilliseconds >= SetTime)
                        {
                            PressureUpState = E_PressureUpState.WaitPressurize;

                            if (vAdir < 0.001)
                            {
                                ldsh.lc.PLCPressureAnode.SetPointOffValue = 0;
                                ldsh.lc.PLCPressureAnode.SetPointIsOn = false;
                                ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureAnode);
                            }
                            else
                            {
                                var ij = (vAdir - ldsh.lc.PressureAnodeOffset) * ldsh.lc.PressureAnodeScale;

                                if (ldsh.lc.PressureAnode420) ij = 20 + ij * 0.8;

                                ldsh.lc.PLCPressureAnode.SetPointOnValue = ij;
                                ldsh.lc.PLCPressureAnode.SetPointIsOn = true;
                                ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureAnode);
                            }

                            if (vCdir < 0.001)
                            {
                                ldsh.lc.PLCPressureCathode.SetPointOffValue = 0;
                                ldsh.lc.PLCPressureCathode.SetPointIsOn = false;
                                ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureCathode);
                            }
                            else
                            {
                                var ij = (vCdir - ldsh.lc.PressureCathodeOffset) * ldsh.lc.PressureCathodeScale;

                                if (ldsh.lc.PressureCathode420) ij = 20 + ij * 0.8;

                                ldsh.lc.PLCPressureCathode.SetPointOnValue = ij;
                                ldsh.lc.PLCPressureCathode.SetPointIsOn = true;
                                ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureCathode);
                            }
                            // At full pressure the clamp includes fuel pressure, limited to 0..5.
                            if(ldsh.lc.PressureClampReform > 0)
                            {
                                clampout = (ContactPressure + FuelPressure) * ldsh.lc.PressureClampScale;
                                if (clampout < 0) clampout = 0;
                                if (clampout > 5) clampout = 5;
                                ldsh.lcomms.OutOk($"MINF {ldsh.lc.PressureClampReform} {ldsh.lg.FloatToStrShort(clampout)}");
                            }
                        }
                        break;
                    case E_PressureUpState.WaitPressurize:
                        // Runs for one call only; dA and dC still hold the old pressures here, so
                        // a rise is detected and the post-settle wait is started.
                        if (vAdir > dA || vCdir > dC)
                            SetTime = sw.ElapsedMilliseconds + (long)(SettlePostTime * 1000);
                        else
                            SetTime = sw.ElapsedMilliseconds;
                        PressureUpState = E_PressureUpState.WaitPostExcess;
                        break;
                    case E_PressureUpState.WaitPostExcess:
                        // When post-settling ends, the targets become the commanded values, excess
                        // flow is removed on both sides, and the request is finished.
                        if (sw.ElapsedMilliseconds >= SetTime)
                        {
                            PressureUpState = E_PressureUpState.Normal;
                            dA = vAdir;
                            dC = vCdir;
                            ldsh.lg.Anode.SetExcess = 0;
                            ldsh.lg.Cathode.SetExcess = 0;
                            ldsh.lg.Anode.SetExcessType = E_ExcessFlowType.None;
                            ldsh.lg.Cathode.SetExcessType = E_ExcessFlowType.None;
                            ldsh.lg.Anode.ChangeFlow = true;
                            ldsh.lg.Cathode.ChangeFlow = true;
                            ChangePressure = false;
                        }
                        else
                        {
                            // Until then, the commanded values follow the measured pressures from
                            // InstPoint.
                            dA = ldsh.ls.InstPoint.AnodePressure;
                            dC = ldsh.ls.InstPoint.CathodePressure;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Switches both pressure channels off and, if a clamp channel is configured, sends zero
        /// clamp force; the state machine's fields are left as they are.
        /// </summary>
        public void DoDisconnect()
        {
            if (EnablePressure != E_PressureType.RalritecABP) return;
            ldsh.lc.PLCPressureAnode.SetPointOffValue = 0;
            ldsh.lc.PLCPressureAnode.SetPointIsOn = false;
            ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureAnode);
            ldsh.lc.PLCPressureCathode.SetPointOffValue = 0;
            ldsh.lc.PLCPressureCathode.SetPointIsOn = false;
            ldsh.lcomms.DoSetTempExternal(ldsh.lc.PLCPressureCathode);
            if (ldsh.lc.PressureClampReform > 0) ldsh.lcomms.OutOk($"MINF {ldsh.lc.PressureClampReform} {ldsh.lg.FloatToStrShort(0)}");
        }
    }
}
