namespace ExeServer
{

    /// <summary>
    /// Values are not a running index; Love32a is 0 and OmronE5GC is 5, so casting an int here
    /// needs a defined value check rather than a range check.
    /// </summary>
    public enum E_PLCModel
    {
        Love32a = 0,
        Love32b = 32,
        Love1600 = 1600,
        Love76000 = 76000,
        OmronE5GC = 5,
    }
    /// <summary>
    /// Backed by byte so each member can be written as the single command byte of an outgoing HID
    /// report; adding a member above 0xFF will not compile.
    /// </summary>
    public enum HID_885G : byte
    {
        ID          = 0x69, // SRW5+의 Device ID 요청
        VER         = 0x76, // SRW5+의 Device Version 요청
        RSNUM_GTYPE = 0x39, // SRW5+의 Channel Number 요청
        SC          = 0x6E, // ? (Abort 혹은 Stop)
        CMDERROR    = 0x2E, // ? 존재하지 않는 CommandType.
        IRANGE      = 0x49, // 현재 측정된 전류 범위 확인 요청
        BANDWIDTH   = 0x57, // BandWidth 요청(ZR/LR mode, Prestat(존재하지않는 기능임) 기능)- 거의 사용 안함
        ACCSTART    = 0x30, // FRA ACCumulation 시작 by Polling방식(< 880 ms)
        ACCSTOP     = 0x31, // FRA ACCumulation 종료
        ADCPRD      = 0x55, // ADC Period 설정(0.5µs ~ 8.2 s), Fs 설정
        ALMCLR      = 0x6B,
        ALMSET      = 0x6A,
        CELL        = 0x50, // Cell ON/OFF 설정(0 or 1)
        DACPHASE    = 0x33, // DAC 출력 Phase 설정 (0~359도까지)
        DACPRD      = 0x5A, // DAC Period 설정(0.5µs ~ 1 s), Fs 설정
        DITHERMODE  = 0x32, // DAC Signal Dither 기능 ON/OFF 설정
        FLUSH       = 0x51, // 약 35ms후에 다음 command 실행, Delay 기능
        MAXI        = 0x6F, // Current overload 기능 설정
        MAXV        = 0x68, // Voltage overload 기능 설정
        MINI        = 0x71, // Current offset range 기능 설정(Large, Middle, Small)
        MINV        = 0x6C, // Voltage offset range 기능 설정(Large, Middle, Small)
        MODE        = 0x66, // Control Mode 설정
        READE       = 0x65, // 전압 측정값 요청(current output ON에서 사용)
        READEI      = 0x62, // 전압, 전류 측정값 요청
        READI       = 0x63, // 전류 측정값 요청(current output OFF에서 사용)
        RELAY       = 0x53, // BandWidth Relay ON/OFF
        RRATEI      = 0x61, // Ramp rate 설정 Current 기준
        RRATEV      = 0x75, // Ramp rate 설정 Voltage 기준
        SA          = 0x64, // Sense/Auxiliary Voltage 측정 요청
        SCAN        = 0x4E, // Voltage Scan 기능 start/stop 설정
        SCANDEF     = 0x41, // Voltage Scan 기능 List 설정, Start/End point 설정, Scan speed 설정
        SCFREQ      = 0x44, // FRA signal frequency 생성 설정
        SETDO       = 0x34, // DAC Signal 출력 파형 값 설정
        SETDWNCVT   = 0x58, // Down/Up/Untimed 기능 설정, 신호 처리 Option 설정, ADC sweep 개수 설정
        SETE        = 0x45, // Set Voltage 설정
        STATUS      = 0x73, // Channel상태(Status Flag) 정보 요청(Read)
        SWEEPS      = 0x59, // ADC Sweep 개수 설정(0 to 8192)
        TIMEBASE    = 0x54, // SRW5+ 기준시간(= [ADCPRD 명령] x [SWEEPS 명령])보다 긴 Tester 신호(FRA/Pulse) 획득 기능 설정, 거의 사용 안함
        DEV_TIMESTAMP = 0x74, // ACCSTART 후 최초 측정값 반환될 때 현재 시간 읽어서 log 증가 기준으로 사용, START/STOP시 Dev_timestamp 요청해서 EIS 시간 일사용함.
        //----------------------------------------------------------------
        RSTOVR_HSType = 0x56, ////Customer Support HID 프레임 형태 차이. FW Upgrade 방식 변경(APP1/APP2 절대주소가 아니라 0,1 주소로 표현)
        RDLOG_HSType = 0x6D, ////Customer Support HID 프레임 형태 차이. FW Upgrade 방식 변경(APP1/APP2 절대주소가 아니라 0,1 주소로 표현)
    }

    public enum HID_885HS : byte
    {
        /// <summary>
        /// Shares 0x6E with HID_885G.SC, so a received byte can only be mapped back to a name once
        /// the device family is known.
        /// </summary>
        RSNUM_HSType = 0x6E, ////SRW5+의 Channel Number 요청 (2023.08.18)
    }

    public enum E_FRAStatus
    {
        Idle,           // 아무것도 안되는 상태
        WaitForHFR,     // High Freq. Resistance 계산 대기 상태 
        WaitForSweep,   // magnitude/phase sweep 완료 대기 상태
        WaitForEnd,     // 모든 측정이 완료된 대기 상태
        MeasureHFR,     // High Freq. Resistance 계산 대기 상태
        MeasureSweep,   // magnitude/phase 측정 중
    }

    public enum E_FraType
    {
        /// <summary>
        /// Both non-device members are negative so any value of zero or more is a model number such
        /// as 880 or 881.
        /// </summary>
        None = -2,  // fra가 없음, 혹은 fra버전 확보중
        Auto = -1,
        Fra880 = 880,
        Fra881 = 881,
    }

    /// <summary>
    /// Fixed ranges run High 0, Medium 1, Low 2, while the auto modes are negative, so a value
    /// below zero means auto selection.
    /// </summary>
    public enum E_IRange
    {
        AutoLow = -2,
        AutoMed = -1,
        Low = 2,
        Medium = 1,
        High = 0,
    }


    // Power Supply Connection State
    public enum E_PSConnectMode
    {
        PS_LOAD = 0,
        PS_POWER = 1,
        PS_BOOST = 2,
    }

    public enum E_PLCSetMode
    {
        Auto,
        Manual,
        None,
    }

    public enum E_PLCReadMode
    {
        Auto,
        Manual,
    }

    public enum E_PSConnectState
    {
        OK = 0,
        NO_PORT = 1,
        NO_INSTRUMENT = 2
    }

    // Power Supply Control Mode
    public enum E_PSControlMode
    {
        PS_CC = 0,
        PS_CV = 1
    }

    public enum E_GDualPurge
    {
        Fuel = 0,
        Purge = 1,
    }

    public enum E_GDrainMode
    {
        Normal = 0,
        Drain = 1,
    }

    public enum E_GDrainTank
    {
        Anode = 0,
        Cathode = 1,
    }


    /// <summary>
    /// Numbering here differs from E_IRange (High is 1, not 0) and 0 means Unknown, so converting
    /// between the two needs an explicit mapping, not a cast.
    /// </summary>
    public enum E_PstatRangeI
    {
        Unknown = 0,
        High = 1,
        Medium = 2,
        Low = 3,
    }

    // PSTAT Command MODE
    public enum E_PstatRunMode   // CV_MODE
    {
        Load,
        StartList,
        SkipToNext,
        SkipToEnd
    }

    // PSTAT Scan State 
    public enum E_PstatScanState
    {
        NotScanning = 0,
        InitToV1,   // InitialV - Vtx1  
        V1ToV2,     // Vtx1 - Vtx2
        V2ToV1,     // Vtx2 - Vtx1
        /// <summary>
        /// The final leg starts from Vtx1, so a scan always ends by leaving vertex 1 toward FinalV.
        /// </summary>
        ToFinal,    // Vtx1 - FinalV
    }

    public enum E_PressureType
    {
        Off = 0,
        OriginalTeledyneGoreControl = 1,
        // Pressure Measure only
        MeasureOnly = 2,
        RalritecABP = 3,
    }

    // Backpressure Modulation State 
    public enum E_PressureUpState
    {
        Normal,
        WaitPreExcess,
        WaitPressurize,
        WaitPostExcess,
    }

    // Backpressure RampDowning State 
    public enum E_PressureDownState
    {
        Normal,
        RampDown,
    }

    public enum E_ZMux
    {
        WholeCell,
        Ref1,
        Ref2,
    }

    // Thermocouple 종류 
    public enum E_Tc
    {
        Cell,
        Anode,
        Cathode,
        Aux
    }

    public enum E_GasTank
    {
        /// <summary>
        /// None is -1 so Mix0 to Mix5 keep values 0 to 5 and can double as indexes; Main and Pump
        /// follow at 6 and 7.
        /// </summary>
        None = -1,
        Mix0 = 0,
        Mix1 = 1,
        Mix2 = 2,
        Mix3 = 3,
        Mix4 = 4,
        Mix5 = 5,
        Main = 6,
        Pump = 7,
    }

}


namespace ExeServer.Properties.ResourceTypes
{
    internal enum ResourceOption
    {
        Option0,
        Option1,
        Option2,
    }
    internal enum ResourceKind
    {
        Kind0,
        Kind1,
        Kind2,
        Kind3,
        Kind4,
        Kind5,
        Kind6,
    }
}
