/*
 * Declares the shared vocabulary of the fuel cell code: string keys, enumerations for modes,
 * experiment types, data columns and script commands, and the COM types for reaching a server.
 * Most enums fix their numbers explicitly and leave gaps, so only the listed integers map back to
 * names when cast. Some enums refer to each other: cAI takes its values from E_DataType columns,
 * and eGoto's negative markers mirror eMarker's positive ones. Server890 ties IServer890 to
 * Server890Class through CoClass so that new Server890() creates the COM object. The two classes
 * outside any namespace only hold static fields with default values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Declared in the global namespace, so code in any namespace reaches it without a using directive.
/// </summary>
class Module1
{
    /// <summary>
    /// A static byte that starts at 0 until something assigns it.
    /// </summary>
    public static byte SyncAgentMaxValue;
}
class StartupFlags
{
    /// <summary>
    /// A static flag that starts false until something sets it.
    /// </summary>
    internal static bool Enabled;
}
namespace FuelCell5.Models
{
    /// <summary>
    /// Each constant's value is its own name in mixed case, for example RS485ADDRESS is
    /// "RS485Address". Because they are const, the strings are copied into each use at compile
    /// time, so renaming a value changes every key that refers to it.
    /// </summary>
    public static class DEFINES
    {
        public const string IMPEDANCE = "Impedance";
        public const string POTENTIOSTAT = "Potentiostat";
        public const string TYPE = "Type";
        public const string SERIALNO = "SerialNo";
        public const string SYSTEM = "System";
        public const string ENABLECELLTEMP = "EnableCellTemp";
        public const string ENABLECELLTEMPRAMP = "EnableCellTempRamp";
        public const string ENABLEAUXTEMP = "EnableAuxTemp";
        public const string ENABLEAUXTEMPRAMP = "EnableAuxTempRamp";
        public const string ENABLEPRESSURE = "EnablePressure";
        public const string RS485 = "RS485";
        public const string AUXADDRESS = "AuxAddress";
        public const string ALARMS = "Alarms";
        public const string TEMPERATURERAMP = "TemperatureRamp";
        public const string CALIBRATEI = "CalibrateI";
        public const string CALIBRATEP = "CalibrateP";
        public const string CALIBRATEE = "CalibrateE";
        public const string SLOPE = "Slope";
        public const string ENABLEZEROI = "EnableZeroI";
        public const string TEMPFOLLOW = "TempFollow";
        public const string MODULE = "Module";
        public const string INPUT = "Input";
        public const string USED = "Used";
        public const string NAME = "Name";
        public const string SCALE = "Scale";
        public const string OFFSET = "Offset";
        public const string RS485ADDRESS = "RS485Address";
        public const string MODE = "Mode";
        public const string TEXT = "Text";
        public const string TEMPERATUREMODE = "TemperatureMode";
        public const string TEMPERATURE = "Temperature";
        public const string CELLALARMMODE = "CellAlarmMode";
        public const string ANODEALARMMODE = "AnodeAlarmMode";
        public const string CATHODEALARMMODE = "CathodeAlarmMode";
        public const string EXPERIMENTMODE = "ExperimentMode";
        public const string PRESSUREMODE = "PressureMode";
        public const string CELLWATCHDOGUSE = "CellWatchdogUse";
        public const string CELLWATCHDOGDELTATEMP = "CellWatchdogDeltaTemp";
        public const string CELLWATCHDOGDELTATIME = "CellWatchdogDeltaTime";
        public const string CELLWATCHDOGLIMITTEMP = "CellWatchdogLimitTemp";
        public const string USEALARMBEEP = "UseAlarmBeep";
        public const string GASINFO = "GasInfo";
        public const string SCALEINFO = "ScaleInfo";
        public const string ENABLEGASFLOWRAMP = "EnableGasFlowRamp";
        public const string ENABLEANODEGAS = "EnableAnodeGas";
        public const string ANODEUNITS = "AnodeUnits";
        public const string ANODESTOICHTYPE = "AnodeStoichType";
        public const string SCALEGASANODE = "ScaleGasAnode";
        public const string ANODESTOICH = "AnodeStoich";
        public const string ANODEPUREFRACTION = "AnodePureFraction";
        public const string ENABLEANODEPURGE = "EnableAnodePurge";
        public const string ENABLEANODETEMP = "EnableAnodeTemp";
        public const string ENABLEANODEBURP = "EnableAnodeBurp";
        public const string ENABLEANODEWETDRY = "EnableAnodeWetDry";
        public const string ENABLEANODEAUXOUTPUT = "EnableAnodeAuxOutput";
        public const string ENABLEANODERH = "EnableAnodeRH";
        public const string SCALEPUMPANODE = "ScalePumpAnode";
        public const string SCALEPUMPANODEOFFSETV = "ScalePumpAnodeOffsetV";
        public const string SCALEPUMPANODEMINV = "ScalePumpAnodeMinV";
        public const string SCALEPUMPANODECHANNEL = "ScalePumpAnodeChannel";
        public const string SCALEGASANODE2 = "ScaleGasAnode2";
        public const string SCALEGASANODE2CHANNEL = "ScaleGasAnode2Channel";
        public const string SCALEGASANODE3 = "ScaleGasAnode3";
        public const string SCALEGASANODE3CHANNEL = "ScaleGasAnode3Channel";
        public const string ENABLECATHODEGAS = "EnableCathodeGas";
        public const string CATHODEUNITS = "CathodeUnits";
        public const string CATHODESTOICHTYPE = "CathodeStoichType";
        public const string SCALEGASCATHODE = "ScaleGasCathode";
        public const string CATHODESTOICH = "CathodeStoich";
        public const string CATHODEPUREFRACTION = "CathodePureFraction";
        public const string ENABLECATHODEPURGE = "EnableCathodePurge";
        public const string ENABLECATHODETEMP = "EnableCathodeTemp";
        public const string ENABLECATHODEBURP = "EnableCathodeBurp";
        public const string ENABLECATHODEWETDRY = "EnableCathodeWetDry";
        public const string ENABLECATHODEAUXOUTPUT = "EnableCathodeAuxOutput";
        public const string ENABLECATHODERH = "EnableCathodeRH";
        public const string SCALEPUMPCATHODE = "ScalePumpCathode";
        public const string SCALEPUMPCATHODEOFFSETV = "ScalePumpCathodeOffsetV";
        public const string SCALEPUMPCATHODEMINV = "ScalePumpCathodeMinV";
        public const string SCALEPUMPCATHODECHANNEL = "ScalePumpCathodeChannel";
        public const string SCALEGASCATHODE2 = "ScaleGasCathode2";
        public const string SCALEGASCATHODE2CHANNEL = "ScaleGasCathode2Channel";
        public const string SCALEGASCATHODE3 = "ScaleGasCathode3";
        public const string SCALEGASCATHODE3CHANNEL = "ScaleGasCathode3Channel";
        public const string PRESSUREINFO = "PressureInfo";
        public const string PRESSURELIMITS = "PressureLimits";
        public const string PRESSUREUNITS = "PressureUnits";
        public const string ANODEPRESSURESCALE = "AnodePressureScale";
        public const string ANODEPRESSUREADDRESS = "AnodePressureAddress";
        public const string ANODEPRESSUREOFFSET = "AnodePressureOffset";
        public const string ANODEPRESSURESCALEINPUT = "AnodePressureScaleInput";
        public const string ANODE420 = "Anode420";
        public const string CATHODEPRESSURESCALE = "CathodePressureScale";
        public const string CATHODEPRESSUREADDRESS = "CathodePressureAddress";
        public const string CATHODEPRESSUREOFFSET = "CathodePressureOffset";
        public const string CATHODEPRESSURESCALEINPUT = "CathodePressureScaleInput";
        public const string CATHODE420 = "Cathode420";
        public const string PROGRAM = "Program";
        public const string REFORMERUNITS = "ReformerUnits";
        public const string REFORMERTYPE = "ReformerType";
        public const string TANKGAS = "TankGas";
        public const string TANKNAME = "TankName";
        public const string COMPONENTNAME = "ComponentName";
        public const string COMPONENTCONC = "ComponentConc";
        public const string FLOWSCALE = "FlowScale";
        public const string PUREFRACTION = "PureFraction";
        public const string VALVENO = "ValveNo";
        public const string AUX893 = "Aux893";
        public const string CONTROLTYPE = "ControlType";
        public const string ANODEGAS = "AnodeGas";
        public const string ANODEUSED = "AnodeUsed";
        public const string FLOWCORRECTION = "FlowCorrection";
        public const string CATHODEGAS = "CathodeGas";
        public const string CATHODEUSED = "CathodeUsed";
        public const string POLVAL = "PolVal";
        public const string POLTYPE = "PolType";
        public const string SEGTYPE = "SegType";
        public const string SCANRATE = "ScanRate";
        public const string HOLDTIME = "HoldTime";
    }
    public enum eDurationUnits
    {
        Seconds = 0,
        Minutes = 1,
        Hours = 2,
    }
    /// <summary>
    /// Negative members are sentinels or auto ranges, and zero upward are fixed ranges.
    /// </summary>
    public enum eRangeI
    {
        /// <summary>
        /// BackGround (-999) and NoChange (-998) sit far below the auto values, so a range test
        /// such as value &lt; 0 treats them as auto unless they are checked first.
        /// </summary>
        BackGround = -999,
        NoChange = -998,
        /// <summary>
        /// Only AutoLow is given a number, so AutoMed follows it as -1.
        /// </summary>
        AutoLow = -2,
        AutoMed,
        /// <summary>
        /// FixedHigh is 0, so by counting upward FixedMed is 1 and FixedLow is 2.
        /// </summary>
        FixedHigh = 0,
        FixedMed,
        FixedLow,
    }
    public enum ePressExcessFlowType
    {
        Excess = 0,
        Fixed,
    }
    public enum eCtrlCh
    {
        None = 0,
        Ch1,
        Ch2,
        Ch3,
        Ch4,
        Ch5,
    }
    /// <summary>
    /// Ref is 0 here but OC is 0 in ePstatVoltagePolType, so casting a value from one enum to the
    /// other changes its meaning; for example eVoltagePolType.OC (1) cast gives
    /// ePstatVoltagePolType.Ref.
    /// </summary>
    public enum eVoltagePolType
    {
        Ref = 0,
        OC,
        Prev,
        Initial,
    }
    /// <summary>
    /// Same names as eVoltagePolType in a different order: OC 0, Ref 1, Prev 2, Initial 3.
    /// </summary>
    public enum ePstatVoltagePolType
    {
        OC = 0,
        Ref,
        Prev,
        Initial,
    }
    public enum eVoltageEType
    {
        Ref = 0,
        Comp,
    }
    public enum eCurrentOrPowerPolType
    {
        Abs = 0,
        Prev,
        Initial,
    }
    public enum eZSweepType
    {
        Linear = 0,
        Logarithmic,
        List,
    }
    public enum eZAmplType
    {
        Amps = 0,
        Percent,
    }
    public enum eScanLinLog
    {
        Lin = 0,
        Log,
    }
    public enum eScanTerm
    {
        None = 0,
        Reverse,
        Terminate,
    }
    /// <summary>
    /// The values are fixed integers rather than a [Flags] type. The positive ones are the single
    /// bits 1, 2, 4 and 8, and the negative ones name markers by magnitude.
    /// </summary>
    public enum eGoto
    {
        Continue = 0,
        NextStep = 1,
        EndLoop = 2,
        ExitLoop = 4,
        ExitList = 8,
        /// <summary>
        /// MarkerN is -N, so negating a negative eGoto gives the matching eMarker; for example
        /// -(int)eGoto.Marker3 is 3, which is eMarker.Marker3.
        /// </summary>
        Marker1 = -1,
        Marker2 = -2,
        Marker3 = -3,
        Marker4 = -4,
        Marker5 = -5,
        Marker6 = -6,
        Marker7 = -7,
        Marker8 = -8,
    }
    public enum ePLCReadMode
    {
        Auto = 0,
        Manual = 1,
        Echo = 2,
    }
    public enum ePLCSetMode
    {
        Auto = 0,
        Manual = 1,
        None = 2,
    }
    public enum eBackRecording
    {
        NoExp = 0,
        ExpRate = 1,
        BackRate = 2,
    }
    /// <summary>
    /// Experiment kinds are numbered in blocks of hundreds. Within a block, an unnumbered member
    /// follows the previous one, so ConstC through OCP are 1 to 4, and ScanV is 102.
    /// </summary>
    public enum eExpType
    {
        None = -1,
        Background = 0,
        ConstC,
        ConstV,
        ConstP,
        OCP,
        /// <summary>
        /// Each explicitly numbered member restarts the count for the members after it, so a stored
        /// integer only means something when it lands on one of these values.
        /// </summary>
        ScanC = 101,
        ScanV,
        ArbControl = 201,
        /// <summary>
        /// Cell is 301, so Fuel through Shutdown become 302 to 306.
        /// </summary>
        Cell = 301,
        Fuel,
        Press,
        Purge,
        PurgeSet,
        Shutdown,
        /// <summary>
        /// AuxPLC is 311 and Aux892Limits follows it as 312.
        /// </summary>
        AuxPLC = 311,
        Aux892Limits,
        ReformA = 401,
        ReformC,
        ZFreq = 411,
        FRA = 429,
        /// <summary>
        /// PstatScanV is 440, so PstatConstV through PstatZFreq run from 441 to 446. PstatLimits is
        /// set apart at 449.
        /// </summary>
        PstatScanV = 440,
        PstatConstV,
        PstatOCP,
        PstatSH,
        PstatScanC,
        PstatConstC,
        PstatZFreq,
        /// <summary>
        /// PsConstC restarts at 451, so PsScanV is 456. PsLimits is fixed at 459.
        /// </summary>
        PstatLimits = 449,
        PsConstC = 451,
        PsConstV,
        PsConstP,
        PsOCP,
        PsScanC,
        PsScanV,
        PsLimits = 459,
        Impedance = 501,
        External,
        CorrWare,
        ZLab,
        Mstat,
        /// <summary>
        /// Marker is set to 507, so nothing takes 506 after Mstat at 505. RepeatBegin through
        /// InsertEnd are 601 to 604.
        /// </summary>
        Marker = 507,
        RepeatBegin = 601,
        RepeatEnd,
        InsertBegin,
        InsertEnd,
    }
    public enum eFuelType
    {
        None = 0,
        Gas,
        Pump,
        MultiRangeGas,
    }
    public enum eReformType
    {
        None = 0,
        Anode,
        Cathode,
    }
    public enum eGasControlMode
    {
        FixedFlow = 0,
        LoadTotalFlow,
        LoadPureFlow,
        Stoich,
    }
    public enum eStoichType
    {
        None = 0,
        PureFuel,
        Air,
        Custom,
        O2AirSwitch,
    }
    public enum eReformUnits
    {
        ppm = 0,
        percent,
    }
    public enum ePumpStoichType
    {
        FollowLoad = 0,
        Unknown,
        FollowGas,
    }
    /// <summary>
    /// The numbers don't follow the digits in the names: FollowRef3 is 3 and FollowRef2 is 4. Any
    /// number read from a stored setting must therefore be matched by value. FollowTotalGas is -1,
    /// so it sits outside the 1 to 5 range of the single gases.
    /// </summary>
    public enum ePumpStoichGas
    {
        FollowTotalGas = -1,
        FollowH2 = 1,
        FollowRef1 = 2,
        FollowRef3 = 3,
        FollowRef2 = 4,
        FollowRef4 = 5,
    }
    /// <summary>
    /// The values match the units' size ratio: 1 lpm is 1000 ccpm, so lpm is 1 and ccpm is 1000.
    /// </summary>
    public enum eFlowUnits
    {
        lpm = 1,
        ccpm = 1000,
    }
    public enum eFuelOrLoadState
    {
        Apply = 0,
        Applying,
        Stop,
        Stopping,
    }
    public enum ePressureUnits
    {
        psig = 0,
        kPa,
    }
    /// <summary>
    /// Every member has an explicit value from 0 to 9, so reordering the lines does not change the
    /// stored numbers.
    /// </summary>
    public enum eAlarmMode
    {
        None = 0,
        RemoveLoad = 1,
        RemLoadPurGas = 2,
        ReduceLoad = 3,
        RemLdPurGasRedTemp = 4,
        RemLoadRedTemp = 5,
        NotifyOnly = 6,
        HumAlmRedHumTemp = 7,
        AHumAlmRedATemp = 8,
        CHumAlmRedCTemp = 9,
    }
    /// <summary>
    /// There is no member with value 3. RemoveLoadFlowTemp is 4, so an integer 3 cast to this type
    /// has no name.
    /// </summary>
    public enum eAux892AlarmMode
    {
        None = 0,
        RemoveLoad = 1,
        RemoveLoadFlow = 2,
        RemoveLoadFlowTemp = 4,
        RemoveLoadTemp = 5,
        NotifyOnly = 6,
    }
    /// <summary>
    /// This is a combinable bit mask. For example, FuelOn | LoadOn is 3, and a value of 0 means no
    /// trigger; Always checks the limits whatever the modes.
    /// </summary>
    [Flags] public enum eAux892TriggerMode
    {
        None = 0,
        FuelOn = 1,
        LoadOn = 2,
        TempOn = 4,
        PressOn = 8,
        Always = 16,
    }
    public enum eAux892Use
    {
        Unused = 0,
        Normal,
        CalcRH,
    }
    /// <summary>
    /// SingleBell is 11, not 2, so a cast from a small counter only reaches None and RepeatBell.
    /// </summary>
    public enum eAlarmSound
    {
        None = 0,
        RepeatBell = 1,
        SingleBell = 11,
    }
    public enum eSaveType
    {
        Single = 0,
        Separate,
        Cycle,
    }
    public enum eAMGType
    {
        None = 0,
        AMG1,
        AMG2,
        AMG3,
        AMG4,
        AMG5,
        AMG6,
        AMG7,
        AMG8,
        AMG9,
        AMGPurge,
    }
    /// <summary>
    /// None is -1, which leaves Background at 0 and Experiment at 1.
    /// </summary>
    public enum eGraphDataSource
    {
        None = -1,
        Background,
        Experiment,
    }
    /// <summary>
    /// Anode and Cathode are 0 and 1. Max is set to 3, so 2 has no name.
    /// </summary>
    public enum ePressClampType
    {
        Anode = 0,
        Cathode,
        Max = 3,
    }
    /// <summary>
    /// The values 0, 1, 2 and 4 skip 3. Aux is 4.
    /// </summary>
    public enum eFollow
    {
        Cell = 0,
        Anode = 1,
        Cathode = 2,
        Aux = 4,
    }
    /// <summary>
    /// None (-2) and Auto (-1) are negative, so they can never equal the positive values tied to a
    /// model number.
    /// </summary>
    public enum eFraType
    {
        None = -2,
        Auto = -1,
        Fra880 = 880,
        Fra881 = 881,
    }
    /// <summary>
    /// Pstat885g is 8852 rather than a consecutive value, so code that compares ranges of this enum
    /// must allow for it.
    /// </summary>
    public enum ePstatType
    {
        None = -2,
        Auto = -1,
        Pstat885a = 885,
        Pstat885hs = 886,
        Pstat885g = 8852,
    }
    /// <summary>
    /// Negative values select an auto range with a minimum, and positive values select a fixed
    /// range; 0 has no name.
    /// </summary>
    public enum eFraRange
    {
        Auto50mVMinimum = -3,
        Auto500mVMinimum = -2,
        Fixed5V = 1,
        Fixed500mV = 2,
        Fixed50mV = 3,
    }
    public enum ePstatZAmplType
    {
        AmplmV = 0,
        AmplmA,
    }
    public enum eZLinearType
    {
        HertzPerStep = 0,
        StepsPerSweep,
    }
    public enum eZLogType
    {
        StepsPerDecade = 0,
        StepsPerOctave,
        StepsPerSweep,
        Ratio,
    }
    public enum ePstatState
    {
        LoadActive = 0,
        Undefined,
        PstatCellOff,
        PstatCellOn,
    }
    /// <summary>
    /// A combinable bit mask with one bit per alarm. For example, MinE | MaxI is 2 + 16 = 18, and 0
    /// means no alarm bits are set.
    /// </summary>
    [Flags] public enum ePstatAlarms
    {
        Overload = 1 << 0,
        MinE = 1 << 1,
        MaxE = 1 << 2,
        MinI = 1 << 3,
        MaxI = 1 << 4,
    }
    public enum ePstatRangeI
    {
        Unknown = 0,
        High,
        Medium,
        Low,
    }
    public enum ePstatBandwidth
    {
        Unknown = 0,
        High,
        Low,
    }
    public enum ePstatDataRate
    {
        Fixed = 0,
        Delta,
    }
    public enum ePstatScanType
    {
        Linear = 0,
        Step,
    }
    /// <summary>
    /// The marker a goto jumps to: eGoto.MarkerN is -N.
    /// </summary>
    public enum eMarker
    {
        Marker1 = 1,
        Marker2,
        Marker3,
        Marker4,
        Marker5,
        Marker6,
        Marker7,
        Marker8,
    }
    /// <summary>
    /// Indexes into a DataPoint's data array for the termination tests; the values are the
    /// E_DataType columns.
    /// </summary>
    public enum cAI
    {
        /// <summary>
        /// Amps maps to column 1 and Volts to 11. The set-point entries map to the Ctrl columns,
        /// for example CellTemp_SetPt to 104, so cAI.X cast to int indexes the same slot as the
        /// E_DataType column.
        /// </summary>
        Amps = (int)E_DataType.I,
        Volts = (int)E_DataType.E,
        CellTemp = (int)E_DataType.TempCell,
        AnodeTemp = (int)E_DataType.TempAnode,
        CathodeTemp = (int)E_DataType.TempCathode,
        AuxTemp = (int)E_DataType.TempAux,
        CellTemp_SetPt = (int)E_DataType.CtrlTempCell,
        AuxTemp_SetPt = (int)E_DataType.CtrlTempAux,
        AnodeTemp_SetPt = (int)E_DataType.CtrlTempAnode,
        CathodeTemp_SetPt = (int)E_DataType.CtrlTempCathode,
    }
    /// <summary>
    /// With no explicit values, st890e is 0 and st890g is 1.
    /// </summary>
    public enum eStationType
    {
        st890e,
        st890g,
    }
    public enum ePstatScanState
    {
        NotScanning = 0,
        InitToV1,
        V1ToV2,
        V2ToV1,
        ToFinal,
    }
    /// <summary>
    /// Column numbers leave gaps between groups, for example after P at 5 comes Pcm at 6 and then
    /// Load at 9. Code must use the named values rather than count positions.
    /// </summary>
    public enum E_DataType
    {
        TSecond = 0,
        I = 1,
        Icm = 2,
        P = 5,
        Pcm = 6,
        Load = 9,
        E = 11,
        ECell = 12,
        EAnode = 13,
        ECathode = 14,
        EComp = 21,
        ECompCell = 22,
        ECompAnode = 23,
        ECompCathode = 24,
        EiR = 31,
        EiRCell = 32,
        EiRAnode = 33,
        EiRCathode = 34,
        EiRMulti1 = 35,
        EiRMulti2 = 36,
        EiRMulti3 = 37,
        EiRMulti4 = 38,
        Ohm = 41,
        OhmCell = 42,
        OhmAnode = 43,
        OhmCathode = 44,
        TempCell = 51,
        TempAnode = 52,
        TempCathode = 53,
        TempAux = 54,
        ControlAux = 55,
        FlowAnodePump = 56,
        FlowAnodePure = 57,
        FlowAnodeStoic = 58,
        FlowCathodePure = 59,
        FlowCathodeStoic = 60,
        FlowAnode = 61,
        FlowCathode = 62,
        RHAnode = 63,
        RHCathode = 64,
        PressAnode = 65,
        PressCathode = 66,
        WetAnode = 67,
        WetCathode = 68,
        FlowCathodePump = 69,
        ReformA1 = 71,
        ReformA2 = 72,
        ReformA3 = 73,
        ReformA4 = 74,
        ReformA5 = 75,
        ReformA6 = 76,
        MultigasAnode = 77,
        Bits894Anode = 78,
        ReformC1 = 81,
        ReformC2 = 82,
        ReformC3 = 83,
        ReformC4 = 84,
        ReformC5 = 85,
        ReformC6 = 86,
        MultigasCathode = 87,
        /// <summary>
        /// Declared after MultigasCathode but valued 79, between Bits894Anode (78) and ReformC1
        /// (81). Enum.GetValues returns members sorted by value, so there it follows Bits894Anode.
        /// </summary>
        Bits894Cathode = 79,
        ZHFR1 = 88,
        ZHFR2 = 89,
        ZHFR = 90,
        ZFreq = 91,
        ZAmpl = 92,
        Za = 93,
        Zb = 94,
        ZMag = 95,
        ZAngle = 96,
        ZRef1a = 97,
        ZRef1b = 98,
        ZRef2a = 99,
        ZRef2b = 100,
        CtrlStatus = 101,
        CtrlMode = 102,
        CtrlValue = 103,
        CtrlTempCell = 104,
        CtrlTempAux = 105,
        CtrlTempAnode = 106,
        CtrlTempCathode = 107,
        CtrlFlowAnode = 108,
        CtrlFlowCathode = 109,
        CtrlPressAnode = 110,
        CtrlPressCathode = 111,
        CtrlPumpAnode = 112,
        CtrlPumpCathode = 113,
        CtrlTempCellF = 114,
        CtrlTempAuxF = 115,
        CtrlTempAnodeF = 116,
        CtrlTempCathodeF = 117,
        CtrlPressClamp = 118,
        CtrlRepeat = 120,
        CtrlDateTime = 121,
        ZHFRcm = 130,
        ZHFR1cm = 131,
        ZHFR2cm = 132,
        StackVMin = 140,
        StackVMax = 141,
        StackVAvg = 142,
        StackVMinCh = 143,
        StackVMaxCh = 144,
        StackTMin = 145,
        StackTMax = 146,
        StackTAvg = 147,
        StackTMinCh = 148,
        StackTMaxCh = 149,
        GraphDay = 195,
        GraphHour = 196,
        GraphMinute = 197,
        GraphSecond = 198,
        FileSecond = 199,
        Aux1 = 201,
        Aux2 = 202,
        Aux3 = 203,
        Aux4 = 204,
        Aux5 = 205,
        Aux6 = 206,
        Aux7 = 207,
        Aux8 = 208,
        Aux9 = 209,
        Aux10 = 210,
        Aux11 = 211,
        Aux12 = 212,
        Aux13 = 213,
        Aux14 = 214,
        Aux15 = 215,
        Aux16 = 216,
        Aux17 = 217,
        Aux18 = 218,
        Aux19 = 219,
        Aux20 = 220,
        Aux21 = 221,
        Aux22 = 222,
        Aux23 = 223,
        Aux24 = 224,
        Aux25 = 225,
        Aux26 = 226,
        Aux27 = 227,
        Aux28 = 228,
        Aux29 = 229,
        Aux30 = 230,
        Aux31 = 231,
        Aux32 = 232,
        Aux33 = 233,
        Aux34 = 234,
        Aux35 = 235,
        Aux36 = 236,
        Aux37 = 237,
        Aux38 = 238,
        Aux39 = 239,
        Aux40 = 240,
        Aux41 = 241,
        Aux42 = 242,
        Aux43 = 243,
        Aux44 = 244,
        Aux45 = 245,
        Aux46 = 246,
        Aux47 = 247,
        Aux48 = 248,
        /// <summary>
        /// AuxPLC1 to AuxPLC16 take 271 to 286, after the Aux block that ends at 248.
        /// </summary>
        AuxPLC1 = 271,
        AuxPLC2 = 272,
        AuxPLC3 = 273,
        AuxPLC4 = 274,
        AuxPLC5 = 275,
        AuxPLC6 = 276,
        AuxPLC7 = 277,
        AuxPLC8 = 278,
        AuxPLC9 = 279,
        AuxPLC10 = 280,
        AuxPLC11 = 281,
        AuxPLC12 = 282,
        AuxPLC13 = 283,
        AuxPLC14 = 284,
        AuxPLC15 = 285,
        AuxPLC16 = 286,
        /// <summary>
        /// Count is 287, one more than the largest member, AuxPLC16 at 286. An array of Count
        /// entries therefore has a slot for every column number here.
        /// </summary>
        Count = 287,
    }
}
namespace FuelCell5.ViewModels
{
    /// <summary>
    /// Script command codes with explicit values grouped by tens and hundreds. A number read from a
    /// script only matches a command if it is one of these values.
    /// </summary>
    public enum eArb
    {
        /// <summary>
        /// Pause is -1, TakePoint is 0, and the Set commands start at 1, so positive and negative
        /// codes are told apart by sign only for these members.
        /// </summary>
        Pause = -1,
        TakePoint = 0,
        SetCC = 1,
        SetCV = 2,
        SetCP = 3,
        SetCViR = 4,
        SetLoadE = 5,
        /// <summary>
        /// SetCCcm2 to SetCViRavg are the base Set codes 1 to 4 plus 10.
        /// </summary>
        SetCCcm2 = 11,
        SetCVavg = 12,
        SetCPcm2 = 13,
        SetCViRavg = 14,
        SetTemps = 21,
        SetFlows = 22,
        SetMixAnode = 23,
        SetMixCathode = 24,
        SetBurp = 25,
        SetWetDry = 26,
        SetPressure = 27,
        SetDigitalOut = 28,
        SetAuxPLC = 29,
        ApplyTemp = 30,
        ApplyFlow = 31,
        ApplyLoad = 32,
        ApplyPressure = 33,
        MeasureZ = 41,
        LockZ = 42,
        SetRangeI = 44,
        SetAMG = 45,
        SetDrainFill = 46,
        SetAux897 = 47,
        SetControlLoopI = 91,
        SetControlLoopV = 92,
        SetControlLoopP = 93,
        /// <summary>
        /// TermIMin is 101 and the following members count up to TermViRMax at 108. The temperature
        /// terms restart at 111.
        /// </summary>
        TermIMin = 101,
        TermIMax,
        TermVMin,
        TermVMax,
        TermPMin,
        TermPMax,
        TermViRMin,
        TermViRMax,
        /// <summary>
        /// TermTempCellMin is 111, so TermTempCathodeMax ends at 116.
        /// </summary>
        TermTempCellMin = 111,
        TermTempCellMax,
        TermTempAnodeMin,
        TermTempAnodeMax,
        TermTempCathodeMin,
        TermTempCathodeMax,
        /// <summary>
        /// Each Run code equals the number in its name, from 891 to 899.
        /// </summary>
        Run891 = 891,
        Run892 = 892,
        Run893 = 893,
        Run894 = 894,
        Run895 = 895,
        Run896 = 896,
        Run897 = 897,
        Run898 = 898,
        Run899 = 899,
        /// <summary>
        /// Comment and the two forced-exception codes use large negative values, far from every
        /// command number.
        /// </summary>
        Comment = -999,
        ArbControlForcedAcquireException = -1234,
        ArbControlForcedComException = -1235,
    }
    /// <summary>
    /// Which group of result columns of an 880 sweep point holds the impedances.
    /// </summary>
    public enum eFrameH
    {
        /// <summary>
        /// FMeasH is 0, LMeasH 1 and HMeasH 2, so a member can serve as a zero-based index into the
        /// three groups.
        /// </summary>
        FMeasH = 0,
        LMeasH,
        HMeasH,
    }
    public enum eSideAC
    {
        A = 0,
        C,
    }
    /// <summary>
    /// Pstatic to GScan are 0 to 5. None is 999, so an unset segment never collides with a real
    /// type.
    /// </summary>
    public enum eSegmentType
    {
        Pstatic = 0,
        PScan,
        Hold,
        OC,
        Gstatic,
        GScan,
        None = 999,
    }
}
namespace Elsavio
{
    /// <summary>
    /// A COM interface embedded as a type identifier. The order of its members is its vtable order,
    /// so adding or reordering methods shifts every later call to a different slot.
    /// </summary>
    [ComImport, TypeIdentifier, Guid("C04F4AC7-A98B-4F1A-A442-464401901B3C")]
    public interface IServer890
    {
        /// <summary>
        /// Reserves one vtable slot, so that IsStartedByClient and the methods after it line up
        /// with the server's slots.
        /// </summary>
        [SpecialName]
        void _VtblGap1_1();
        
        /// <summary>
        /// isClient defaults to false when a C# caller leaves it out. The result comes back as an
        /// sbyte.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        sbyte IsStartedByClient([In] bool isClient = false);
        
        /// <summary>
        /// The file name crosses as a COM BSTR. The int result is the same type that Disconnect,
        /// UniMsg and UniMsgAsync take first.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        int Connect([MarshalAs(UnmanagedType.BStr)][In] string fname);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        sbyte Disconnect([In] int sn);
        
        /// <summary>
        /// Returns a COM SAFEARRAY of doubles, seen in .NET as a System.Array that callers must
        /// cast or index by element.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_R8)]
        Array GetSAI890OLEVersion();
        
        /// <summary>
        /// The message and its reply both cross as BSTRs, and the int sn parameter comes first.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string UniMsg([In] int sn, [MarshalAs(UnmanagedType.BStr)][In] string msg);
        
        /// <summary>
        /// Same signature as UniMsg, with both the message and the result marshalled as BSTRs.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string UniMsgAsync([In] int sn, [MarshalAs(UnmanagedType.BStr)][In] string msg);
    }

    /// <summary>
    /// The co-class interface of 001_ExeServer's Server: LoadCom890 creates the server from its class
    /// id and holds it as this; the calls are IServer890's.
    /// </summary>
    [ComImport, Guid("C04F4AC7-A98B-4F1A-A442-464401901B3C"), CoClass(typeof(Server890Class))]
    public interface Server890 : IServer890
    {
    }

    /// <summary>
    /// The class's Guid is the class id COM uses to create it. Through Server890's CoClass
    /// attribute, new Server890() builds this class and returns it as the interface.
    /// </summary>
    [ComImport, Guid("F497EB3E-0EC0-4986-9760-9FC35343ADA4")]
    public class Server890Class
    {
    }
}
