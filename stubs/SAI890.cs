// Stands for the interface of the older automation server of the 890 station (type library
// "SAI890", class Load), which is not part of this repository: a plain declaration of the methods
// Load890 calls, so that LoadOle890 compiles. Only the server, where it is registered, implements it.
namespace SAI890
{
    public interface Load
    {
        int Connect(string aFCIni, string aReformAIni, string aReformCIni);
        bool Disconnect(int sn);
        object GetConfig(int sn);
        object GetStatus(int sn, bool clearAlarms);
        bool SetMeasRate(int sn, double maxT, double minT, double deltaE, double deltaI, bool useDeltaE, bool useDeltaI, int avgNo);
        bool SetTemperature(int sn, double Temp1, double Temp2, double Temp3, double Temp4);
        bool SetCellLimits(int sn, double MinE, double ShutDownE, double MaxI, double ShutDownI, double MaxP, double ShutDownP, double ShutDownTMP);
        bool SetPSTATRelay(int sn, int NewMode);
        bool SetLoadMode(int sn, int NewMode);
        bool SetLoadControl(int sn, int NewMode, double NewValue);
        bool SetLoadIRLock(int sn, int NewMode);
        bool SetBandwidth(int sn, int NewMode);
        bool SetExtAtten(int sn, int NewMode);
        bool SetGasMode(int sn, int NewMode);
        bool SetGasFlow(int sn, double AnodeMin, double AnodeOffset, double AnodeSlope, double CathodeMin, double CathodeOffset, double CathodeSlope);
        bool SetGasFlowMultiply(int sn, double AnodeMultiply, double CathodeMultiply);
        bool SetGasFlowRamp(int sn, double AnodeRampRate, double CathodeRampRate);
        bool SetReformAMode(int sn, int NewMode);
        bool SetReformAFlow(int sn, double Gas1, double Gas2, double Gas3, double Gas4, double Gas5, int CalcMode);
        bool SetReformCMode(int sn, int NewMode);
        bool SetReformCFlow(int sn, double Gas1, double Gas2, double Gas3, double Gas4, double Gas5, int CalcMode);
        bool SetTemperatureLimits(int sn, double Temp1, double Temp2, double Temp3, double Temp4);
        bool SetTemperatureMinLimits(int sn, double Temp1, double Temp2, double Temp3, double Temp4);
        bool SetTemperatureMode(int sn, int Temp1, int Temp2, int Temp3, int Temp4, int Follow1, int Follow2, int Follow3, int Follow4);
        bool SetTemperatureRamp(int sn, double Temp1, double Temp2, double Temp3, double Temp4);
        object GetCellValue(int sn, int PointNumber);
        object GetReformAFlow(int sn);
        object GetReformCFlow(int sn);
        object GetAux892(int sn);
        bool SetErrorClear(int sn);
        double ZGetAmplitude(int sn, double NewAmpl, double NewFreq);
        double ZGetScale(int sn);
        int ZGetID(int GpibBoard, int GpibAddress);
        bool SetGasBurp(int sn, double AnodeBurpInterval, double AnodeBurpDuration, double CathodeBurpInterval, double CathodeBurpDuration);
        bool SetAlarm(int sn, int AlarmSource, int AlarmType);
        bool SetSlopeI(int sn, double NewValue);
        bool SetSlopeE(int sn, double NewValue, double NewValue2);
        bool SetSlopeP(int sn, double NewValue);
        bool SetGasWetDry(int sn, int AnodeWet, int CathodeWet);
        bool Set890Bits(int sn, int Bits);
        bool SetGasPressureMode(int sn, int NewMode);
        bool SetGasPressure(int sn, double AnodePressure, double AnodeExcessFlow, double CathodePressure, double CathodeExcessFlow, double SettlePreTime, double SettlePostTime, double MaxDifferential, double MaxPressure, double AnodeFlowType, double CathodeFlowType, double RampRate, double RampStepTime);
        bool SetGasPressure2(int sn, double MinDifferential, double MinPressure, double Unused2, double Unused3, double Unused4, int Unused5, int Unused6);
        bool SetClampPressure(int sn, double ContactPressure, double FuelPressure, int Options);
        object GetSAI890OLEVersion();
        bool SetAuxControl(int sn, int ControlNo, double NewValue);
        object GetAuxControl(int sn);
        bool Set880HFR(int sn, double Frequency, double AmplPercent, double AmplMinI, double AmplMaxI, double IntegS, int IntegC, int RangeV1, int RangeV2, double IntervalS);
        bool Set880SweepClear(int sn);
        bool Set880SweepAdd(int sn, double frequency, double amplPercent, double amplMinI, double amplMaxI, double integS, int integC, int rangeV1, int rangeV2);
        bool Set880SweepMode(int sn, int newMode);
        object Get880Status(int sn);
        object Get880HFRPoint(int sn);
        object Get880SweepPoint(int sn);
        bool Set880Mux(int sn, int UseMain, int UseRef1, int UseRef2);
        bool Set890eCurrentRange(int sn, int RangeIModeI, int RangeIModeE, int RangeIModeP);
        bool SetPumpFlow(int sn, double PumpMin, double PumpOffset, double PumpSlope);
        bool SetPumpFlowC(int sn, double PumpMin, double PumpOffset, double PumpSlope);
        bool Set885Clear(int sn);
        bool Set885AddOC(int sn, double Duration, double Interval, int UseMinE, double MinE, int UseMaxE, double MaxE, int UseDelta, double DeltaE, double DeltaT);
        bool Set885AddPStatic(int sn, double E1, int E1Type, double Duration, double Interval, int UseMinI, double MinI, int UseMaxI, double MaxI, int UseDelta, double DeltaI, double DeltaT);
        bool Set885AddPCycle(int sn, double E1, double E2, double E3, double E4, int E1Type, int E2Type, int E3Type, int E4Type, int VertexCount, int CycleNo, int ScanType, double ScanRate, double StepTime, int DataType, double Rate1, double Rate2, int TermType, double TermPol1, double TermPol2);
        bool Set885AddGstatic(int sn, double I1, int I1Type, double Duration, double Interval, int UseMinE, double MinE, int UseMaxE, double MaxE, int UseDelta, double DeltaE, double DeltaT);
        bool Set885AddGCycle(int sn, double I1, double I2, double I3, double I4, int I1Type, int I2Type, int I3Type, int I4Type, int VertexCount, int CycleNo, int ScanType, double ScanRate, double StepTime, int DataType, double Rate1, double Rate2, int TermType, double TermPol1, double TermPol2);
        bool Set885AddRepeatBegin(int sn, int RepeatId);
        bool Set885AddRepeatEnd(int sn, int RepeatId, int RepeatNo);
        bool Set885Pstat(int sn, int Range, int Bandwidth, int Unused1, int Unused2);
        bool Set885Limits(int sn, int UseMinI, int UseMaxI, int UseMinE, int UseMaxE, double ShutdownMinI, double ShutdownMaxI, double ShutdownMinE, double ShutdownMaxE);
        bool Set885Mode(int sn, int RunMode, int Unused1);
        object Get885Status(int sn);
        object Get885EIPoint(int sn);
        bool Set885Term(int sn, int OverloadTerm, int MinITerm, double MinI, int MaxITerm, double MaxI, int MinETerm, double MinE, int MaxETerm, double MaxE);
        bool Set885Booster(int sn, int BoosterEnable);
        bool SetMultiGas(int sn, int AnodeType, int CathodeType);
        bool Set894Bits(int sn, int AnodeValue, int CathodeValue);
        bool SetDrainFill(int sn, int HumidifierTank, int HumidifierMode);
        bool Set880_885SweepClear(int sn);
        bool Set880_885SweepAdd(int sn, double Frequency, int AmplType, double AmplSet, double IntegS, int IntegC, int RangeV1, int RangeV2);
        bool Set880_885SweepMode(int sn, int NewMode);
        object Get880_885SweepPoint(int sn);
        object Get880_885Status(int sn);
        bool SetPSRelay(int sn, int NewMode);
        bool SetPSOn(int sn, int NewMode);
        bool SetPSControl(int sn, int NewMode, int NewSetpoint);
        bool SetPSLimits(int sn, int UseMinI, int UseMaxI, int UseMinE, int UseMaxE, double ShutdownMinI, double ShutdownMaxI, double ShutdownMinE, double ShutdownMaxE);
        bool SetPSBoost(int sn, int UseBoost);
        bool SetPSBoostLimits(int sn, double SetE, double SetI);
    }
}
