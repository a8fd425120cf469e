using ExeServer.Properties.PstatSettings;
using JalteMex.S890;

namespace ExeServer.Properties.PstatLogic
{
    /// <summary>
    /// Per-channel working state; all fields are public and have no locking, so callers must
    /// coordinate access.
    /// </summary>
    class ExecutionState
    {
        public bool CellOn = true;
        public E_CellMode CellMode;

        /// <summary>
        /// Starts in the Load state with an unknown current range and no scan, so code reading
        /// Point before the first reading gets these values and not null.
        /// </summary>
        public PstatPoint Point = new PstatPoint()
        {
            ConnectState = E_ConnectState.Load,
            CellState = E_CellState.Load,
            IsRunning = false,
            OverloadState = false,
            AlarmSources = default,
            TermState = false,
            StepNo = 0,
            IRange = E_PstatRangeI.Unknown,
            ScanState = E_PstatScanState.NotScanning,
            TimeMS = 0,
            E = 0,
            I = 0
        };

        /// <summary>
        /// Both start at 1, so values stay unchanged until they are set.
        /// </summary>
        public double ScaleE = 1d;
        public double ScaleI = 1d;

        /// <summary>
        /// A default step so that CurrentStep is never null before a step has been loaded.
        /// </summary>
        public Step CurrentStep = new()
        {
            Type = StepType.OC,
            Settings = new()
            {
                IRange = E_PstatRangeI.Unknown,
                Bandwidth =
                    Bandwidth.Unknown,
                UseMinI = false,
                UseMaxI = false,
                UseMinE = false,
                UseMaxE = false,
                MinI = 0.0,
                MaxI = 0.0,
                MinE = 0.0,
                MaxE = 0.0
            }
        };

        /// <summary>
        /// Built as its own object, apart from CurrentStep.Settings, so a change to one does not reach
        /// the other.
        /// </summary>
        public StepSettings
            DefaultSettings = new()
            {
                IRange = E_PstatRangeI.Unknown,
                Bandwidth =
                    Bandwidth.Unknown,
                UseMinI = false,
                UseMaxI = false,
                UseMinE = false,
                UseMaxE = false,
                MinI = 0.0,
                MaxI = 0.0,
                MinE = 0.0,
                MaxE = 0.0
            };

        /// <summary>
        /// StepSettings and CommandSettings start as null; check them before use.
        /// </summary>
        public StepSettings
            StepSettings;

        public StepSettings
            CommandSettings;

        public E_PstatScanState ReadyState;
        public long Timer;
        public double LastE;
        public double LastI;
        public int StepIndex;
        public double OcE;
        public int PointCount;
        public long FilterEndTime;
        public double FilterSum;
        /// <summary>
        /// The only field here that starts as true besides CellOn.
        /// </summary>
        public bool ZAtten1 = true;
        public double PrevFilterAvg;
        public double Value6;
        public double Value7;
        public int FilterCount;
        public int ScanRepeats;
        public double Value8;
        public double Value9;
    }
}
