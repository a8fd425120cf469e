/*
 * Runs the gas side of a load: anode and cathode flow, pressure and burp. The Set handlers only
 * store setpoints from incoming messages and raise ChangeFlow or ChangeGasMode flags, most also
 * recording each ramp timer's current reading. DoGasControl consumes those flags, runs every flow
 * stage for both sides and then pressure and burp, and raises alarm bits for any side left
 * invalid. DoDisconnect zeroes the setpoints through the same handlers and runs one control pass.
 */
using System;
using JalteMex.S890;
using static JalteMex.S890.IMessages;

namespace ExeServer
{
    public class GasClass
    {
        /// <summary>
        /// Shared state: configuration (lc), live state (ls), alarms (la) and output (lcomms).
        /// </summary>
        private readonly LoadShared ldsh;
        public FlowClass Anode;
        public FlowClass Cathode;
        public PressureClass Pressure;
        public BurpClass Burp;

        public GasClass(LoadShared lh)
        {
            ldsh = lh;
            Pressure = new PressureClass(ldsh);
            Anode = new FlowClass(ldsh, 'A');
            Cathode = new FlowClass(ldsh, 'C');
            Burp = new BurpClass(ldsh);
        }

        /// <summary>
        /// Values within 0.00001 of zero print as "0.000". If HasG is set, every value gets four
        /// decimals. Otherwise the decimals shrink as the magnitude grows, with one fewer for
        /// negatives to leave room for the sign. For example, 3.14159 gives "3.142" and -0.5 gives
        /// "-.500". Positive values from 1E6 up print as "99999", and negatives at or below -10000
        /// print as "-9999". The decimal separator follows the current culture.
        /// </summary>
        public string FloatToStrShort(double d)
        {
            double AbsValue = Math.Abs(d);
            if (AbsValue < 0.00001) d = 0;
            if (d == 0) return "0.000";
            if (ldsh.lc.HasG) return d.ToString("0.0000");
            if (d > 0)
            {
                if (AbsValue < 1.0) return d.ToString(".0000");
                if (AbsValue < 10.0) return d.ToString("0.000");
                if (AbsValue < 100.0) return d.ToString("00.00");
                if (AbsValue < 1000.0) return d.ToString("000.0");
                if (AbsValue < 10000.0) return d.ToString("0000");
                if (AbsValue < 100000.0) return d.ToString("00000");
                if (AbsValue < 1E6) return d.ToString("000000");
                return "99999";
            }
            else
            {
                if (AbsValue < 1.0) return d.ToString(".000");
                if (AbsValue < 10.0) return d.ToString("0.00");
                if (AbsValue < 100.0) return d.ToString("00.0");
                if (AbsValue < 1000.0) return d.ToString("0000");
                if (AbsValue < 10000.0) return d.ToString("0000");
                return "-9999";
            }
        }

        public bool ChangeGasMode;

        public void SetGasMode(MsgSetGasMode msg)
        {
            // Only 0 (off) and 1 (on) are accepted. Any other value leaves the mode and the flag
            // untouched.
            if (msg.NewMode < 0 || msg.NewMode > 1) return;
            ldsh.ls.IsGasOn = msg.NewMode == 1;
            ChangeGasMode = true;
            Anode.LastRampTimeMS = Anode.RampTimer.ElapsedMilliseconds;
            Cathode.LastRampTimeMS = Cathode.RampTimer.ElapsedMilliseconds;
        }

        public void SetGasFlow(MsgSetGasFlow msg)
        {
            Anode.SetMin = msg.AnodeMin;
            Anode.SetOffset = msg.AnodeOffset;
            Anode.SetSlope = msg.AnodeSlope;
            Cathode.SetMin = msg.CathodeMin;
            Cathode.SetOffset = msg.CathodeOffset;
            Cathode.SetSlope = msg.CathodeSlope;
            Anode.ChangeFlow = true;
            Cathode.ChangeFlow = true;
            Anode.LastRampTimeMS = Anode.RampTimer.ElapsedMilliseconds;
            Cathode.LastRampTimeMS = Cathode.RampTimer.ElapsedMilliseconds;
        }

        public void SetGasFlowMultiply(MsgSetGasFlowMultiply msg)
        {
            Anode.SetMultiply = msg.AnodeMultiply;
            Cathode.SetMultiply = msg.CathodeMultiply;
            Anode.ChangeFlow = true;
            Cathode.ChangeFlow = true;
            Anode.LastRampTimeMS = Anode.RampTimer.ElapsedMilliseconds;
            Cathode.LastRampTimeMS = Cathode.RampTimer.ElapsedMilliseconds;
        }

        public void SetGasFlowRamp(MsgSetGasFlowRamp msg)
        {
            Anode.SetRamp = msg.AnodeRampRate;
            Cathode.SetRamp = msg.CathodeRampRate;
            Anode.ChangeFlow = true;
            Cathode.ChangeFlow = true;
            Anode.LastRampTimeMS = Anode.RampTimer.ElapsedMilliseconds;
            Cathode.LastRampTimeMS = Cathode.RampTimer.ElapsedMilliseconds;
        }

        public void SetGasWetDry(MsgSetGasWetDry msg)
        {
            // A side changes only when its wet/dry option is enabled in configuration and the
            // message value is 0 or 1.
            if (ldsh.lc.EnableAnodeWetDry && msg.AnodeWet >= 0 && msg.AnodeWet <= 1) Anode.SetWetDry(msg.AnodeWet == 1);
            if (ldsh.lc.EnableCathodeWetDry && msg.CathodeWet >= 0 && msg.CathodeWet <= 1) Cathode.SetWetDry(msg.CathodeWet == 1);
        }

        /// <summary>
        /// Unlike the gas flow handlers, the pump handlers leave LastRampTimeMS as it is.
        /// </summary>
        public void SetPumpFlowA(MsgSetPumpFlow msg)
        {
            Anode.PumpSetMin = msg.PumpMin;
            Anode.PumpSetOffset = msg.PumpOffset;
            Anode.PumpSetSlope = msg.PumpSlope;
            Anode.ChangeFlow = true;
        }

        public void SetPumpFlowC(MsgSetPumpFlowC msg)
        {
            Cathode.PumpSetMin = msg.PumpMin;
            Cathode.PumpSetOffset = msg.PumpOffset;
            Cathode.PumpSetSlope = msg.PumpSlope;
            Cathode.ChangeFlow = true;
        }

        public void DoGasControl()
        {
            if (ChangeGasMode)
            {
                // On an off-to-on transition, "FUEL 0" is sent before "FUEL 1", so the device sees
                // an explicit off first.
                if (!ldsh.ls.PrevIsGasOn && ldsh.ls.IsGasOn) ldsh.lcomms.OutOk("FUEL 0");
                ldsh.ls.PrevIsGasOn = ldsh.ls.IsGasOn;
                ldsh.lcomms.OutOk("FUEL " + (ldsh.ls.IsGasOn ? "1" : "0"));
                ChangeGasMode = false;
                // A mode change forces both sides to re-evaluate their flow on this pass.
                Anode.ChangeFlow = true;
                Cathode.ChangeFlow = true;
            }
            // The flow uses the measured current, except when the load is on in current mode. Then
            // it uses the current setpoint.
            double I = ldsh.ls.LastMeasureI;
            if (ldsh.ls.IsLoadOn && ldsh.ls.ControlMode == E_ControlMode.Current) I = ldsh.ls.LastSetI;
            // Validity starts true on each pass. The stages below may clear it, and the checks at
            // the end read it.
            Anode.IsValid = true;
            Cathode.IsValid = true;
            Anode.DoMixTest(I);
            Cathode.DoMixTest(I);
            Anode.DoGasRamp();
            Cathode.DoGasRamp();
            Anode.DoGasFlow();
            Cathode.DoGasFlow();
            Anode.DoWetDry();
            Cathode.DoWetDry();
            Pressure.DoGasPressure();
            Burp.DoGasBurp();
            if (!Anode.IsValid)
            {
                // Alarm bits are OR-ed in and never cleared here, so an alarm persists after the
                // side becomes valid again.
                ldsh.la.AlarmCell |= E_AlarmSources.ReformateA;
                ldsh.la.AlarmType |= E_AlarmActions.GasRemoved;
            }
            if (!Cathode.IsValid)
            {
                ldsh.la.AlarmCell |= E_AlarmSources.ReformateC;
                ldsh.la.AlarmType |= E_AlarmActions.GasRemoved;
            }
        }

        public void DoDisconnect()
        {
            // Zeroing goes through the normal handlers, so the flags and ramp times are set just
            // as for a received message. The multiply factors and the gas mode are left unchanged.
            SetGasFlow(new MsgSetGasFlow { AnodeMin = 0, AnodeOffset = 0, AnodeSlope = 0, CathodeMin = 0, CathodeOffset = 0, CathodeSlope = 0 });
            SetGasFlowRamp(new MsgSetGasFlowRamp { AnodeRampRate = 0, CathodeRampRate = 0 });
            SetPumpFlowA(new MsgSetPumpFlow { PumpMin = 0, PumpOffset = 0, PumpSlope = 0 });
            SetPumpFlowC(new MsgSetPumpFlowC { PumpMin = 0, PumpOffset = 0, PumpSlope = 0 });
            DoGasControl();
            Pressure.DoDisconnect();
        }
    }
}
