/*
 * Holds the flow setpoints for one fuel-cell side and turns them into per-tank flows and
 * controller command strings. SetWetDry, SetMixMode and SetMixFlow change state and raise
 * ChangeWetDry or ChangeFlow, and the Do methods consume those flags. DoGasRamp moves the working
 * values toward their setpoints at SetRamp per minute. DoGasFlow reads those values, converts them
 * to 0–5 V valve settings and passes MINF and SF strings to _da.lcomms.OutOk, while DoWetDry
 * passes an EXTDO string the same way. DoMixTest and DoGasFlow both clear IsValid when a value
 * exceeds its range, and nothing here sets it back to true.
 */
using JalteMex;
using static JalteMex.S890.IMessages;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ExeServer
{
    public class FlowClass
    {
        /// <summary>
        /// Chooses the main-controller path in DoGasFlow and DoMixTest. With None, DoGasFlow
        /// returns before sending anything, including pump values.
        /// </summary>
        public E_EnableGas EnableGas;
        /// <summary>
        /// Decides what the main channel gets while gas is off. With None, DoGasRamp also zeroes
        /// every working value while gas is off, so a later ramp starts from zero.
        /// </summary>
        public E_EnablePurge EnablePurge;
        /// <summary>
        /// Makes DoGasFlow drive a Pump-type tank even when EnableGas is not LiquidMainController.
        /// </summary>
        public bool EnablePump;
        /// <summary>
        /// While gas is off, pump setpoints are converted to volts only when this is not None.
        /// PurgeAtCurrentControlRate also multiplies the pump offset and slope by the stack count.
        /// </summary>
        public E_EnablePurge EnablePurgePump;
        /// <summary>
        /// Gates SetMixMode: while false, mode messages leave MixIsOn unchanged.
        /// </summary>
        public bool EnableMix;

        /// <summary>
        /// Working offset flow that DoGasRamp moves toward SetOffset. DoMixTest and DoGasFlow
        /// multiply it by the stack count.
        /// </summary>
        private double _currentFlow;
        /// <summary>
        /// SetMin, SetOffset and SetExcess are ramp targets, and SetSlope is used as it stands.
        /// SetRamp is the change allowed per minute; zero or less makes the working values jump
        /// straight to their targets. SetMultiply only scales the DoMixTest result.
        /// </summary>
        public double SetMin, SetOffset, SetSlope, SetRamp, SetExcess;
        public double SetMultiply = 1.0;

        /// <summary>
        /// Excess adds the ramped excess value on top of the minimum. Fixed replaces the whole
        /// demand with it, so the flow no longer follows current.
        /// </summary>
        public E_ExcessFlowType SetExcessType = E_ExcessFlowType.None;
        /// <summary>
        /// Previous-tick values that DoGasRamp steps from; they are paired with _currentFlow and
        /// _currentOffsetFlow.
        /// </summary>
        private double _setOffsetReturnFlow;
        private double _setSlopeReturnFlow;
        /// <summary>
        /// _currentMinFlow ramps toward SetMin, with _currentExcessFlow as its previous-tick value.
        /// _currentOffsetFlow ramps toward SetExcess.
        /// </summary>
        private double _currentMinFlow, _currentOffsetFlow, _currentExcessFlow;
        /// <summary>
        /// Pump setpoints. In LiquidMainController mode, DoGasFlow overwrites them with SetMin,
        /// SetOffset and SetSlope.
        /// </summary>
        public double PumpSetMin, PumpSetOffset, PumpSetSlope;
        /// <summary>
        /// DoWetDry maps 'A' to output 0 and any other character to 1. DoGasFlow writes the
        /// character itself into the main-channel MINF and SF strings.
        /// </summary>
        char _fuelCell;

        /// <summary>
        /// RampTimer reading at the last ramp step. It starts at 0, so the first step covers all
        /// the time since construction.
        /// </summary>
        public long LastRampTimeMS;
        public Stopwatch RampTimer = new Stopwatch();
        /// <summary>
        /// Starts wet. SetWetDry compares against this so that only a real change raises
        /// ChangeWetDry.
        /// </summary>
        private bool _wetMode = true;
        /// <summary>
        /// Both flags start true, so the first DoWetDry and DoGasFlow calls send their commands
        /// even if no setter ran.
        /// </summary>
        public bool ChangeWetDry = true;
        public bool ChangeFlow = true;
        /// <summary>
        /// Only starts true; the checks in DoMixTest and DoGasFlow can only clear it.
        /// </summary>
        public bool IsValid = true;
        public bool MixIsOn = false;
        public double PumpSetMultiply = 1.0;
        /// <summary>
        /// Lookups use List.Find, so only the first tank of each GasType takes part. DoGasFlow also
        /// reads TankList[0], so the list must not be empty when it runs.
        /// </summary>
        public List<GasTankClass> TankList;


        /// <summary>
        /// Called by DoMixTest for every tank to store the flow computed at the test current.
        /// </summary>
        public static void CalcMeasuredFlow(GasTankClass tank, double flow)
        {
            tank.Flow = flow;
        }

        /// <summary>
        /// Returns the Flow last stored by DoMixTest for the first tank of that type, or 0.0 when
        /// there is none.
        /// </summary>
        public double MixFlow(E_GasTank etank)
        {
            var tank = TankList.Find(x => x.GasType == etank);
            if (tank == null) return 0.0;
            return tank.Flow;
        }
        public double MainFlow()
        {
            var tank = TankList.Find(x => x.GasType == E_GasTank.Main);
            if (tank == null) return 0.0;
            return tank.Flow;
        }
        /// <summary>
        /// Sums the stored Flow of every tank except Pump-type ones. An empty list gives 0.0.
        /// </summary>
        public double TotalFlow()
        {
            double result = 0.0;
            foreach (var tank in TankList)
                if (tank.GasType != E_GasTank.Pump) result += tank.Flow;
            return result;
        }

        LoadShared _da;

        /// <summary>
        /// The timer starts here and is never reset, so RampTimer.ElapsedMilliseconds grows for the
        /// life of the object.
        /// </summary>
        public FlowClass(LoadShared ld, char side)
        {
            _da = ld;
            _fuelCell = side;
            TankList = new List<GasTankClass>();
            RampTimer.Start();
        }
        /// <summary>
        /// Raises ChangeWetDry only on an actual change, so repeated calls with the same value send
        /// nothing new.
        /// </summary>
        public void SetWetDry(bool newIsWet)
        {
            if (_wetMode != newIsWet)
            {
                _wetMode = newIsWet;
                ChangeWetDry = true;
            }
        }

        /// <summary>
        /// Only modes 0 and 1 are accepted; other values, or a call while EnableMix is false,
        /// return without raising ChangeFlow.
        /// </summary>
        public void SetMixMode(MsgSetReformMode msg)
        {
            if (msg.NewMode < 0) return;
            if (msg.NewMode > 1) return;
            if (!EnableMix) return;
            MixIsOn = (msg.NewMode == 1);

            ChangeFlow = true;
        }

        /// <summary>
        /// Turns the five requested gas concentrations into a Fraction on each mix tank and gives
        /// the main tank whatever share is left. It then raises ChangeFlow so that DoGasFlow
        /// resends.
        /// </summary>
        public void SetMixFlow(MsgSetReformFlow msg)
        {
            double[] mixPPM = new double[5];
            double defaultWeight = 1.0;
            double defaultAtomPercent = 1.0;
            mixPPM[0] = msg.Gas1;
            mixPPM[1] = msg.Gas2;
            mixPPM[2] = msg.Gas3;
            mixPPM[3] = msg.Gas4;
            mixPPM[4] = msg.Gas5;

            // Message slot i goes to the tank whose GasType number is i. Slots with no matching
            // tank are skipped and take nothing from the main share.
            for (int i = 0; i< 5; i++)
            {
                var mix = TankList.Find(x => (int)(x.GasType) == i);
                if (mix == null) continue;
                // Example: a tank with PPM 10000 and a requested 2000 gets Fraction 0.2. A tank
                // with PPM 0 gets 0, which avoids dividing by zero.
                mix.Fraction = mix.PPM > 0 ? mixPPM[i] / mix.PPM : 0;
                if (mix.Fraction < 0) mix.Fraction = 0;
                if (mix.Fraction > 1) mix.Fraction = 1;
                // Each clamped fraction is taken from the main tank's share. Two tanks at 0.6 each
                // would leave −0.2, because no floor is applied afterward.
                defaultWeight -= mix.Fraction;
                defaultAtomPercent -= mix.Fraction * mix.PPM / 1e6;
            }

            // Snaps rounding residue to exactly zero. For example, three fractions that sum to 1
            // within 1e-6 leave the main tank at 0.
            if (Math.Abs(defaultWeight) < 1e-6)
                defaultWeight = 0.0;


            var defMix = TankList.Find(x => x.GasType == E_GasTank.Main);
         
               
            
               
                   
                
            // Without a Main tank, the leftover share is dropped and only the mix fractions are
            // stored.
            if (defMix != null)
                defMix.Fraction = defaultWeight;

            ChangeFlow = true;
        }

        /// <summary>
        /// Runs only after SetWetDry changed the mode, or on the first call. It clears the flag so
        /// that the next call sends nothing.
        /// </summary>
        public void DoWetDry()
        {
            if (!ChangeWetDry) return;
            int fuelcell = _fuelCell == 'A' ? 0 : 1;
            // The second number is 0 for wet and 1 for dry.
            _da.lcomms.OutOk($"EXTDO {fuelcell} {(_wetMode ? 0 : 1)}");
            ChangeWetDry = false;
        }

        /// <summary>
        /// Works out each tank's flow at operating current lastI and checks whether it fits the span
        /// of each controller. It only clears IsValid and never sets it back to true.
        /// </summary>
        public void DoMixTest(double lastI)
        {
            if (TankList.Count == 0) return;
            double value = 0.0;
            double defaultMixFlow = 0.0;
            double[] mixFlow = new double[5];

            //calculate combined flow to operating point
            value = _currentFlow + SetSlope * lastI;
            // Example: _currentFlow 0.1, SetSlope 0.01 and lastI 20 give 0.3. With 10 cells this
            // becomes 3.0. A ramped minimum of 2 leaves it at 3.0, and SetMultiply 1 keeps it
            // there. A stack count of zero or less skips the multiply.
            if (_da.ls.CellStackNo > 0) value = value * _da.ls.CellStackNo;
            if (value < _currentMinFlow) value = _currentMinFlow;
            // The minimum floor is applied before SetMultiply, so the multiplier also scales the
            // floor.
            value *= SetMultiply;

            var mainTank = TankList.Find(x => x.GasType == E_GasTank.Main);
            // With gas on, the demand is split by Fraction. With gas off, every tank is later
            // given 0 flow, and only the main-span check still sees the full value.
            if (_da.ls.IsGasOn)
            {
                switch (SetExcessType)
                {
                    case E_ExcessFlowType.None:
                        break;
                    case E_ExcessFlowType.Excess:
                        value += _currentOffsetFlow;
                        break;
                    case E_ExcessFlowType.Fixed:
                        value = _currentOffsetFlow;
                        break;
                }

                // With no Main tank, the whole demand is treated as the main flow.
                defaultMixFlow = value;
                if (mainTank != null)
                    defaultMixFlow = value * mainTank.Fraction;

                // Mix tanks get a share only while MixIsOn. Otherwise their entries stay 0, so
                // they are stored as 0 flow.
                if (MixIsOn)
                    foreach (var mix in TankList)
                    {
                        int ix = (int)mix.GasType;
                        if (ix < 0) continue;
                        if (ix > 4) continue;
                        if (mix.GasType == E_GasTank.Main) continue;

                        // The span is 5 V times the summed range scales. For example, Scale 2,
                        // Scale2 10 and Scale3 0 give 60.
                        var mixCalcSpan = (mix.Scale + mix.Scale2 + mix.Scale3) * 5.0;
                        mixFlow[(int)mix.GasType] = value * mix.Fraction;
                        if (mixFlow[(int)mix.GasType] > mixCalcSpan)
                            IsValid = false;
                    }
            }
            else
                defaultMixFlow = value;

            // Each tank's flow: the main tank's share and each mix tank's, 0 with the gas off.
            foreach (var tank in TankList)
                CalcMeasuredFlow(tank, !_da.ls.IsGasOn ? 0 : tank == mainTank ? defaultMixFlow : (int)tank.GasType is >= 0 and <= 4 ? mixFlow[(int)tank.GasType] : 0);

            // The mix-tank checks and the stored flows above still apply when there is no Main
            // tank; only the main-span check is skipped.
            if (mainTank == null) return;

            switch (EnableGas)
            {
                case E_EnableGas.SingleMainController:
                case E_EnableGas.DualRangeMainController:
                    var calcSpan = (mainTank.Scale + mainTank.Scale2 + mainTank.Scale3) * 5.0;
                    if (defaultMixFlow > calcSpan)
                    {
                        IsValid = false;
                        break;
                    }
                    break;
                case E_EnableGas.LiquidMainController:
                    // Liquid span is the voltage headroom above OffsetV times Scale, with a 1%
                    // margin. For example, Scale 2 and OffsetV 1 give 2 × 4 × 1.01 = 8.08.
                    var fsp = mainTank.Scale * (5.0 - mainTank.OffsetV) * 1.01;
                    if (defaultMixFlow > fsp)
                        IsValid = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Moves the working minimum, offset and excess values toward their setpoints by at most
        /// SetRamp per minute. It steps once a second, or at once when ChangeFlow is already
        /// raised.
        /// </summary>
        public void DoGasRamp()
        {
            long elapsed = RampTimer.ElapsedMilliseconds;
            // The step is scaled to the real time since the last step. For example, SetRamp 60 and
            // 1500 ms give 1.5.
            double rampMaxVal = (elapsed - LastRampTimeMS ) * SetRamp / 60000.0;
            // ChangeFlow stays raised until DoGasFlow clears it. Calls made in between step again
            // with whatever small time has passed.
            if (ChangeFlow || (elapsed - LastRampTimeMS >= 1000))
            {

                if (SetRamp > 0)
                {
                    // Each pair of fields holds the working value and the value from the previous
                    // tick. A working value below or above its setpoint steps from the previous
                    // tick's value and is clamped at the setpoint, so it never overshoots.
                    if (_currentMinFlow < SetMin)
                    {
                        // Example: previous 0, SetMin 3 and a step of 1.5 give 1.5, then 3.0, then
                        // it holds at 3.0 because of the clamp.
                        _currentMinFlow = _currentExcessFlow + rampMaxVal;
                        if (_currentMinFlow > SetMin)
                            _currentMinFlow = SetMin;
                        _currentExcessFlow = _currentMinFlow;
                    }
                    if (_currentMinFlow > SetMin)
                    {
                        _currentMinFlow = _currentExcessFlow - rampMaxVal;
                        if (_currentMinFlow < SetMin)
                            _currentMinFlow = SetMin;
                        _currentExcessFlow = _currentMinFlow;
                    }

                    if (_currentFlow < SetOffset)
                    {
                        _currentFlow =  _setOffsetReturnFlow + rampMaxVal;
                        if (_currentFlow > SetOffset)
                            _currentFlow = SetOffset;
                        _setOffsetReturnFlow = _currentFlow;
                    }
                    if (_currentFlow > SetOffset)
                    {
                        _currentFlow = _setOffsetReturnFlow - rampMaxVal;
                        if (_currentFlow <  SetOffset)
                            _currentFlow = SetOffset;
                        _setOffsetReturnFlow = _currentFlow;
                    }
                    if (_currentOffsetFlow < SetExcess)
                    {
                        _currentOffsetFlow = _setSlopeReturnFlow + rampMaxVal;
                        if (_currentOffsetFlow > SetExcess)
                            _currentOffsetFlow = SetExcess;
                        _setSlopeReturnFlow = _currentOffsetFlow;
                    }
                    if (_currentOffsetFlow > SetExcess)
                    {
                        _currentOffsetFlow = _setSlopeReturnFlow - rampMaxVal;
                        if (_currentOffsetFlow < SetExcess)
                            _currentOffsetFlow = SetExcess;
                        _setSlopeReturnFlow = _currentOffsetFlow;
                    }
                    // The zeroing runs after the step, so while gas is off and purge is None no
                    // ramp progress is kept between ticks.
                    if (!_da.ls.IsGasOn && EnablePurge == E_EnablePurge.None)
                    {
                        _currentMinFlow = 0.0;
                        _currentFlow = 0.0;
                        _setOffsetReturnFlow = 0.0;
                        _currentOffsetFlow = 0.0;
                        _setSlopeReturnFlow = 0.0;
                        _currentExcessFlow = 0.0;
                    }
                    // Raised on every ramp step, even once the targets are reached. With SetRamp
                    // above zero, DoGasFlow therefore resends about once a second.
                    ChangeFlow = true;
                }
                else
                {
                    // Without a ramp the working values and their previous-tick copies jump to the
                    // setpoints together. ChangeFlow is left as it was.
                    _currentMinFlow = _currentExcessFlow = SetMin;
                    _currentFlow = _setOffsetReturnFlow = SetOffset;
                    _currentOffsetFlow = _setSlopeReturnFlow = SetExcess;
                }
                // Recorded only when a step actually ran, so the next step's size covers the whole
                // gap.
                LastRampTimeMS = elapsed;
            }
        }
        /// <summary>
        /// Converts the working flows into voltage settings for the main channel, its extra ranges,
        /// the mix valves and the pump. It then sends MINF and SF strings. It runs only when
        /// ChangeFlow is raised and clears it first.
        /// </summary>
        public void DoGasFlow()
        {
            if (!ChangeFlow) return;
            ChangeFlow = false;

            // Indexed by valve number, so valve numbers must lie within 0..5. Only slots 1..5
            // marked in validvalve are sent at the end.
            double[] mix = new double[6];
            double[] offset = new double[6];
            double[] slope = new double[6];
            bool[] validvalve = new bool[6];

            // The ret_ values are the main channel with its second and third ranges (suffixes 1
            // and 2). The tret_ values are the stack-scaled totals before splitting.
            double ret_critical = 0.0;
            double ret_offset = 0.0;
            double ret_slope = 0.0;
            double ret_critical1 = 0.0;
            double ret_offset1 = 0.0;
            double ret_slope1 = 0.0;
            double ret_critical2 = 0.0;
            double ret_offset2 = 0.0;
            double ret_slope2 = 0.0;
            double pump_min = 0.0;
            double pump_offset = 0.0;
            double pump_slope = 0.0;
            double tret_critical = 0.0;
            double tret_offset = 0.0;
            double tret_slope = 0.0;

            tret_critical = _currentMinFlow;
            // Unlike DoMixTest, the stack count multiplies here with no check, so a CellStackNo of
            // 0 zeroes the offset and slope. The minimum is not multiplied.
            tret_offset = _currentFlow * _da.ls.CellStackNo;
            tret_slope = SetSlope * _da.ls.CellStackNo;
            // The excess type applies only while the ramped excess value is above zero.
            if (_currentOffsetFlow > 0)
                switch (SetExcessType)
                {
                    case E_ExcessFlowType.None:
                        break;
                    case E_ExcessFlowType.Excess:
                        tret_critical += _currentOffsetFlow;
                        break;
                    case E_ExcessFlowType.Fixed:
                        tret_critical = _currentOffsetFlow;
                        tret_offset = 0;
                        tret_slope = 0;
                        break;
                    default:
                        break;
                }

            var mainTank = TankList.Find(x => x.GasType == E_GasTank.Main);
            switch (EnableGas)
            {
                case E_EnableGas.SingleMainController:
                case E_EnableGas.DualRangeMainController:
                    
                    if (_da.ls.IsGasOn)
                    {
                        ret_critical = tret_critical;
                        ret_offset = tret_offset;
                        ret_slope = tret_slope;
                        for (int i = 0; i < 5; i++)
                        {
                            var gasTank = TankList.Find(x => (int)(x.GasType) == i);
                            if (gasTank == null) continue;
                            // Tanks without a valve, or with Scale of zero or less, are skipped
                            // before any division by Scale.
                            if (gasTank.Valve < 0) continue;
                            if (gasTank.Scale <= 0) continue;
                            // The valve is marked even when MixIsOn is false, so that it is sent 0
                            // V rather than left unchanged.
                            validvalve[gasTank.Valve] = true;

                            if (MixIsOn)
                            {
                                mix[gasTank.Valve] = tret_critical * gasTank.Fraction;
                                // The tret_ values already carry the stack count.
                                offset[gasTank.Valve] = tret_offset * gasTank.Fraction;
                                slope[gasTank.Valve] = tret_slope * gasTank.Fraction;
                            }
                            else
                            {
                                mix[gasTank.Valve] = 0.0;
                                offset[gasTank.Valve] = 0.0;
                                slope[gasTank.Valve] = 0.0;
                            }

                            // Dividing by Scale turns a flow into volts on a 0–5 V controller
                            // scale.
                            mix[gasTank.Valve] /= gasTank.Scale;
                            offset[gasTank.Valve] /= gasTank.Scale;
                            slope[gasTank.Valve] /= gasTank.Scale;
                            if (gasTank.Valve2 > 0)
                            {
                                validvalve[gasTank.Valve2] = true;
                                // Example: Scale 1, Scale2 10 and a required 7 V leave Valve at 5
                                // V. Valve2 gets (7 − 5) × 0.1 = 0.2 V and a slope one tenth of
                                // Valve's.
                                double mixcal = gasTank.Scale2 > 0 ? gasTank.Scale/gasTank.Scale2 : 1.0;
                                slope[gasTank.Valve2] = slope[gasTank.Valve] * mixcal;
                                if (mix[gasTank.Valve] > 5.0)
                                {
                                    mix[gasTank.Valve2] = (mix[gasTank.Valve] - 5.0) * mixcal;
                                    mix[gasTank.Valve] = 5.0;
                                }
                                else
                                    mix[gasTank.Valve2] = 0.0;
                                offset[gasTank.Valve2] = -5.0;
                                if (slope[gasTank.Valve] > 0.0)
                                    offset[gasTank.Valve2] = -(5.0 - offset[gasTank.Valve]) * slope[gasTank.Valve2] / slope[gasTank.Valve];

                                if (offset[gasTank.Valve2] < -5.0) offset[gasTank.Valve2] = -5.0;
                                if (offset[gasTank.Valve] > 5.0) offset[gasTank.Valve] = 5.0;
                            }
                            // Valve3 overflows from Valve2 in the same way. Its slope uses Scale
                            // over Scale3 and its flow, in Valve2 volts, Scale2 over Scale3.
                            if (gasTank.Valve3 > 0)
                            {
                                validvalve[gasTank.Valve3] = true;
                                double mixcal = gasTank.Scale3 > 0 ? gasTank.Scale / gasTank.Scale3 : 1.0;
                                slope[gasTank.Valve3] = slope[gasTank.Valve] * mixcal;
                                if (mix[gasTank.Valve2] > 5.0)
                                {
                                    mix[gasTank.Valve3] = (mix[gasTank.Valve2] - 5.0) * (gasTank.Scale3 > 0 ? gasTank.Scale2 / gasTank.Scale3 : 1.0);
                                    mix[gasTank.Valve2] = 5.0;
                                }
                                else
                                    mix[gasTank.Valve3] = 0.0;
                                offset[gasTank.Valve3] = -5.0;
                                if (slope[gasTank.Valve2] > 0.0)
                                    offset[gasTank.Valve3] = -(5.0 - offset[gasTank.Valve2]) * slope[gasTank.Valve3] / slope[gasTank.Valve2];

                                if (offset[gasTank.Valve3] < -5.0) offset[gasTank.Valve3] = -5.0;
                                if (offset[gasTank.Valve2] > 5.0) offset[gasTank.Valve2] = 5.0;
                            }
                            // After any overflow split, a first range still above 5 V is clamped
                            // and marks the result invalid.
                            if (mix[gasTank.Valve] > 5.0)
                            {
                                mix[gasTank.Valve] = 5.0;
                                IsValid = false;
                            }
                            if (offset[gasTank.Valve] > 5.0)
                            {
                                offset[gasTank.Valve] = 5.0;
                                IsValid = false;
                            }
                            if (gasTank.Valve2 > 0)
                            {
                                if (mix[gasTank.Valve2] > 5.0)
                                {
                                    mix[gasTank.Valve2] = 5.0;
                                    IsValid = false;
                                }
                                if (offset[gasTank.Valve2] > 5.0)
                                {
                                    mix[gasTank.Valve2] = 5.0;
                                    IsValid = false;
                                }
                            }

                            if (gasTank.Valve3 > 0)
                            {
                                if (mix[gasTank.Valve3] > 5.0)
                                {
                                    mix[gasTank.Valve3] = 5.0;
                                    IsValid = false;
                                }
                                if (offset[gasTank.Valve3] > 5.0)
                                {
                                    mix[gasTank.Valve3] = 5.0;
                                    IsValid = false;
                                }
                            }


                        }

                        // After the mix loop, the main channel keeps only the Main tank's fraction
                        // of the totals.
                        if (mainTank != null)
                        {
                            ret_critical *= mainTank.Fraction;
                            ret_offset *= mainTank.Fraction;
                            ret_slope *= mainTank.Fraction;
                        }
                    }
                    else
                    {
                        // Gas off: purge mode picks the main-channel values. PurgeAtMinimum sends
                        // only the minimum, with offset and slope left at 0.
                        switch (EnablePurge)
                        {
                            case E_EnablePurge.None:
                                ret_critical = 0.0;
                                ret_offset = 0.0;
                                ret_slope = 0.0;
                                break;
                            case E_EnablePurge.PurgeAtMinimum:
                                ret_critical = tret_critical;
                                break;
                            case E_EnablePurge.PurgeAtCurrentControlRate:
                                ret_critical = tret_critical;
                                ret_offset = tret_offset;
                                ret_slope = tret_slope;
                                break;
                            default:
                                break;
                        }
                        // With gas off, mix valves get the raw totals times Fraction with no
                        // overflow split and no 5 V check. The main fraction is not applied here.
                        for (int i = 0; i < 5; i++)
                        {
                            var gasTank = TankList.Find(x => (int)(x.GasType) == i);
                            if (gasTank == null) continue;
                            if (gasTank.Valve < 0) continue;
                            if (gasTank.Scale <= 0) continue;
                            validvalve[gasTank.Valve] = true;
                            if (MixIsOn)
                            {
                                mix[gasTank.Valve] = tret_critical * gasTank.Fraction;
                                offset[gasTank.Valve] = tret_offset * gasTank.Fraction;
                                slope[gasTank.Valve] = tret_slope * gasTank.Fraction;
                            }
                            else
                            {
                                mix[gasTank.Valve] = 0.0;
                                offset[gasTank.Valve] = 0.0;
                                slope[gasTank.Valve] = 0.0;
                            }

                        }
                    }
                          // The main channel is split across ranges the same way as the mix tanks.
                          // Scale is divided on every path, so a Main tank with Scale 0 gives
                          // infinite volts.
                          if (mainTank != null)  
                    {
                        ret_critical /= mainTank.Scale;
                        ret_offset /= mainTank.Scale;
                        ret_slope /= mainTank.Scale;
                        if (mainTank.Valve2 > 0)
                        {
                            ret_slope1 = ret_slope * mainTank.Scale / mainTank.Scale2;
                            if (ret_critical > 5.0)
                            {
                                ret_critical1 = (ret_critical - 5.0) * mainTank.Scale / mainTank.Scale2;
                                ret_critical = 5.0;
                            }
                            else
                                ret_critical1 = 0.0;
                            ret_offset1 = -5.0;
                            if (ret_slope > 0.0)
                                ret_offset1 = -(5.0 - ret_offset) * ret_slope1 / ret_slope;
                            if (ret_offset1 < -5.0) ret_offset1 = -5.0;
                            if (ret_offset > 5.0) ret_offset = 5.0;
                        }
                        // The third-range slope is derived from the first range's slope, not the
                        // second's.
                        if (mainTank.Valve3 > 0)
                        {
                            ret_slope2 = ret_slope * mainTank.Scale / mainTank.Scale3;
                            if (ret_critical1 > 5.0)
                            {
                                // The third range overflows using Scale2 over Scale3, as the mix
                                // tanks do.
                                ret_critical2 = (ret_critical1 - 5.0) * mainTank.Scale2 / mainTank.Scale3;
                                ret_critical1 = 5.0;
                            }
                            else
                                ret_critical2 = 0.0;
                            ret_offset2 = -5.0;
                            if (ret_slope1 > 0.0)
                                ret_offset2 = -(5.0 - ret_offset1) * ret_slope2 / ret_slope1;
                            if (ret_offset2 < -5.0) ret_offset2 = -5.0;
                            if (ret_offset1 > 5.0) ret_offset1 = 5.0;
                        }
                    }
                    
                    break;
                case E_EnableGas.None:
                    // No commands are sent at all, not even pump values.
                    return;
                default:
                    break;
            }

            // In liquid mode the pump values come from the main tank and the main setpoints.
            // Otherwise EnablePump needs a Pump-type tank, and without one the method returns
            // before sending anything, including the main values worked out above.
            if (EnableGas == E_EnableGas.LiquidMainController || EnablePump)
            {
                var pumpTank = TankList.Find(x => x.GasType == E_GasTank.Pump);
                if (EnableGas == E_EnableGas.LiquidMainController) pumpTank = mainTank;
                if (pumpTank == null) return;

                if (EnableGas == E_EnableGas.LiquidMainController)
                {
                    PumpSetMin = SetMin;
                    PumpSetOffset = SetOffset;
                    PumpSetSlope = SetSlope;
                }

               

                if (!_da.ls.IsGasOn)
                {
                    pump_min = PumpSetMin;
                    pump_offset = PumpSetOffset;
                    pump_slope = PumpSetSlope;
                    // While gas is off, the pump gets its purge values only when EnablePurgePump
                    // is set.
                    if (EnablePurgePump != E_EnablePurge.None)
                    {
                        if (EnablePurgePump == E_EnablePurge.PurgeAtCurrentControlRate)
                        {
                            pump_offset = PumpSetOffset * _da.ls.CellStackNo;
                            pump_slope = PumpSetSlope * _da.ls.CellStackNo;
                        }

                        pump_min = PumpSetMin;
                        // Flow-to-volts for the pump adds OffsetV. For example, OffsetV 1, Scale 2
                        // and a minimum of 4 give 3 V, then MinV raises any lower result.
                        if (pump_min > 0)
                            pump_min = pumpTank.OffsetV + pump_min / pumpTank.Scale;
                        else
                            pump_min = pumpTank.OffsetV;
                        if (pump_min < pumpTank.MinV) pump_min = pumpTank.MinV;
                        if (pump_offset > 0)
                            pump_offset = pumpTank.OffsetV + pump_offset / pumpTank.Scale;
                        else
                            pump_offset = pumpTank.OffsetV;
                        pump_slope /= pumpTank.Scale;

                    }
                }
                else
                {
                    pump_min = PumpSetMin;
                    pump_offset = PumpSetOffset * _da.ls.CellStackNo;
                    pump_slope = PumpSetSlope * _da.ls.CellStackNo;
                    if (pump_min > 0)
                        pump_min = pumpTank.OffsetV + pump_min / pumpTank.Scale;
                    else
                        pump_min = pumpTank.OffsetV;
                    if (pump_min < pumpTank.MinV) pump_min = pumpTank.MinV;
                    if (pump_offset > 0)
                        pump_offset = pumpTank.OffsetV + pump_offset / pumpTank.Scale;
                    else
                        pump_offset = pumpTank.OffsetV;
                    pump_slope /= pumpTank.Scale;
                }

                // All-zero pump setpoints send 0 V instead of OffsetV or MinV.
                if (PumpSetMin == 0.0 && PumpSetOffset == 0.0 && PumpSetSlope == 0.0)
                {
                    pump_min = 0.0;
                    pump_offset = 0.0;
                    pump_slope = 0.0;
                }

                // Valve 0 means the pump uses the main channel's MINF and SF strings, replacing
                // the gas values. Any other valve gets its own numbered slot.
                if (pumpTank.Valve == 0)
                {
                    ret_critical = pump_min;
                    ret_offset = pump_offset;
                    ret_slope = pump_slope;
                }
                else
                {
                    validvalve[pumpTank.Valve] = true;
                    mix[pumpTank.Valve] = pump_min;
                    offset[pumpTank.Valve] = pump_offset;
                    slope[pumpTank.Valve] = pump_slope;
                }


            }
            

            // Only the minimum and offset are capped at 5 V; the slope is sent as computed.
            if (ret_critical > 5.0)
            {
                ret_critical = 5.0;
                IsValid = false;
            }
            if (ret_offset > 5.0)
            {
                ret_offset = 5.0;
                IsValid = false;
            }
            // The main channel is addressed by the side character. Values are formatted through
            // _da.lg.FloatToStrShort.
            _da.lcomms.OutOk($"MINF {_fuelCell} {_da.lg.FloatToStrShort(ret_critical)}");
            _da.lcomms.OutOk($"SF {_fuelCell} {_da.lg.FloatToStrShort(ret_offset)} {_da.lg.FloatToStrShort(ret_slope)}");
            
            // The second and third main ranges go to the valves named on the first tank in
            // TankList. This indexer throws on an empty list.
            if (TankList[0].Valve2 > 0)
            {
                if (ret_critical1 > 5.0)
                {
                    ret_critical1 = 5.0;
                    IsValid = false;
                }
                if (ret_offset1 > 5.0)
                {
                    ret_critical1 = 5.0;
                    IsValid = false;
                }

                // These slots may overwrite values that a mix tank or the pump wrote to the same
                // valve number earlier.
                validvalve[TankList[0].Valve2] = true;
                mix[TankList[0].Valve2] = ret_critical1;
                offset[TankList[0].Valve2] = ret_offset1;
                slope[TankList[0].Valve2] = ret_slope1;
            }
            if (TankList[0].Valve3 > 0)
            {
                if (ret_critical2 > 5.0)
                {
                    ret_critical2 = 5.0;
                    IsValid = false;
                }
                if (ret_offset2 > 5.0)
                {
                    ret_critical2 = 5.0;
                    IsValid = false;
                }
                validvalve[TankList[0].Valve3] = true;
                mix[TankList[0].Valve3] = ret_critical2;
                offset[TankList[0].Valve3] = ret_offset2;
                slope[TankList[0].Valve3] = ret_slope2;
            }

            // Slot 0 is never sent here, so a mix valve numbered 0 is marked but produces no
            // command.
            for (int i = 1; i<=5; i++)
                if (validvalve[i])
                {
                    _da.lcomms.OutOk($"MINF {i} {_da.lg.FloatToStrShort(mix[i])}");
                    _da.lcomms.OutOk($"SF {i} {_da.lg.FloatToStrShort(offset[i])} {_da.lg.FloatToStrShort(slope[i])}");
                }
        }



    }
}
