using ExeServer.Properties.ArrayListEnumeratorgetOriginalString;
using ExeServer.Properties.ManualResetEventSlimResourceSetType;

namespace ExeServer.GetSubKeyNamessetNewLine
{
    /// <summary>
    /// Scan step; the constructor sets its own StepType, and ScanState carries the scan state that
    /// goes with the step.
    /// </summary>
    class ScanStepDefinition : StepDefinition
    {
        public double Value1;
        public double Value2;
        public double Value3;
        public double Value4;
        public int Count1;
        public int Count2;
        public int Count3;
        public int Count4;
        public int Count5;
        public int Count6;
        public int Count7;
        public double Value5;
        public double Value6;
        public int Count8;
        public double Value7;
        public double Value8;
        public int Count9;
        public double Value9;
        public double Value10;
        public E_PstatScanState ScanState;
        public ScanStepDefinition()
        {
            // Callers can tell a scan step from a parameter step by this tag.
            this.StepType = ThreadStartExceptionASCII.DayOfWeekFinalReleaseComObject;
        }
    }
}
