/*
 * Wraps the SAI890.Load server object held in ServerOle. Each method forwards its arguments
 * unchanged, adding the session number that Connect stores in sn, and returns the server's result.
 * Methods that get arrays pass the server's return value through MathUtils.VarToDouble to give a
 * double array. Load890 never assigns ServerOle, so a derived class must create the server before
 * any call is made. Connect must run before the session-based calls, because sn stays zero until
 * then. Every member is virtual, so a derived class can replace any single call.
 */
using System;
using JalteMex.Utils;

namespace FuelCell5.Models;

public class Load890
{

    /// <summary>
    /// The three settings strings go through unchanged, and the returned number is kept in sn. Each
    /// later session call reuses it, so calling Connect again switches every other method to the
    /// new session.
    /// </summary>
    public virtual int Connect(string aFCIni, string aReformAIni, string aReformCIni)
    {
        sn = ServerOle.Connect(aFCIni, aReformAIni, aReformCIni);
        return sn;
    }

    /// <summary>
    /// sn is not reset here, so calls made after Disconnect still send the old session number.
    /// </summary>
    public virtual bool Disconnect() => ServerOle.Disconnect(sn);

    /// <summary>
    /// The layout and length of the returned array come from the server; nothing here checks them
    /// before callers index into it.
    /// </summary>
    public virtual double[] GetConfig() => MathUtils.VarToDouble(ServerOle.GetConfig(sn));

    /// <summary>
    /// The clearAlarms flag is passed on as given; this class does not clear any alarm state
    /// itself.
    /// </summary>
    public virtual double[] GetStatus(bool clearAlarms) => MathUtils.VarToDouble(ServerOle.GetStatus(sn, clearAlarms));

    /// <summary>
    /// The two bool switches travel alongside their delta values in the declared order; avgNo is
    /// passed as an integer count.
    /// </summary>
    public virtual bool SetMeasRate(double maxT, double minT, double deltaE, double deltaI, bool useDeltaE, bool useDeltaI, int avgNo) => ServerOle.SetMeasRate(sn, maxT, minT, deltaE, deltaI, useDeltaE, useDeltaI, avgNo);

    /// <summary>
    /// SetTemperature, SetTemperatureLimits, SetTemperatureMinLimits and SetTemperatureRamp each
    /// take four values in the same parameter order, so a given position refers to the same channel
    /// slot in all four calls.
    /// </summary>
    public virtual bool SetTemperature(double Temp1, double Temp2, double Temp3, double Temp4) => ServerOle.SetTemperature(sn, Temp1, Temp2, Temp3, Temp4);

    /// <summary>
    /// No range or ordering check happens here, for example that a shut-down limit lies beyond its
    /// warning limit; the values reach the server exactly as passed.
    /// </summary>
    public virtual bool SetCellLimits(double MinE, double ShutDownE, double MaxI, double ShutDownI, double MaxP, double ShutDownP, double ShutDownTMP) => ServerOle.SetCellLimits(sn, MinE, ShutDownE, MaxI, ShutDownI, MaxP, ShutDownP, ShutDownTMP);

    /// <summary>
    /// This and the mode setters that follow pass integer codes straight through with no range
    /// check; the bool result is the server's own reply.
    /// </summary>
    public virtual bool SetPSTATRelay(int NewMode) => ServerOle.SetPSTATRelay(sn, NewMode);

    public virtual bool SetLoadMode(int NewMode) => ServerOle.SetLoadMode(sn, NewMode);

    public virtual bool SetLoadControl(int NewMode, double NewValue) => ServerOle.SetLoadControl(sn, NewMode, NewValue);

    public virtual bool SetLoadIRLock(int NewMode) => ServerOle.SetLoadIRLock(sn, NewMode);

    public virtual bool SetBandwidth(int NewMode) => ServerOle.SetBandwidth(sn, NewMode);

    public virtual bool SetExtAtten(int NewMode) => ServerOle.SetExtAtten(sn, NewMode);

    public virtual bool SetGasMode(int NewMode) => ServerOle.SetGasMode(sn, NewMode);

    /// <summary>
    /// The six values are the anode minimum, offset and slope, followed by the same three for the
    /// cathode.
    /// </summary>
    public virtual bool SetGasFlow(double AnodeMin, double AnodeOffset, double AnodeSlope, double CathodeMin, double CathodeOffset, double CathodeSlope) => ServerOle.SetGasFlow(sn, AnodeMin, AnodeOffset, AnodeSlope, CathodeMin, CathodeOffset, CathodeSlope);

    public virtual bool SetGasFlowMultiply(double AnodeMultiply, double CathodeMultiply) => ServerOle.SetGasFlowMultiply(sn, AnodeMultiply, CathodeMultiply);

    public virtual bool SetGasFlowRamp(double AnodeRampRate, double CathodeRampRate) => ServerOle.SetGasFlowRamp(sn, AnodeRampRate, CathodeRampRate);

    public virtual bool SetReformAMode(int NewMode) => ServerOle.SetReformAMode(sn, NewMode);

    /// <summary>
    /// Five gas values plus a calculation mode; SetReformCFlow has the same shape for the cathode
    /// reformer.
    /// </summary>
    public virtual bool SetReformAFlow(double Gas1, double Gas2, double Gas3, double Gas4, double Gas5, int CalcMode) => ServerOle.SetReformAFlow(sn, Gas1, Gas2, Gas3, Gas4, Gas5, CalcMode);

    public virtual bool SetReformCMode(int NewMode) => ServerOle.SetReformCMode(sn, NewMode);

    public virtual bool SetReformCFlow(double Gas1, double Gas2, double Gas3, double Gas4, double Gas5, int CalcMode) => ServerOle.SetReformCFlow(sn, Gas1, Gas2, Gas3, Gas4, Gas5, CalcMode);

    public virtual bool SetTemperatureLimits(double Temp1, double Temp2, double Temp3, double Temp4) => ServerOle.SetTemperatureLimits(sn, Temp1, Temp2, Temp3, Temp4);

    public virtual bool SetTemperatureMinLimits(double Temp1, double Temp2, double Temp3, double Temp4) => ServerOle.SetTemperatureMinLimits(sn, Temp1, Temp2, Temp3, Temp4);

    /// <summary>
    /// Four mode integers come first, followed by four follow integers in the same channel order.
    /// </summary>
    public virtual bool SetTemperatureMode(int Temp1, int Temp2, int Temp3, int Temp4, int Follow1, int Follow2, int Follow3, int Follow4) => ServerOle.SetTemperatureMode(sn, Temp1, Temp2, Temp3, Temp4, Follow1, Follow2, Follow3, Follow4);

    public virtual bool SetTemperatureRamp(double Temp1, double Temp2, double Temp3, double Temp4) => ServerOle.SetTemperatureRamp(sn, Temp1, Temp2, Temp3, Temp4);

    /// <summary>
    /// PointNumber is forwarded without a bounds check.
    /// </summary>
    public virtual double[] GetCellValue(int PointNumber) => MathUtils.VarToDouble(ServerOle.GetCellValue(sn, PointNumber));

    public virtual double[] GetReformAFlow() => MathUtils.VarToDouble(ServerOle.GetReformAFlow(sn));

    public virtual double[] GetReformCFlow() => MathUtils.VarToDouble(ServerOle.GetReformCFlow(sn));

    public virtual double[] GetAux892() => MathUtils.VarToDouble(ServerOle.GetAux892(sn));

    public virtual bool SetErrorClear() => ServerOle.SetErrorClear(sn);

    /// <summary>
    /// The double result is returned directly, without the array conversion used by the array
    /// getters.
    /// </summary>
    public virtual double ZGetAmplitude(double NewAmpl, double NewFreq) => ServerOle.ZGetAmplitude(sn, NewAmpl, NewFreq);

    public virtual double ZGetScale() => ServerOle.ZGetScale(sn);

    /// <summary>
    /// This call sends no session number and addresses the device by its GPIB board and address, so
    /// it can run before Connect.
    /// </summary>
    public virtual int ZGetID(int GpibBoard, int GpibAddress) => ServerOle.ZGetID(GpibBoard, GpibAddress);

    public virtual bool SetGasBurp(double AnodeBurpInterval, double AnodeBurpDuration, double CathodeBurpInterval, double CathodeBurpDuration) => ServerOle.SetGasBurp(sn, AnodeBurpInterval, AnodeBurpDuration, CathodeBurpInterval, CathodeBurpDuration);

    /// <summary>
    /// Source and type are plain integers here, not the enum values that the alarm code uses.
    /// </summary>
    public virtual bool SetAlarm(int AlarmSource, int AlarmType) => ServerOle.SetAlarm(sn, AlarmSource, AlarmType);

    public virtual bool SetSlopeI(double NewValue) => ServerOle.SetSlopeI(sn, NewValue);

    public virtual bool SetSlopeE(double NewValue, double NewValue2) => ServerOle.SetSlopeE(sn, NewValue, NewValue2);

    public virtual bool SetSlopeP(double NewValue) => ServerOle.SetSlopeP(sn, NewValue);

    public virtual bool SetGasWetDry(int AnodeWet, int CathodeWet) => ServerOle.SetGasWetDry(sn, AnodeWet, CathodeWet);

    public virtual bool Set890Bits(int Bits) => ServerOle.Set890Bits(sn, Bits);

    public virtual bool SetGasPressureMode(int NewMode) => ServerOle.SetGasPressureMode(sn, NewMode);

    /// <summary>
    /// All twelve values are forwarded in the declared order; the two flow types are passed as
    /// doubles.
    /// </summary>
    public virtual bool SetGasPressure(double AnodePressure, double AnodeExcessFlow, double CathodePressure, double CathodeExcessFlow, double SettlePreTime, double SettlePostTime, double MaxDifferential, double MaxPressure, double AnodeFlowType, double CathodeFlowType, double RampRate, double RampStepTime) => ServerOle.SetGasPressure(sn, AnodePressure, AnodeExcessFlow, CathodePressure, CathodeExcessFlow, SettlePreTime, SettlePostTime, MaxDifferential, MaxPressure, AnodeFlowType, CathodeFlowType, RampRate, RampStepTime);

    /// <summary>
    /// Parameters named Unused still reach the server exactly as given.
    /// </summary>
    public virtual bool SetGasPressure2(double MinDifferential, double MinPressure, double Unused2, double Unused3, double Unused4, int Unused5, int Unused6) => ServerOle.SetGasPressure2(sn, MinDifferential, MinPressure, Unused2, Unused3, Unused4, Unused5, Unused6);

    public virtual bool SetClampPressure(double ContactPressure, double FuelPressure, int Options) => ServerOle.SetClampPressure(sn, ContactPressure, FuelPressure, Options);

    /// <summary>
    /// This call sends no session number, so it works before Connect too.
    /// </summary>
    public virtual double[] GetSAI890OLEVersion() => MathUtils.VarToDouble(ServerOle.GetSAI890OLEVersion());

    public virtual bool SetAuxControl(int ControlNo, double NewValue) => ServerOle.SetAuxControl(sn, ControlNo, NewValue);

    public virtual double[] GetAuxControl() => MathUtils.VarToDouble(ServerOle.GetAuxControl(sn));

    public virtual bool Set880HFR(double Frequency, double AmplPercent, double AmplMinI, double AmplMaxI, double IntegS, int IntegC, int RangeV1, int RangeV2, double IntervalS) => ServerOle.Set880HFR(sn, Frequency, AmplPercent, AmplMinI, AmplMaxI, IntegS, IntegC, RangeV1, RangeV2, IntervalS);

    /// <summary>
    /// Sweep points are not stored here: clear, add and mode calls go to the server one by one, so
    /// the caller sets their order.
    /// </summary>
    public virtual bool Set880SweepClear() => ServerOle.Set880SweepClear(sn);

    public virtual bool Set880SweepAdd(double frequency, double amplPercent, double amplMinI, double amplMaxI, double integS, int integC, int rangeV1, int rangeV2) => ServerOle.Set880SweepAdd(sn, frequency, amplPercent, amplMinI, amplMaxI, integS, integC, rangeV1, rangeV2);

    public virtual bool Set880SweepMode(int newMode) => ServerOle.Set880SweepMode(sn, newMode);

    /// <summary>
    /// Status and point data for the 880 calls return arrays whose layout is set by the server.
    /// </summary>
    public virtual double[] Get880Status() => MathUtils.VarToDouble(ServerOle.Get880Status(sn));

    public virtual double[] Get880HFRPoint() => MathUtils.VarToDouble(ServerOle.Get880HFRPoint(sn));

    public virtual double[] Get880SweepPoint() => MathUtils.VarToDouble(ServerOle.Get880SweepPoint(sn));

    public virtual bool Set880Mux(int UseMain, int UseRef1, int UseRef2) => ServerOle.Set880Mux(sn, UseMain, UseRef1, UseRef2);

    public virtual bool Set890eCurrentRange(int RangeIModeI, int RangeIModeE, int RangeIModeP) => ServerOle.Set890eCurrentRange(sn, RangeIModeI, RangeIModeE, RangeIModeP);

    public virtual bool SetPumpFlow(double PumpMin, double PumpOffset, double PumpSlope) => ServerOle.SetPumpFlow(sn, PumpMin, PumpOffset, PumpSlope);

    public virtual bool SetPumpFlowC(double PumpMin, double PumpOffset, double PumpSlope) => ServerOle.SetPumpFlowC(sn, PumpMin, PumpOffset, PumpSlope);

    /// <summary>
    /// The 885 step calls (clear, the add methods and the repeat markers) are forwarded one by one,
    /// and no step list is kept locally.
    /// </summary>
    public virtual bool Set885Clear() => ServerOle.Set885Clear(sn);

    public virtual bool Set885AddOC(double Duration, double Interval, int UseMinE, double MinE, int UseMaxE, double MaxE, int UseDelta, double DeltaE, double DeltaT) => ServerOle.Set885AddOC(sn, Duration, Interval, UseMinE, MinE, UseMaxE, MaxE, UseDelta, DeltaE, DeltaT);

    public virtual bool Set885AddPStatic(double E1, int E1Type, double Duration, double Interval, int UseMinI, double MinI, int UseMaxI, double MaxI, int UseDelta, double DeltaI, double DeltaT) => ServerOle.Set885AddPStatic(sn, E1, E1Type, Duration, Interval, UseMinI, MinI, UseMaxI, MaxI, UseDelta, DeltaI, DeltaT);

    public virtual bool Set885AddPCycle(double E1, double E2, double E3, double E4, int E1Type, int E2Type, int E3Type, int E4Type, int VertexCount, int CycleNo, int ScanType, double ScanRate, double StepTime, int DataType, double Rate1, double Rate2, int TermType, double TermPol1, double TermPol2) => ServerOle.Set885AddPCycle(sn, E1, E2, E3, E4, E1Type, E2Type, E3Type, E4Type, VertexCount, CycleNo, ScanType, ScanRate, StepTime, DataType, Rate1, Rate2, TermType, TermPol1, TermPol2);

    /// <summary>
    /// Forwards to the server member Set885AddGstatic, which is spelled with a lowercase s.
    /// </summary>
    public virtual bool Set885AddGStatic(double I1, int I1Type, double Duration, double Interval, int UseMinE, double MinE, int UseMaxE, double MaxE, int UseDelta, double DeltaE, double DeltaT) => ServerOle.Set885AddGstatic(sn, I1, I1Type, Duration, Interval, UseMinE, MinE, UseMaxE, MaxE, UseDelta, DeltaE, DeltaT);

    public virtual bool Set885AddGCycle(double I1, double I2, double I3, double I4, int I1Type, int I2Type, int I3Type, int I4Type, int VertexCount, int CycleNo, int ScanType, double ScanRate, double StepTime, int DataType, double Rate1, double Rate2, int TermType, double TermPol1, double TermPol2) => ServerOle.Set885AddGCycle(sn, I1, I2, I3, I4, I1Type, I2Type, I3Type, I4Type, VertexCount, CycleNo, ScanType, ScanRate, StepTime, DataType, Rate1, Rate2, TermType, TermPol1, TermPol2);

    /// <summary>
    /// RepeatId links a begin marker to its end marker; the pairing is not checked here.
    /// </summary>
    public virtual bool Set885AddRepeatBegin(int RepeatId) => ServerOle.Set885AddRepeatBegin(sn, RepeatId);

    public virtual bool Set885AddRepeatEnd(int RepeatId, int RepeatNo) => ServerOle.Set885AddRepeatEnd(sn, RepeatId, RepeatNo);

    public virtual bool Set885Pstat(int Range, int Bandwidth, int Unused1, int Unused2) => ServerOle.Set885Pstat(sn, Range, Bandwidth, Unused1, Unused2);

    public virtual bool Set885Limits(int UseMinI, int UseMaxI, int UseMinE, int UseMaxE, double ShutdownMinI, double ShutdownMaxI, double ShutdownMinE, double ShutdownMaxE) => ServerOle.Set885Limits(sn, UseMinI, UseMaxI, UseMinE, UseMaxE, ShutdownMinI, ShutdownMaxI, ShutdownMinE, ShutdownMaxE);

    public virtual bool Set885Mode(int RunMode, int Unused1) => ServerOle.Set885Mode(sn, RunMode, Unused1);

    public virtual double[] Get885Status() => MathUtils.VarToDouble(ServerOle.Get885Status(sn));

    public virtual double[] Get885EIPoint() => MathUtils.VarToDouble(ServerOle.Get885EIPoint(sn));

    public virtual bool Set885Term(int OverloadTerm, int MinITerm, double MinI, int MaxITerm, double MaxI, int MinETerm, double MinE, int MaxETerm, double MaxE) => ServerOle.Set885Term(sn, OverloadTerm, MinITerm, MinI, MaxITerm, MaxI, MinETerm, MinE, MaxETerm, MaxE);

    public virtual bool Set885Booster(int BoosterEnable) => ServerOle.Set885Booster(sn, BoosterEnable);

    public virtual bool SetMultiGas(int AnodeType, int CathodeType) => ServerOle.SetMultiGas(sn, AnodeType, CathodeType);

    public virtual bool Set894Bits(int AnodeValue, int CathodeValue) => ServerOle.Set894Bits(sn, AnodeValue, CathodeValue);

    public virtual bool SetDrainFill(int HumidifierTank, int HumidifierMode) => ServerOle.SetDrainFill(sn, HumidifierTank, HumidifierMode);

    /// <summary>
    /// These combined 880/885 sweep calls match the 880 sweep calls, but take an amplitude type and
    /// setpoint instead of percent and current bounds.
    /// </summary>
    public virtual bool Set880_885SweepClear() => ServerOle.Set880_885SweepClear(sn);

    public virtual bool Set880_885SweepAdd(double Frequency, int AmplType, double AmplSet, double IntegS, int IntegC, int RangeV1, int RangeV2) => ServerOle.Set880_885SweepAdd(sn, Frequency, AmplType, AmplSet, IntegS, IntegC, RangeV1, RangeV2);

    public virtual bool Set880_885SweepMode(int NewMode) => ServerOle.Set880_885SweepMode(sn, NewMode);

    public virtual double[] Get880_885SweepPoint() => MathUtils.VarToDouble(ServerOle.Get880_885SweepPoint(sn));

    public virtual double[] Get880_885Status() => MathUtils.VarToDouble(ServerOle.Get880_885Status(sn));

    public virtual bool SetPSRelay(int NewMode) => ServerOle.SetPSRelay(sn, NewMode);

    public virtual bool SetPSOn(int NewMode) => ServerOle.SetPSOn(sn, NewMode);

    /// <summary>
    /// The setpoint is an integer here, unlike the double that SetLoadControl takes.
    /// </summary>
    public virtual bool SetPSControl(int NewMode, int NewSetpoint) => ServerOle.SetPSControl(sn, NewMode, NewSetpoint);

    public virtual bool SetPSLimits(int UseMinI, int UseMaxI, int UseMinE, int UseMaxE, double ShutdownMinI, double ShutdownMaxI, double ShutdownMinE, double ShutdownMaxE) => ServerOle.SetPSLimits(sn, UseMinI, UseMaxI, UseMinE, UseMaxE, ShutdownMinI, ShutdownMaxI, ShutdownMinE, ShutdownMaxE);

    public virtual bool SetPSBoost(int UseBoost) => ServerOle.SetPSBoost(sn, UseBoost);

    public virtual bool SetPSBoostLimits(double SetE, double SetI) => ServerOle.SetPSBoostLimits(sn, SetE, SetI);

    /// <summary>
    /// Always returns false and calls nothing on the server.
    /// </summary>
    public virtual bool SimulateUnhandledException() => false;

    /// <summary>
    /// Assigned by a derived class.
    /// </summary>
    protected SAI890.Load ServerOle;
    protected Elsavio.Server890 ServerCom;
    /// <summary>
    /// Session number returned by Connect; zero before the first Connect.
    /// </summary>
    protected int sn;
}
