using ExeServer.Properties.ManualResetEventSlimResourceSetType;
using JalteMex.S890;

namespace ExeServer.Properties.ArrayListEnumeratorgetOriginalString
{
    /// <summary>
    /// Per-channel working state; all fields are public and have no locking, so callers must
    /// coordinate access.
    /// </summary>
    class ChannelContext
    {
        public bool IsEnabled = true;
        public E_CellMode CellMode;

        /// <summary>
        /// Starts in the Load state with an unknown current range and no scan, so code reading
        /// LastPoint before the first reading gets these values and not null.
        /// </summary>
        public PstatPoint LastPoint = new PstatPoint()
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
        public double ScaleFactor1 = 1d;
        public double ScaleFactor2 = 1d;

        /// <summary>
        /// A default step so that CurrentStep is never null before a step has been loaded.
        /// </summary>
        public StepDefinition CurrentStep = new()
        {
            StepType = ThreadStartExceptionASCII.FormatIsExplicitlyDereferenced,
            State = new()
            {
                IRange = E_PstatRangeI.Unknown,
                Mode =
                    WriteDataCMSASSEMBLYREFERENCEDEPENDENTASSEMBLYFLAG.BinaryAssemblyInfoVirtual,
                Flag1 = false,
                Flag2 = false,
                Flag3 = false,
                Flag4 = false,
                Value1 = 0.0,
                Value2 = 0.0,
                Value3 = 0.0,
                Value4 = 0.0
            }
        };

        /// <summary>
        /// Built as its own object, apart from CurrentStep.State, so a change to one does not reach
        /// the other.
        /// </summary>
        public ExeServer.Properties.ManualResetEventSlimResourceSetType.PstatState
            InitialState = new()
            {
                IRange = E_PstatRangeI.Unknown,
                Mode =
                    WriteDataCMSASSEMBLYREFERENCEDEPENDENTASSEMBLYFLAG.BinaryAssemblyInfoVirtual,
                Flag1 = false,
                Flag2 = false,
                Flag3 = false,
                Flag4 = false,
                Value1 = 0.0,
                Value2 = 0.0,
                Value3 = 0.0,
                Value4 = 0.0
            };

        /// <summary>
        /// PreviousState and CurrentState start as null; check them before use.
        /// </summary>
        public ExeServer.Properties.ManualResetEventSlimResourceSetType.PstatState
            PreviousState;

        public ExeServer.Properties.ManualResetEventSlimResourceSetType.PstatState
            CurrentState;

        public E_PstatScanState ScanState;
        public long Time1;
        public double Value1;
        public double Value2;
        public int Count1;
        public double Value3;
        public int Count2;
        public long Time2;
        public double Value4;
        /// <summary>
        /// The only field here that starts as true besides IsEnabled.
        /// </summary>
        public bool Flag = true;
        public double Value5;
        public double Value6;
        public double Value7;
        public int Count3;
        public int Count4;
        public double Value8;
        public double Value9;
    }
}
