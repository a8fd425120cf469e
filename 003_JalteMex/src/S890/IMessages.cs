using System.Text.Json.Serialization;

namespace JalteMex.S890;

/// <summary>Messages exchanged with the measurement system.</summary>
public interface IMessages
{
    /// <summary>Base class of query messages.</summary>
    [JsonDerivedType(typeof(MsgBase), "MsgBase")]
    [JsonDerivedType(typeof(MsgGetConfig), "MsgGetConfig")]
    [JsonDerivedType(typeof(MsgGetStatus), "MsgGetStatus")]
    [JsonDerivedType(typeof(MsgGetCellValue), "MsgGetCellValue")]
    [JsonDerivedType(typeof(MsgGetReformAFlow), "MsgGetReformAFlow")]
    [JsonDerivedType(typeof(MsgGetReformCFlow), "MsgGetReformCFlow")]
    [JsonDerivedType(typeof(MsgGetAux892), "MsgGetAux892")]
    [JsonDerivedType(typeof(MsgGetAuxControl), "MsgGetAuxControl")]
    [JsonDerivedType(typeof(MsgGet880Status), "MsgGet880Status")]
    [JsonDerivedType(typeof(MsgGet880HFRPoint), "MsgGet880HFRPoint")]
    [JsonDerivedType(typeof(MsgGet880SweepPoint), "MsgGet880SweepPoint")]
    [JsonDerivedType(typeof(MsgGetStandby), "MsgGetStandby")]
    [JsonDerivedType(typeof(MsgGet885Status), "MsgGet885Status")]
    [JsonDerivedType(typeof(MsgGet885EIPoint), "MsgGet885EIPoint")]
    [JsonDerivedType(typeof(MsgGet880_885Status), "MsgGet880_885Status")]
    [JsonDerivedType(typeof(MsgGet880_885SweepPoint), "MsgGet880_885SweepPoint")]
    public class MsgBase
    {
    }
    /// <summary>Get configuration class.</summary>
    public class MsgGetConfig : MsgBase
    {
    }
    /// <summary>Get status class.</summary>
    public class MsgGetStatus : MsgBase
    {
        /// <summary>Clear alarms.</summary>
        public bool ClearAlarms { get; set; }
    }
    /// <summary>Get cell value class.</summary>
    public class MsgGetCellValue : MsgBase
    {
        /// <summary>Point number.</summary>
        public int PointNumber { get; set; }
    }
    /// <summary>Get reformer A flow class.</summary>
    public class MsgGetReformAFlow : MsgBase
    {
    }
    /// <summary>Get reformer C flow class.</summary>
    public class MsgGetReformCFlow : MsgBase
    {
    }
    /// <summary>Get 892 auxiliary values class.</summary>
    public class MsgGetAux892 : MsgBase
    {
    }
    /// <summary>Get auxiliary control class.</summary>
    public class MsgGetAuxControl : MsgBase
    {
    }
    /// <summary>Get 880 status class.</summary>
    public class MsgGet880Status : MsgBase
    {
    }
    /// <summary>Get 880 HFR point class.</summary>
    public class MsgGet880HFRPoint : MsgBase
    {
    }
    /// <summary>Get 880 sweep point class.</summary>
    public class MsgGet880SweepPoint : MsgBase
    {
    }
    /// <summary>Get standby class.</summary>
    public class MsgGetStandby : MsgBase
    {
    }
    /// <summary>Get 885 status class.</summary>
    public class MsgGet885Status : MsgBase
    {
    }
    /// <summary>Get 885 E/I point class.</summary>
    public class MsgGet885EIPoint : MsgBase
    {
    }
    /// <summary>Get 880/885 status class.</summary>
    public class MsgGet880_885Status : MsgBase
    {
    }
    /// <summary>Get 880/885 sweep point class.</summary>
    public class MsgGet880_885SweepPoint : MsgBase
    {
    }

    /// <summary>A message to asynchronous tasks.</summary>
    [JsonDerivedType(typeof(MsgAsyncBase), "MsgAsyncBase")]
    [JsonDerivedType(typeof(MsgTerminate), "MsgTerminate")]
    [JsonDerivedType(typeof(MsgSetMeasRate), "MsgSetMeasRate")]
    [JsonDerivedType(typeof(MsgSetCellType), "MsgSetCellType")]
    [JsonDerivedType(typeof(MsgSetCellLimits), "MsgSetCellLimits")]
    [JsonDerivedType(typeof(MsgSetPSTATRelay), "MsgSetPSTATRelay")]
    [JsonDerivedType(typeof(MsgSetLoadMode), "MsgSetLoadMode")]
    [JsonDerivedType(typeof(MsgSetLoadControl), "MsgSetLoadControl")]
    [JsonDerivedType(typeof(MsgSetLoadLock), "MsgSetLoadLock")]
    [JsonDerivedType(typeof(MsgSetLoadIRLock), "MsgSetLoadIRLock")]
    [JsonDerivedType(typeof(MsgSetBandwidth), "MsgSetBandwidth")]
    [JsonDerivedType(typeof(MsgSetExtAtten), "MsgSetExtAtten")]
    [JsonDerivedType(typeof(MsgSetGasMode), "MsgSetGasMode")]
    [JsonDerivedType(typeof(MsgSetGasFlow), "MsgSetGasFlow")]
    [JsonDerivedType(typeof(MsgSetGasFlowMultiply), "MsgSetGasFlowMultiply")]
    [JsonDerivedType(typeof(MsgSetGasFlowRamp), "MsgSetGasFlowRamp")]
    [JsonDerivedType(typeof(MsgSetReformAMode), "MsgSetReformAMode")]
    [JsonDerivedType(typeof(MsgSetReformAFlow), "MsgSetReformAFlow")]
    [JsonDerivedType(typeof(MsgSetReformCMode), "MsgSetReformCMode")]
    [JsonDerivedType(typeof(MsgSetReformCFlow), "MsgSetReformCFlow")]
    [JsonDerivedType(typeof(MsgSetTemperature), "MsgSetTemperature")]
    [JsonDerivedType(typeof(MsgSetTemperatureLimits), "MsgSetTemperatureLimits")]
    [JsonDerivedType(typeof(MsgSetTemperatureMinLimits), "MsgSetTemperatureMinLimits")]
    [JsonDerivedType(typeof(MsgSetTemperatureMode), "MsgSetTemperatureMode")]
    [JsonDerivedType(typeof(MsgSetTemperatureRamp), "MsgSetTemperatureRamp")]
    [JsonDerivedType(typeof(MsgSetArbList), "MsgSetArbList")]
    [JsonDerivedType(typeof(MsgSetArbRepeat), "MsgSetArbRepeat")]
    [JsonDerivedType(typeof(MsgSetErrorClear), "MsgSetErrorClear")]
    [JsonDerivedType(typeof(MsgSetGasBurp), "MsgSetGasBurp")]
    [JsonDerivedType(typeof(MsgSetAlarm), "MsgSetAlarm")]
    [JsonDerivedType(typeof(MsgSetSlopeI), "MsgSetSlopeI")]
    [JsonDerivedType(typeof(MsgSetSlopeE), "MsgSetSlopeE")]
    [JsonDerivedType(typeof(MsgSetSlopeP), "MsgSetSlopeP")]
    [JsonDerivedType(typeof(MsgSetGasWetDry), "MsgSetGasWetDry")]
    [JsonDerivedType(typeof(MsgSet890Bits), "MsgSet890Bits")]
    [JsonDerivedType(typeof(MsgSetGasPressureMode), "MsgSetGasPressureMode")]
    [JsonDerivedType(typeof(MsgSetGasPressure), "MsgSetGasPressure")]
    [JsonDerivedType(typeof(MsgSetGasPressure2), "MsgSetGasPressure2")]
    [JsonDerivedType(typeof(MsgSetClampPressure), "MsgSetClampPressure")]
    [JsonDerivedType(typeof(MsgSetFastPurge), "MsgSetFastPurge")]
    [JsonDerivedType(typeof(MsgTriggerFastPurge), "MsgTriggerFastPurge")]
    [JsonDerivedType(typeof(MsgSetAuxControl), "MsgSetAuxControl")]
    [JsonDerivedType(typeof(MsgSet880HFR), "MsgSet880HFR")]
    [JsonDerivedType(typeof(MsgSet880SweepClear), "MsgSet880SweepClear")]
    [JsonDerivedType(typeof(MsgSet880SweepAdd), "MsgSet880SweepAdd")]
    [JsonDerivedType(typeof(MsgSet880SweepMode), "MsgSet880SweepMode")]
    [JsonDerivedType(typeof(MsgSet880Mux), "MsgSet880Mux")]
    [JsonDerivedType(typeof(MsgSet890eCurrentRange), "MsgSet890eCurrentRange")]
    [JsonDerivedType(typeof(MsgSetPumpFlow), "MsgSetPumpFlow")]
    [JsonDerivedType(typeof(MsgSetPumpFlowC), "MsgSetPumpFlowC")]
    [JsonDerivedType(typeof(MsgSet890eMux), "MsgSet890eMux")]
    [JsonDerivedType(typeof(MsgSetStandby), "MsgSetStandby")]
    [JsonDerivedType(typeof(MsgResetStandby), "MsgResetStandby")]
    [JsonDerivedType(typeof(MsgSet885Clear), "MsgSet885Clear")]
    [JsonDerivedType(typeof(MsgSet885AddOC), "MsgSet885AddOC")]
    [JsonDerivedType(typeof(MsgSet885AddPStatic), "MsgSet885AddPStatic")]
    [JsonDerivedType(typeof(MsgSet885AddPCycle), "MsgSet885AddPCycle")]
    [JsonDerivedType(typeof(MsgSet885AddGStatic), "MsgSet885AddGStatic")]
    [JsonDerivedType(typeof(MsgSet885AddGCycle), "MsgSet885AddGCycle")]
    [JsonDerivedType(typeof(MsgSet885AddRepeatBegin), "MsgSet885AddRepeatBegin")]
    [JsonDerivedType(typeof(MsgSet885AddRepeatEnd), "MsgSet885AddRepeatEnd")]
    [JsonDerivedType(typeof(MsgSet885Pstat), "MsgSet885Pstat")]
    [JsonDerivedType(typeof(MsgSet885Limits), "MsgSet885Limits")]
    [JsonDerivedType(typeof(MsgSet885Mode), "MsgSet885Mode")]
    [JsonDerivedType(typeof(MsgSet885Term), "MsgSet885Term")]
    [JsonDerivedType(typeof(MsgSet885Booster), "MsgSet885Booster")]
    [JsonDerivedType(typeof(MsgSetMultiGas), "MsgSetMultiGas")]
    [JsonDerivedType(typeof(MsgSet894Bits), "MsgSet894Bits")]
    [JsonDerivedType(typeof(MsgSetDrainFill), "MsgSetDrainFill")]
    [JsonDerivedType(typeof(MsgSet880_885SweepClear), "MsgSet880_885SweepClear")]
    [JsonDerivedType(typeof(MsgSet880_885SweepAdd), "MsgSet880_885SweepAdd")]
    [JsonDerivedType(typeof(MsgSet880_885SweepMode), "MsgSet880_885SweepMode")]
    [JsonDerivedType(typeof(MsgSetPSRelay), "MsgSetPSRelay")]
    [JsonDerivedType(typeof(MsgSetPSOn), "MsgSetPSOn")]
    [JsonDerivedType(typeof(MsgSetPSControl), "MsgSetPSControl")]
    [JsonDerivedType(typeof(MsgSetPSLimits), "MsgSetPSLimits")]
    [JsonDerivedType(typeof(MsgSetPSBoost), "MsgSetPSBoost")]
    [JsonDerivedType(typeof(MsgSetPSBoostLimits), "MsgSetPSBoostLimits")]
    [JsonDerivedType(typeof(MsgSimulateUnhandledException), "MsgSimulateUnhandledException")]
    public class MsgAsyncBase
    {
    }

    /// <summary>Asynchronous task termination message class.</summary>
    public class MsgTerminate : MsgAsyncBase
    {
    }
    /// <summary>Measurement mode class.</summary>
    public class MsgSetMeasRate : MsgAsyncBase
    {
        /// <summary>Maximum Temperature in K.</summary>
        public double MaxT { get; set; }
        /// <summary>Minimum Temperature in K.</summary>
        public double MinT { get; set; }
        /// <summary>Potential step (in variable mode), and/or
        /// max. step (in variable step mode).</summary>
        public double DeltaE { get; set; }
        /// <summary>Current step (in varigalvanostatic mode), and/or
        /// max. step (in variable step mode).</summary>
        public double DeltaI { get; set; }
        /// <summary>Use DeltaI in variable step mode.</summary>
        public bool UseDeltaI { get; set; }
        /// <summary>Use DeltaE in variable step mode.</summary>
        public bool UseDeltaE { get; set; }
        /// <summary>Number of readings to average.</summary>
        public int AvgNo { get; set; }
    }
    /// <summary>Cell type class.</summary>
    public class MsgSetCellType : MsgAsyncBase
    {
        /// <summary>Cell surface area.</summary>
        public double SurfaceArea { get; set; }
        /// <summary>Number of stacks.</summary>
        public int StackNo { get; set; }
    }
    /// <summary>Cell limits class.</summary>
    public class MsgSetCellLimits : MsgAsyncBase
    {
        /// <summary>Minimum cell voltage.</summary>
        public double MinE { get; set; }
        /// <summary>Cell voltage at which cell will chosen to shut down.</summary>
        public double ShutDownE { get; set; }
        /// <summary>Maximum cell current.</summary>
        public double MaxI { get; set; }
        /// <summary>Cell current at which cell will chosen to shut down.</summary>
        public double ShutDownI { get; set; }
        /// <summary>Maximum cell power.</summary>
        public double MaxP { get; set; }
        /// <summary>Cell power at which cell will chosen to shut down.</summary>
        public double ShutDownP { get; set; }
        /// <summary>Cell temperature at which cell will chosen to shut down.</summary>
        public double ShutDownTMP { get; set; }
    }
    /// <summary>PSTAT relay mode class.</summary>
    public class MsgSetPSTATRelay : MsgAsyncBase
    {
        /// <summary>Relay off or on.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Load mode class.</summary>
    public class MsgSetLoadMode : MsgAsyncBase
    {
        /// <summary>Load off or on.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Load control class.</summary>
    public class MsgSetLoadControl : MsgAsyncBase
    {
        /// <summary>Load control mode.</summary>
        public int NewMode { get; set; }
        /// <summary>Load control new value.</summary>
        public double NewValue { get; set; }
    }
    /// <summary>Load lock class.</summary>
    public class MsgSetLoadLock : MsgAsyncBase
    {
        /// <summary>Lock off or on.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Load IR lock class.</summary>
    public class MsgSetLoadIRLock : MsgAsyncBase
    {
        /// <summary>Lock off, I/2, or I.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Bandwidth class.</summary>
    public class MsgSetBandwidth : MsgAsyncBase
    {
        /// <summary>Bandwidth (low, med, or high).</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Pre-gain attenuator.</summary>
    public class MsgSetExtAtten : MsgAsyncBase
    {
        /// <summary>Attenuator (auto, off, or on).</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Gas mode class.</summary>
    public class MsgSetGasMode : MsgAsyncBase
    {
        /// <summary>Gas mode (?, pause, flow, or vent).</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Gas flow class.</summary>
    public class MsgSetGasFlow : MsgAsyncBase
    {
        /// <summary>Anode flow.</summary>
        public double AnodeMin { get; set; }
        /// <summary>
        /// Anode offset; for mass-flow anodes, absolute addend;
        /// for split-A anodes, the wet anode set point.
        /// </summary>
        public double AnodeOffset { get; set; }
        /// <summary>
        /// Anode slope; for mass-flow anodes, flow multiplier;
        /// for split-A anodes, the dry anode set point.
        /// </summary>
        public double AnodeSlope { get; set; }
        /// <summary>Cathode flow.</summary>
        public double CathodeMin { get; set; }
        /// <summary>
        /// Cathode offset; for mass-flow anodes, absolute addend;
        /// for split-A anodes, the wet anode set point.
        /// </summary>
        public double CathodeOffset { get; set; }
        /// <summary>
        /// Cathode slope; for mass-flow anodes, flow multiplier;
        /// for split-A anodes, the dry anode set point.
        /// </summary>
        public double CathodeSlope { get; set; }
    }
    /// <summary>Gas flow multiply class.</summary>
    public class MsgSetGasFlowMultiply : MsgAsyncBase
    {
        /// <summary>Anode flow multiplier.</summary>
        public double AnodeMultiply { get; set; }
        /// <summary>Cathode flow multiplier.</summary>
        public double CathodeMultiply { get; set; }
    }
    /// <summary>Gas flow ramp rate class.</summary>
    public class MsgSetGasFlowRamp : MsgAsyncBase
    {
        /// <summary>Anode flow ramp rate.</summary>
        public double AnodeRampRate { get; set; }
        /// <summary>Cathode flow ramp rate.</summary>
        public double CathodeRampRate { get; set; }
    }
    /// <summary>Reformer mode class.</summary>
    public class MsgSetReformMode : MsgAsyncBase
    {
        /// <summary>Reformer mode (Vent or Open).</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Reformer A mode class.</summary>
    public class MsgSetReformAMode : MsgSetReformMode
    {
    }
    /// <summary>Reformer C mode class.</summary>
    public class MsgSetReformCMode : MsgSetReformMode
    {
    }
    /// <summary>Reformer flow class.</summary>
    public class MsgSetReformFlow : MsgAsyncBase
    {
        /// <summary>Gas flow (nitrogen-equivalent percentages).</summary>
        public double Gas1 { get; set; }
        /// <summary>Gas flow (nitrogen-equivalent percentages).</summary>
        public double Gas2 { get; set; }
        /// <summary>Gas flow (nitrogen-equivalent percentages).</summary>
        public double Gas3 { get; set; }
        /// <summary>Gas flow (nitrogen-equivalent percentages).</summary>
        public double Gas4 { get; set; }
        /// <summary>Gas flow (nitrogen-equivalent percentages).</summary>
        public double Gas5 { get; set; }
        /// <summary>Volumetric or carbon units</summary>
        public int CalcMode { get; set; }
    }
    /// <summary>Reformer A flow class.</summary>
    public class MsgSetReformAFlow : MsgSetReformFlow
    {
    }
    /// <summary>Reformer C flow class.</summary>
    public class MsgSetReformCFlow : MsgSetReformFlow
    {
    }
    /// <summary>Temperature class.</summary>
    public class MsgSetTemperature : MsgAsyncBase
    {
        /// <summary>Temperature set-point.</summary>
        public double Temp1 { get; set; }
        /// <summary>Temperature set-point.</summary>
        public double Temp2 { get; set; }
        /// <summary>Temperature set-point.</summary>
        public double Temp3 { get; set; }
        /// <summary>Temperature set-point.</summary>
        public double Temp4 { get; set; }
    }
    /// <summary>Temperature limits class.</summary>
    public class MsgSetTemperatureLimits : MsgAsyncBase
    {
        /// <summary>Temperature setpoint.</summary>
        public double Temp1 { get; set; }
        /// <summary>Temperature setpoint.</summary>
        public double Temp2 { get; set; }
        /// <summary>Temperature setpoint.</summary>
        public double Temp3 { get; set; }
        /// <summary>Temperature setpoint.</summary>
        public double Temp4 { get; set; }
    }
    /// <summary>Temperature minimum limits class.</summary>
    public class MsgSetTemperatureMinLimits : MsgAsyncBase
    {
        /// <summary>Temperature setpoint.</summary>
        public double Temp1 { get; set; }
        /// <summary>Temperature setpoint.</summary>
        public double Temp2 { get; set; }
        /// <summary>Temperature setpoint.</summary>
        public double Temp3 { get; set; }
        /// <summary>Temperature setpoint.</summary>
        public double Temp4 { get; set; }
    }
    /// <summary>Temperature mode class.</summary>
    public class MsgSetTemperatureMode : MsgAsyncBase
    {
        /// <summary>Cell block temperature (off, free, following, or leading).</summary>
        public int Temp1 { get; set; }
        /// <summary>Anode temperature (off, free, following, or leading)</summary>
        public int Temp2 { get; set; }
        /// <summary>Cathode temperature (off, free, following, or leading)</summary>
        public int Temp3 { get; set; }
        /// <summary>Reformer temperature (off, free, following, or leading)</summary>
        public int Temp4 { get; set; }
        /// <summary>Cell block temperature (off, free, following, or leading).</summary>
        public int Follow1 { get; set; }
        /// <summary>Anode temperature (off, free, following, or leading)</summary>
        public int Follow2 { get; set; }
        /// <summary>Cathode temperature (off, free, following, or leading)</summary>
        public int Follow3 { get; set; }
        /// <summary>Reformer temperature (off, free, following, or leading)</summary>
        public int Follow4 { get; set; }
    }
    /// <summary>Temperature ramp rate class.</summary>
    public class MsgSetTemperatureRamp : MsgAsyncBase
    {
        /// <summary>Temperature ramp rate (K/sec).</summary>
        public double Temp1 { get; set; }
        /// <summary>Temperature ramp rate (K/sec).</summary>
        public double Temp2 { get; set; }
        /// <summary>Temperature ramp rate (K/sec).</summary>
        public double Temp3 { get; set; }
        /// <summary>Temperature ramp rate (K/sec).</summary>
        public double Temp4 { get; set; }
    }
    /// <summary>Arbitrary waveform list class.</summary>
    public class MsgSetArbList : MsgAsyncBase
    {
        /// <summary>Number of points 1..1000.</summary>
        public int PointNo { get; set; }
        /// <summary>An array of points.</summary>
        public double[] Points { get; set; }
    }
    /// <summary>Arbitrary waveform repeat class.</summary>
    public class MsgSetArbRepeat : MsgAsyncBase
    {
        /// <summary>Repeat number 1..200.</summary>
        public int RepeatNo { get; set; }
    }
    /// <summary>Error clear class.</summary>
    public class MsgSetErrorClear : MsgAsyncBase
    {
    }
    /// <summary>Gas burp class.</summary>
    public class MsgSetGasBurp : MsgAsyncBase
    {
        /// <summary>Anode burp interval.</summary>
        public double AnodeBurpInterval { get; set; }
        /// <summary>Anode burp duration.</summary>
        public double AnodeBurpDuration { get; set; }
        /// <summary>Cathode burp interval.</summary>
        public double CathodeBurpInterval { get; set; }
        /// <summary>Cathode burp duration.</summary>
        public double CathodeBurpDuration { get; set; }
    }
    /// <summary>Alarm class.</summary>
    public class MsgSetAlarm : MsgAsyncBase
    {
        /// <summary>Alarm Source.</summary>
        public int AlarmSource { get; set; }
        /// <summary>Alarm Type.</summary>
        public int AlarmType { get; set; }
    }
    /// <summary>Store explicit load current slope class.</summary>
    public class MsgSetSlopeI : MsgAsyncBase
    {
        /// <summary>New calibration value or 0 for a query.</summary>
        public double NewValue { get; set; }
    }
    /// <summary>Store explicit load voltage slope class.</summary>
    public class MsgSetSlopeE : MsgAsyncBase
    {
        /// <summary>New calibration value or 0 for a query.</summary>
        public double NewValue { get; set; }
        /// <summary>New calibration value or 0 for a query.</summary>
        public double NewValue2 { get; set; }
    }
    /// <summary>Store pressure intercept class.</summary>
    public class MsgSetSlopeP : MsgAsyncBase
    {
        /// <summary>New calibration value or 0 for a query.</summary>
        public double NewValue { get; set; }
    }
    /// <summary>Store explicit gas humidification class.</summary>
    public class MsgSetGasWetDry : MsgAsyncBase
    {
        /// <summary>Anode humidifier bubble indicator.</summary>
        public int AnodeWet { get; set; }
        /// <summary>Cathode humidifier bubble indicator.</summary>
        public int CathodeWet { get; set; }
    }
    /// <summary>Sets 890 board parameters.</summary>
    public class MsgSet890Bits : MsgAsyncBase
    {
        /// <summary>Bit field specificying board parameters.
        /// V1: 400: fan diagnostics OFF.
        /// V2: 800: restore nitrogen defaults.
        /// V4: 0x1000: restore 884 nitrogen defaults.
        /// V5: 0x2000: post high ambient temperature warning.
        /// </summary>
        public int Bits { get; set; }
    }
    /// <summary>Pressure mode class.</summary>
    public class MsgSetGasPressureMode : MsgAsyncBase
    {
        /// <summary>Pressure Mode 0=ignore, 'S'=set.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Gas press min and max limits class.</summary>
    public class MsgSetGasPressure : MsgAsyncBase
    {
        /// <summary>Anode minimum pressure in kPa. or 0 to ignore.</summary>
        public double AnodePressure { get; set; }
        /// <summary>Anode extra flow above FlowMin before fault in SCCM.</summary>
        public double AnodeExcessFlow { get; set; }
        /// <summary>Cathode minimum pressure in kPa or 0 to ignore.</summary>
        public double CathodePressure { get; set; }
        /// <summary>Cathode extra flow above FlowMin before fault in SCCM.</summary>
        public double CathodeExcessFlow { get; set; }
        /// <summary>Time to settle after valves open SEC.</summary>
        public double SettlePreTime { get; set; }
        /// <summary>Time to settle after valves close SEC.</summary>
        public double SettlePostTime { get; set; }
        /// <summary>Max difference + - in cell pressure during load activation.</summary>
        public double MaxDifferential { get; set; }
        /// <summary>Maximum cell pressure in kPa.</summary>
        public double MaxPressure { get; set; }
        /// <summary>Anode flow type (0xff: negative pressure only; high when valve closes).</summary>
        public double AnodeFlowType { get; set; }
        /// <summary>Cathode flow type (0xff: negative pressure only; high when valve closes).</summary>
        public double CathodeFlowType { get; set; }
        /// <summary>Ramp rate if > 0.</summary>
        public double RampRate { get; set; }
        /// <summary>Ramp step time.</summary>
        public double RampStepTime { get; set; }
    }
    /// <summary>Secondary press min and max limits class.</summary>
    public class MsgSetGasPressure2 : MsgAsyncBase
    {
        /// <summary>Minimum pressure difference before backflow fault in kPa.</summary>
        public double MinDifferential { get; set; }
        /// <summary>Minimum no-flow cell pressure in kPa.</summary>
        public double MinPressure { get; set; }
        /// <summary>
        /// Obsolete, previously load lock intervals:
        /// LoadArrays.CurrentPS/E-loadLockInterval.
        /// </summary>
        public double Unused2 { get; set; }
        /// <summary>Not used.</summary>
        public double Unused3 { get; set; }
        /// <summary>Not used.</summary>
        public double Unused4 { get; set; }
        /// <summary>No DACs</summary>
        public int Unused5 { get; set; }
        /// <summary>12 bit DACs</summary>
        public int Unused6 { get; set; }
    }
    /// <summary>Clamp pressure class.</summary>
    public class MsgSetClampPressure : MsgAsyncBase
    {
        /// <summary>Cathode press - anode press in kPa targeted.</summary>
        public double ContactPressure { get; set; }
        /// <summary>Wet/dry humidifier pressure in kPa targeted.</summary>
        public double FuelPressure { get; set; }
        /// <summary>Options, 0x1 = on/off, 0x2 = load active from.</summary>
        public int Options { get; set; }
    }

    /// <summary>Fast purge class.</summary>
    public class MsgSetFastPurge : MsgAsyncBase
    {
        /// <summary>Purge on alarm activate.</summary>
        public int PurgeonAlarms { get; set; }
        /// <summary>Anode cycle flow percentage.</summary>
        public double AnodeCycleFlow { get; set; }
        /// <summary>Anode back flow percentage.</summary>
        public double AnodeBackFlow { get; set; }
        /// <summary>Anode exhaust temperature setpoint.</summary>
        public double AnodeTemp { get; set; }
        /// <summary>Cathode cycle flow percentage.</summary>
        public double CathodeCycleFlow { get; set; }
        /// <summary>Cathode back flow percentage.</summary>
        public double CathodeBackFlow { get; set; }
        /// <summary>Cathode exhaust temperature setpoint.</summary>
        public double CathodeTemp { get; set; }
        /// <summary>Front end (cell block) temperature protection setpoint.</summary>
        public double CellTemp { get; set; }
        /// <summary>Cell aux temperature protection setpoint.</summary>
        public double AuxTemp { get; set; }
        /// <summary>Purge pulse width (msec).</summary>
        public double PurgeDuration { get; set; }
        /// <summary>Ways to handle cell aux temperature protection
        /// 0x:b0-5 = fuel delivery threshold
        /// 0x:b6 = fuel purge on
        /// 0x:b7 = fuel purge off
        /// 0x:b8-9: adjust purge to aux temp
        /// 0x:|unused| 1000 = adjust increasing
        /// 0x:|unused| 0000 = adjust decreasing
        /// 0x:|unused| 0100 = scale up
        /// 0x:|unused| 0001 = scale down.</summary>
        public double Aux2 { get; set; }
    }
    /// <summary>Trigger fast purge mode class.</summary>
    public class MsgTriggerFastPurge : MsgAsyncBase
    {
        /// <summary>New mode.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Set generic digital output class.</summary>
    public class MsgSetAuxControl : MsgAsyncBase
    {
        /// <summary>Control number.</summary>
        public int ControlNo { get; set; }
        /// <summary>New value,0=off, 1=on, 2=query.</summary>
        public double NewValue { get; set; }
    }
    /// <summary>Calibrate 840- or 880-series current or voltage class.</summary>
    public class MsgSet880HFR : MsgAsyncBase
    {
        /// <summary>Generator frequency.</summary>
        public double Frequency { get; set; }
        /// <summary>AC amplitude in percent.</summary>
        public double AmplPercent { get; set; }
        /// <summary>Minimum current block diagram.</summary>
        public double AmplMinI { get; set; }
        /// <summary>Maximum current block diagram.</summary>
        public double AmplMaxI { get; set; }
        /// <summary>AC amplitude limit mV, 0=no limit.</summary>
        public double AmplMaxV { get; set; }
        /// <summary>Solartron 1251 integration time.</summary>
        public double IntegS { get; set; }
        /// <summary>Solarton 1251 integration cycles.</summary>
        public int IntegC { get; set; }
        /// <summary>Range setting v1.</summary>
        public int RangeV1 { get; set; }
        /// <summary>Range setting v2.</summary>
        public int RangeV2 { get; set; }
        /// <summary>Solartron digitization speed (samples/sec).</summary>
        public double IntervalS { get; set; }

    }
    /// <summary>Clears sweep point list. This enables us to update the list without interrupting data.</summary>
    public class MsgSet880SweepClear : MsgAsyncBase
    {
    }
    /// <summary>Add a detector point class.</summary>
    public class MsgSet880SweepAdd : MsgAsyncBase
    {
        /// <summary>Generator frequency.</summary>
        public double Frequency { get; set; }
        /// <summary>AC amplitude in percent.</summary>
        public double AmplPercent { get; set; }
        /// <summary>Minimum current block diagram.</summary>
        public double AmplMinI { get; set; }
        /// <summary>Maximum current block diagram.</summary>
        public double AmplMaxI { get; set; }
        /// <summary>AC amplitude limit mV, 0=no limit.</summary>
        public double AmplMaxV { get; set; }
        /// <summary>Solartron 1251 integration time.</summary>
        public double IntegS { get; set; }
        /// <summary>Solarton 1251 integration cycles.</summary>
        public int IntegC { get; set; }
        /// <summary>Range setting v1.</summary>
        public int RangeV1 { get; set; }
        /// <summary>Range setting v2.</summary>
        public int RangeV2 { get; set; }
    }
    /// <summary>Set sweep bank selection class.</summary>
    public class MsgSet880SweepMode : MsgAsyncBase
    {
        /// <summary>New sweep bank selection.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Set controller input mux class.</summary>
    public class MsgSet880Mux : MsgAsyncBase
    {
        /// <summary>Channel number for main analog input.</summary>
        public int UseMain { get; set; }
        /// <summary>Channel number for reference analog input 1.</summary>
        public int UseRef1 { get; set; }
        /// <summary>Channel number for reference analog input 2.</summary>
        public int UseRef2 { get; set; }
    }
    /// <summary>Current range class (store electrometer I:E).</summary>
    public class MsgSet890eCurrentRange : MsgAsyncBase
    {
        /// <summary>Range selection driver V1 - I.</summary>
        public int RangeIModeI { get; set; }
        /// <summary>Range selection driver V2 - I.</summary>
        public int RangeIModeE { get; set; }
        /// <summary>Range selection driver V3 - I.</summary>
        public int RangeIModeP { get; set; }
    }

    /// <summary>Store explicit pump flow slope class.</summary>
    public class MsgSetPumpFlow : MsgAsyncBase
    {
        /// <summary>Voltage for 0 flow in V.</summary>
        public double PumpMin { get; set; }
        /// <summary>SCCM addend.</summary>
        public double PumpOffset { get; set; }
        /// <summary>SCCM multiplier.</summary>
        public double PumpSlope { get; set; }
    }
    /// <summary>Store bounds and/or blank class.</summary>
    public class MsgSetPumpFlowC : MsgAsyncBase
    {
        /// <summary>Voltage for 0 flow in V.</summary>
        public double PumpMin { get; set; }
        /// <summary>SCCM addend.</summary>
        public double PumpOffset { get; set; }
        /// <summary>SCCM multiplier.</summary>
        public double PumpSlope { get; set; }
    }
    /// <summary>Clear and/or restart sweep class.</summary>
    public class MsgSet890eMux : MsgAsyncBase
    {
        /// <summary>Channel to use.</summary>
        public int NewChannel { get; set; }
    }
    /// <summary>Store analyzer and subsystems in standby mode.</summary>
    public class MsgSetStandby : MsgAsyncBase
    {
        /// <summary>Put analyzer and subsystems in standby mode.</summary>
        public double StandbyI { get; set; }
    }
    /// <summary>Take analyzer and subsystems out of standby mode.</summary>
    public class MsgResetStandby : MsgAsyncBase
    {
    }
    /// <summary>Clears existing classic temperature controller load class.</summary>
    public class MsgSet885Clear : MsgAsyncBase
    {
    }
    /// <summary>
    ///Adds open-circuit voltage phase to classic temperature controller load class.
    /// </summary>
    public class MsgSet885AddOC : MsgAsyncBase
    {
        /// <summary>Duration in seconds.</summary>
        public double Duration { get; set; }
        /// <summary>Measurement interval.</summary>
        public double Interval { get; set; }
        /// <summary>Use minimum potential limit.</summary>
        public int UseMinE { get; set; }
        /// <summary>Minimum potential limit.</summary>
        public double MinE { get; set; }
        /// <summary>Use maximum potential limit.</summary>
        public int UseMaxE { get; set; }
        /// <summary>Maximum potential limit.</summary>
        public double MaxE { get; set; }
        /// <summary>Use change in E limit</summary>
        public int UseDelta { get; set; }
        /// <summary>Change in potential limit.</summary>
        public double DeltaE { get; set; }
        /// <summary>Change in temperature limit.</summary>
        public double DeltaT { get; set; }
    }
    /// <summary>Adds static power hold phase to temperature controller load class.</summary>
    public class MsgSet885AddPStatic : MsgAsyncBase
    {
        /// <summary>Value.</summary>
        public double E1 { get; set; }
        /// <summary>Value type.</summary>
        public int E1Type { get; set; }
        /// <summary>Duration in seconds.</summary>
        public double Duration { get; set; }
        /// <summary>Measurement interval.</summary>
        public double Interval { get; set; }
        /// <summary>Use minimum current limit.</summary>
        public int UseMinI { get; set; }
        /// <summary>Minimum current limit.</summary>
        public double MinI { get; set; }
        /// <summary>Use maximum current limit.</summary>
        public int UseMaxI { get; set; }
        /// <summary>Maximum current limit.</summary>
        public double MaxI { get; set; }
        /// <summary>Use change in E limit</summary>
        public int UseDelta { get; set; }
        /// <summary>Change in potential limit.</summary>
        public double DeltaI { get; set; }
        /// <summary>Change in temperature limit.</summary>
        public double DeltaT { get; set; }
    }
    /// <summary>Adds power cycle phase to temperature controller load class.</summary>
    public class MsgSet885AddPCycle : MsgAsyncBase
    {
        /// <summary>Between PStart and PHigh.</summary>
        public double E1 { get; set; }
        /// <summary>Between PStart and PHigh.</summary>
        public double E2 { get; set; }
        /// <summary>Between PStart and PHigh.</summary>
        public double E3 { get; set; }
        /// <summary>Between PStart and PHigh.</summary>
        public double E4 { get; set; }
        /// <summary>Value type.</summary>
        public int E1Type { get; set; }
        /// <summary>Value type.</summary>
        public int E2Type { get; set; }
        /// <summary>Value type.</summary>
        public int E3Type { get; set; }
        /// <summary>Value type.</summary>
        public int E4Type { get; set; }
        /// <summary>Number of times to repeat.</summary>
        public int VertexCount { get; set; }
        /// <summary>Octal number digit, least significant denotes last custom cycle.</summary>
        public int CycleNo { get; set; }
        /// <summary>Shape of cycle.</summary>
        public int ScanType { get; set; }
        /// <summary>Scan rate for % range (V/sec).</summary>
        public double ScanRate { get; set; }
        /// <summary>Time between steps for % range.</summary>
        public double StepTime { get; set; }
        /// <summary>Value type.</summary>
        public int DataType { get; set; }
        /// <summary>Vertex rate # 1.</summary>
        public double Rate1 { get; set; }
        /// <summary>Vertex rate # 2.</summary>
        public double Rate2 { get; set; }
        /// <summary>Type of measurement.</summary>
        public int TermType { get; set; }
        /// <summary>Time or current percentage.</summary>
        public double TermPol1 { get; set; }
        /// <summary>Threshold % I of PMax.</summary>
        public double TermPol2 { get; set; }
    }
    /// <summary>Adds static galvanostat hold phase to temperature controller load class.</summary>
    public class MsgSet885AddGStatic : MsgAsyncBase
    {
        /// <summary>Value.</summary>
        public double I1 { get; set; }
        /// <summary>Value type.</summary>
        public int I1Type { get; set; }
        /// <summary>Duration in seconds.</summary>
        public double Duration { get; set; }
        /// <summary>Measurement interval.</summary>
        public double Interval { get; set; }
        /// <summary>Use minimum potential limit.</summary>
        public int UseMinE { get; set; }
        /// <summary>Minimum potential limit.</summary>
        public double MinE { get; set; }
        /// <summary>Use maximum potential limit.</summary>
        public int UseMaxE { get; set; }
        /// <summary>Maximum potential limit.</summary>
        public double MaxE { get; set; }
        /// <summary>Use change in E limit</summary>
        public int UseDelta { get; set; }
        /// <summary>Change in potential limit.</summary>
        public double DeltaE { get; set; }
        /// <summary>Change in temperature limit.</summary>
        public double DeltaT { get; set; }
    }
    /// <summary>Adds galvanostat cycle phase to temperature controller load class.</summary>
    public class MsgSet885AddGCycle : MsgAsyncBase
    {
        /// <summary>Current setting at ITerminus.</summary>
        public double I1 { get; set; }
        /// <summary>Current setting at ITerminus.</summary>
        public double I2 { get; set; }
        /// <summary>Current setting at ITerminus.</summary>
        public double I3 { get; set; }
        /// <summary>Current setting at ITerminus.</summary>
        public double I4 { get; set; }
        /// <summary>Selector.</summary>
        public int I1Type { get; set; }
        /// <summary>Selector.</summary>
        public int I2Type { get; set; }
        /// <summary>Selector.</summary>
        public int I3Type { get; set; }
        /// <summary>Selector.</summary>
        public int I4Type { get; set; }
        /// <summary>Number of times to repeat this.</summary>
        public int VertexCount { get; set; }
        /// <summary>Octal digit.</summary>
        public int CycleNo { get; set; }
        /// <summary>Type of measurement.</summary>
        public int ScanType { get; set; }
        /// <summary>Rate of change.</summary>
        public double ScanRate { get; set; }
        /// <summary>Time between steps (for percentage steps).</summary>
        public double StepTime { get; set; }
        /// <summary>Selector.</summary>
        public int DataType { get; set; }
        /// <summary>Vertex scan rate 1.</summary>
        public double Rate1 { get; set; }
        /// <summary>Vertex scan rate 2.</summary>
        public double Rate2 { get; set; }
        /// <summary>Either MeasTime or MeasVoltage.</summary>
        public int TermType { get; set; }
        /// <summary>Time or voltage difference from Vertex.</summary>
        public double TermPol1 { get; set; }
        /// <summary>Percent 0-99 degradation from Max indicated.</summary>
        public double TermPol2 { get; set; }
    }
    /// <summary>Add repeat loop begin class.</summary>
    public class MsgSet885AddRepeatBegin : MsgAsyncBase
    {
        /// <summary>Repeat count.</summary>
        public int RepeatId { get; set; }
    }
    /// <summary>Add repeat loop end class.</summary>
    public class MsgSet885AddRepeatEnd : MsgAsyncBase
    {
        /// <summary>Repeat no.</summary>
        public int RepeatId { get; set; }
        /// <summary>Repeat count.</summary>
        public int RepeatNo { get; set; }
    }
    /// <summary>Set run PSTAT mode.</summary>
    public class MsgSet885Pstat : MsgAsyncBase
    {
        /// <summary>Range.</summary>
        public int Range { get; set; }
        /// <summary>Bandwidth.</summary>
        public int Bandwidth { get; set; }
        /// <summary>Previous Mag8.</summary>
        public int Unused1 { get; set; }
        /// <summary>Previous Mag5.</summary>
        public int Unused2 { get; set; }
    }
    /// <summary>Sets heater power level class.</summary>
    public class MsgSet885Limits : MsgAsyncBase
    {
        /// <summary>Use minimum current limit.</summary>
        public int UseShutdownMinI { get; set; }
        /// <summary>Use maximum current limit.</summary>
        public int UseShutdownMaxI { get; set; }
        /// <summary>Use lower potential limit.</summary>
        public int UseShutdownMinE { get; set; }
        /// <summary>Use upper potential limit.</summary>
        public int UseShutdownMaxE { get; set; }
        /// <summary>Minimum current limit.</summary>
        public double ShutdownMinI { get; set; }
        /// <summary>Maximum current limit.</summary>
        public double ShutdownMaxI { get; set; }
        /// <summary>Lower potential limit.</summary>
        public double ShutdownMinE { get; set; }
        /// <summary>Upper potential limit.</summary>
        public double ShutdownMaxE { get; set; }
    }
    /// <summary>Set run mode class.</summary>
    public class MsgSet885Mode : MsgAsyncBase
    {
        /// <summary>Run mode.</summary>
        public int RunMode { get; set; }
        /// <summary>Previously OverStack.</summary>
        public int Unused1 { get; set; }
    }
    /// <summary>Select low power termination mode class.</summary>
    public class MsgSet885Term : MsgAsyncBase
    {
        /// <summary>Term type.</summary>
        public int OverloadTerm { get; set; }
        /// <summary>Term type.</summary>
        public int MinITerm { get; set; }
        /// <summary>Term magnitude.</summary>
        public double MinI { get; set; }
        /// <summary>Term type.</summary>
        public int MaxITerm { get; set; }
        /// <summary>Term magnitude.</summary>
        public double MaxI { get; set; }
        /// <summary>Term type.</summary>
        public int MinETerm { get; set; }
        /// <summary>Term magnitude.</summary>
        public double MinE { get; set; }
        /// <summary>Term type.</summary>
        public int MaxETerm { get; set; }
        /// <summary>Term magnitude.</summary>
        public double MaxE { get; set; }
    }
    /// <summary>Select 883 booster during large range generation potential peaks class.</summary>
    public class MsgSet885Booster : MsgAsyncBase
    {
        /// <summary>883 booster enable on/off.</summary>
        public int BoosterEnable { get; set; }
    }
    /// <summary>Set gas dual- or quad-gas mode class.</summary>
    public class MsgSetMultiGas : MsgAsyncBase
    {
        /// <summary>Anode type: 1 = hydrogen, 2 = reformat aux, 3 = air.</summary>
        public int AnodeType { get; set; }
        /// <summary>Cathode type: 0 = nitrogen, 1 = hydrogen, 2 = reformat aux, 3 = air.</summary>
        public int CathodeType { get; set; }
    }
    /// <summary>Set some of the eight or nine magnetics board bits class.</summary>
    public class MsgSet894Bits : MsgAsyncBase
    {
        /// <summary>Set low (0) or high (1).
        /// Bit 0: Anode dump supply,
        /// Bit 1: data select DAC power;
        /// Bit 2: temperature select power
        /// Bit 3: temperature select D-type latch
        /// Bit 4: temperature low select
        /// Bit 5: temperature select clock(rising edge)
        /// Bit 6: temperature select soft
        /// Bit 7: temperature select data
        /// Only important bits control data select 0-7.
        /// </summary>
        public int AnodeValue { get; set; }
        /// <summary>Set low (0) or high (1).
        /// Bit 0: Cathode dump supply,
        /// Bit 1: data select DAC power;
        /// Bit 2: temperature select power
        /// Bit 3: temperature select D-type latch
        /// Bit 4: temperature low select
        /// Bit 5: temperature select clock(rising edge)
        /// Bit 6: temperature select soft
        /// Bit 7: temperature select data
        /// Only important bits control data select 0-7.
        /// </summary>
        public int CathodeValue { get; set; }
    }
    /// <summary>Set DMT 800 or 700 valves drain or fill class.</summary>
    public class MsgSetDrainFill : MsgAsyncBase
    {
        /// <summary>DMT humidifier to drain/fill.</summary>
        public int HumidifierTank { get; set; }
        /// <summary>Drain/fill mode.</summary>
        public int HumidifierMode { get; set; }
    }
    /// <summary>Clears the sweep point list class.</summary>
    public class MsgSet880_885SweepClear : MsgAsyncBase
    {
    }
    /// <summary>Add sweep point class.</summary>
    public class MsgSet880_885SweepAdd : MsgAsyncBase
    {
        /// <summary>Drive frequency of 1255.</summary>
        public double Frequency { get; set; }
        /// <summary>AC amplitude in % range.</summary>
        public double AmplPercent { get; set; }
        /// <summary>Minimum amplitude current value.</summary>
        public double AmplMinI { get; set; }
        /// <summary>Maximum amplitude current value.</summary>
        public double AmplMaxI { get; set; }
        /// <summary>AC amplitude voltage limit in mv.</summary>
        public double AmplMaxV { get; set; }
        /// <summary>Solartron integration time in seconds.</summary>
        public double IntegS { get; set; }
        /// <summary>Solartron full integration cycles.</summary>
        public int IntegC { get; set; }
        /// <summary>Range selection driver V1.</summary>
        public int RangeV1 { get; set; }
        /// <summary>Range selection driver V2.</summary>
        public int RangeV2 { get; set; }
    }
    /// <summary>Sweep bank selection class.</summary>
    public class MsgSet880_885SweepMode : MsgAsyncBase
    {
        /// <summary>New sweep bank selection.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Set load power supply off-when-exiting checkbox class.</summary>
    public class MsgSetPSRelay : MsgAsyncBase
    {
        /// <summary>Off when exiting...</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Turns power supplies on and off class.</summary>
    public class MsgSetPSOn : MsgAsyncBase
    {
        /// <summary>Off, on or auto.</summary>
        public int NewMode { get; set; }
    }
    /// <summary>Sets MDC-330 power supply control output mode class.</summary>
    public class MsgSetPSControl : MsgAsyncBase
    {
        /// <summary>Current or voltage.</summary>
        public int NewMode { get; set; }
        /// <summary>Setpoint, A or V.</summary>
        public double NewSetpoint { get; set; }
    }
    /// <summary>Sets load limits class.</summary>
    public class MsgSetPSLimits : MsgAsyncBase
    {
        /// <summary>Use minimum current limit.</summary>
        public int UseMinI { get; set; }
        /// <summary>Use maximum current limit.</summary>
        public int UseMaxI { get; set; }
        /// <summary>Use lower potential limit.</summary>
        public int UseMinE { get; set; }
        /// <summary>Use upper potential limit.</summary>
        public int UseMaxE { get; set; }
        /// <summary>Minimum current limit.</summary>
        public double ShutdownMinI { get; set; }
        /// <summary>Maximum current limit.</summary>
        public double ShutdownMaxI { get; set; }
        /// <summary>Lower potential limit.</summary>
        public double ShutdownMinE { get; set; }
        /// <summary>Upper potential limit.</summary>
        public double ShutdownMaxE { get; set; }
    }
    /// <summary>Turns power supplies boost on and off class.</summary>
    public class MsgSetPSBoost : MsgAsyncBase
    {
        /// <summary>Boost on/off auto/on.</summary>
        public int UseBoost { get; set; }
    }
    /// <summary>Sets boost limits class.</summary>
    public class MsgSetPSBoostLimits : MsgAsyncBase
    {
        /// <summary>Voltage limit (V).</summary>
        public double SetE { get; set; }
        /// <summary>Current limit (A).</summary>
        public double SetI { get; set; }
    }
    /// <summary>Test unhandled exception.</summary>
    public class MsgSimulateUnhandledException : MsgAsyncBase
    {
    }
}
