using JalteMex.S890;
using System;
using ExeServer;

namespace Contract.Cell
{
    internal class ConstantStep : Contract.Steps.StepBase 
    {
        public ConstantStep()
        {
            Kind = ExeServer.Properties.StepKind.Constant;
        }
        public double Setpoint;
        public int RangeIndex;
        public double Duration;
        public double SampleInterval;
        public int RepeatCount;
        public int NextStep;
        public int JumpStep;
        public double EndVoltage;
        public double EndCurrent;
        public double EndCapacity;
        public double EndTime;
    }
}
namespace Contract.Com
{
    internal class ScanStep : Contract.Steps.StepBase 
    {
        public ScanStep()
        {
            Kind = ExeServer.Properties.StepKind.Scan;
        }
        public double StartPotential;
        public double FirstVertexPotential;
        public double SecondVertexPotential;
        public double EndPotential;
        public int ScanCount;
        public int PointsPerCycle;
        public int Direction;
        public int Segments;
        public int AverageCount;
        public int FilterIndex;
        public int GainIndex;
        public double ScanRate;
        public double StepPotential;
        public int SampleCount;
        public double SampleInterval;
        public double QuietTime;
        public int RepeatCount;
        public double Amplitude;
        public double Frequency;
        public ExeServer.E_PstatScanState ScanState;
    }
}
namespace ExeServer.Sequence
{
    internal class ControlStep : Contract.Steps.StepBase 
    {
        public ControlStep()
        {
        }
        public int TargetStep;
        public int LoopCount;
        public int CurrentLoop;
    }
}
namespace Contract.Status 
{
    internal class ChannelStatus
    {
        public bool IsEnabled;
        public ExeServer.E_CellMode CellMode;
        public double Voltage;
        public double Current;
        public double Temperature;
        public double Capacity;
        public long ElapsedMs;
        public double Energy;
        public double Power;
        public double Resistance;
        public int StepIndex;
        public ExeServer.E_PstatScanState ScanState;
        public ExeServer.Properties.StepOptions ActiveOptions;
        public ExeServer.Properties.StepOptions PendingOptions;
        public double SetVoltage;
        public double SetCurrent;
        public int CycleCount;
        public long StepStartMs;
        public int ErrorCode;
        public int AlarmCode;
        public ExeServer.PstatPoint LastPoint = new ExeServer.PstatPoint { ConnectState = E_ConnectState.Load, CellState = E_CellState.Load, IsRunning = false, OverloadState = false, AlarmSources = 0, TermState = false, StepNo = 0, IRange = E_PstatRangeI.Unknown, ScanState = E_PstatScanState.NotScanning, TimeMS = 0, E = 0, I = 0 };

        public double VoltageScale = 1;
        public double CurrentScale = 1;
        public bool IsIdle = true;
        public Contract.Steps.StepBase CurrentStep = new Steps.StepBase
        {
            Options = new ExeServer.Properties.StepOptions
            {
                CurrentRange = ExeServer.E_PstatRangeI.Unknown,
                Mode = ExeServer.Enums.StepMode.Standard,
                AutoRange = false,
                HoldOnEnd = false,
                UseFilter = false,
                UseProtection = false,
                VoltageLimitHigh = 0,
                VoltageLimitLow = 0,
                CurrentLimitHigh = 0,
                CurrentLimitLow = 0
            },
            Kind = ExeServer.Properties.StepKind.Constant
        };
        public ExeServer.Properties.StepOptions DefaultOptions = new ExeServer.Properties.StepOptions
        {
            CurrentRange = ExeServer.E_PstatRangeI.Unknown,
            Mode = ExeServer.Enums.StepMode.Standard,
            AutoRange = false,
            HoldOnEnd = false,
            UseFilter = false,
            UseProtection = false,
            VoltageLimitHigh = 0,
            VoltageLimitLow = 0,
            CurrentLimitHigh = 0,
            CurrentLimitLow = 0
        };
    }
}
namespace Contract.Com
{
    internal sealed class ContractGuids
    {
        public static readonly System.Guid Clsid = System.Guid.Parse(ServerClass);
        public const string ServerClass = "F497EB3E-0EC0-4986-9760-9FC35343ADA4";
        public const string ServerInterface = "C04F4AC7-A98B-4F1A-A442-464401901B3C";
        public const string TypeLibraryName = "Server.Contract.tlb";
    }
}

namespace ExeServer.Properties {  
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.13.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TraceOn {
            get {
                return ((bool)(this["TraceOn"]));
            }
        }
    }
}
namespace ExeServer.Properties { 
    internal class StepOptions
    {
        public StepOptions()
        {
        }
        /// <summary>
        /// Initiates a copy of a DTO when calling the constructor.
        /// </summary>
        public StepOptions(StepOptions prev)
        {
            CurrentRange = prev.CurrentRange;
            Mode = prev.Mode;
            AutoRange = prev.AutoRange;
            HoldOnEnd = prev.HoldOnEnd;
            UseFilter = prev.UseFilter;
            UseProtection = prev.UseProtection;
            VoltageLimitHigh = prev.VoltageLimitHigh;
            VoltageLimitLow = prev.VoltageLimitLow;
            CurrentLimitHigh = prev.CurrentLimitHigh;
            CurrentLimitLow = prev.CurrentLimitLow;
        }
       
        public ExeServer.E_PstatRangeI CurrentRange;
        public ExeServer.Enums.StepMode Mode;
        public bool AutoRange;
        public bool HoldOnEnd;
        public bool UseFilter;
        public bool UseProtection;
        public double VoltageLimitHigh;
        public double VoltageLimitLow;
        public double CurrentLimitHigh;
        public double CurrentLimitLow;
    }
}
namespace Contract.Steps
{
    internal class StepBase 
    {
        public ExeServer.Properties.StepKind Kind;
        public ExeServer.Properties.StepOptions Options;
    }
}
namespace ExeServer.Properties {
    internal enum StepKind 
    {
        Control,
        Constant,
        Scan,
        Rest,
        Measure,
        Wait,
        End,
    }
}
namespace ExeServer.Enums { 
    internal enum StepMode 
    {
        Standard,
        Reverse,
        Repeat,
    }
}
